/*
 * Checks the unit of work against a document. Repository changes made while one is open are folded
 * into net changes, and only those reach the document on Commit. Disposing a unit without Commit
 * reloads memory from the stored data.
 */
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.DB;
using LightboxCore;
using LightboxCore.Repository;
using LightboxCoreImpl.UnitOfWork;
using Xunit;
using Reference = LightboxCore.Model.Reference;

namespace LightboxDB.Tests
{
    public class UnitOfWorkTests : AddInTest
    {
        [Fact]
        public void OneUnitOfWorkCommitsItsFoldedChangesAndAnUncommittedOneLeavesMemoryAsStored()
        {
            var doc = Open(new Document());
            string p = ProjectId(doc);
            IReferencesRepository refs = Engine.GetReferencesRepository(p);
            using (var uow = new UnitOfWork(p, RevitRepoStorageHelper.Instance))
            {
                refs.Add(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 1 });
                uow.Commit();
            }
            // The undo id count is a baseline here: every change in the next unit cancels out, and
            // the assertion after it expects the count unchanged.
            int undoIds = doc.Storage.UndoIds.Count;

            // An add then a remove cancel out, and so does a modification taken back: nothing to store.
            using (var uow = new UnitOfWork(p, RevitRepoStorageHelper.Instance))
            {
                refs.Add(new Reference { ProjectId = "hub", LineageId = "m2" });
                refs.Remove(new Reference { ProjectId = "hub", LineageId = "m2" });
                // m1 is stored with version 1, so moving it to 2 and back to 1 folds to no change,
                // just as adding and then removing m2 does.
                refs.Update(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 2 });
                refs.Update(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 1 });
                uow.Commit();
            }
            Assert.Equal(undoIds, doc.Storage.UndoIds.Count);

            // A remove then an add with other data is stored as a modification.
            using (var uow = new UnitOfWork(p, RevitRepoStorageHelper.Instance))
            {
                // Removing m1 and adding it again with version 3 folds into a single EntsModified
                // entry, which is checked before Commit.
                refs.Remove(new Reference { ProjectId = "hub", LineageId = "m1" });
                refs.Add(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 3 });
                Assert.Single(uow.Changes.GetRepoData<Reference>().EntsModified);
                uow.Commit();
            }
            Assert.Equal(3, StoredEntities<Reference>(doc).Single().LastKnownVersion);

            // Not committed: memory goes back to what the document stores.
            using (new UnitOfWork(p, RevitRepoStorageHelper.Instance))
            {
                refs.Add(new Reference { ProjectId = "hub", LineageId = "m3" });
                refs.Remove(new Reference { ProjectId = "hub", LineageId = "m1" });
            }
            Assert.Equal(new[] { ("m1", 3) }, refs.Select(r => (r.LineageId, r.LastKnownVersion)));
            Assert.Equal(refs.Single().Id, StoredEntities<Reference>(doc).Single().Id);
        }
    }
}
