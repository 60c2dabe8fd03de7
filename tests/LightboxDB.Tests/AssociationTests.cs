/*
 * Tests associations between an analytical element and a physical one, made through the host's
 * client callback. Each test opens a fresh document and most pair an analytical member with a wall
 * through Associated. They then check the counterparts from both sides and the number of entries
 * in the stored Association repository. The cases cover reopening, removal through the callback,
 * deletion in a transaction, undo and redo through the active repository helper server, temporary
 * graphics overrides answered by the host, and refused input.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.DB;
using LightboxCore.Model;
using Xunit;

namespace LightboxDB.Tests
{
    public class AssociationTests : AddInTest
    {
        /// <summary>
        /// Counts the entries in the document's stored Association repository; when no such
        /// repository exists yet, Stored gives null and the count is 0.
        /// </summary>
        private static int StoredAssociations(Document doc) =>
            Stored(doc, RevitRepoStorageHelper.GetRepoName<Association>())?.Count() ?? 0;

        [Fact]
        public void AssociatedElementsAreCounterpartsStoredAndLoadedAgain()
        {
            var doc = Open(new Document());
            var (analytical, physical) = Associated(doc);

            Assert.Equal(new[] { physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
            Assert.Equal(new[] { analytical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, physical.Id));
            Assert.Equal(1, StoredAssociations(doc));

            // Closing and reopening the same document shows the association is still found after a
            // reload, so it comes back through what the storage holds.
            App.RaiseDocumentClosing(doc);
            App.RaiseDocumentOpened(doc);
            Assert.Equal(new[] { physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
        }

        [Fact]
        public void RemovingAnElementsAssociationsThroughTheCallbackDropsThem()
        {
            var doc = Open(new Document());
            var (analytical, physical) = Associated(doc);
            // A second, unrelated pair shows that removal touches only the associations of the
            // element it names.
            var kept = Associated(doc);

            // Removing by the physical side is enough to clear the analytical side's counterparts
            // too.
            Assert.True(Callback.RemoveAssociationsForLocalElement(doc, physical.Id));

            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
            Assert.Equal(new[] { kept.Physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, kept.Analytical.Id));
            // The one stored entry left is the kept pair.
            Assert.Equal(1, StoredAssociations(doc));
        }

        [Fact]
        public void DeletingAnAssociatedElementInATransactionRemovesItsAssociations()
        {
            var doc = Open(new Document());
            var (analytical, physical) = Associated(doc);

            // Deleting only one side of the pair drops the whole association, both from the
            // callback's answers and from storage.
            Delete(doc, analytical.Id);

            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(doc, physical.Id));
            Assert.Equal(0, StoredAssociations(doc));
        }

        [Fact]
        public void AnAssociationIsUndoneAndRedoneThroughTheActiveRepoHelperServer()
        {
            var doc = Open(new Document());
            var (analytical, physical) = Associated(doc);
            // The add-in must have added a server to the host's generic repository helper service
            // and made it the active one, or this cast fails.
            var server = (IGenericRepoHelperServer)((SingleServerService)ExternalServiceRegistry
                .GetService(ExternalServices.BuiltInExternalServices.GenericRepoHelperService)).ActiveServer;
            // UndoIds keeps registration order, so the last id is the one registered by the most
            // recent commit, which is the association just made.
            var undoId = doc.Storage.UndoIds.Last();

            server.Undo(doc, undoId);
            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
            Assert.Equal(0, StoredAssociations(doc));

            server.Redo(doc, undoId);
            Assert.Equal(new[] { physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
            Assert.Equal(1, StoredAssociations(doc));
        }

        [Fact]
        public void TemporaryGraphicsOverridesAreAnsweredFromTheHost()
        {
            var doc = Open(new Document());
            Element wall = Add(doc, BuiltInCategory.OST_Walls);
            Element other = Add(doc, BuiltInCategory.OST_Walls);
            // The host keeps a per-document set of elements with temporary overrides, and the
            // callback answers from that set.
            Host.TemporaryGraphicsOverrides[doc] = new HashSet<ElementId> { wall.Id };

            Assert.True(Callback.HasTemporaryGraphicsOverrides(doc, wall.Id));
            Assert.False(Callback.HasTemporaryGraphicsOverrides(doc, other.Id));
        }

        [Fact]
        public void CallbackRefusesMissingDocumentsUnknownIdsAndPairsThatAreNotAnalyticalAndPhysical()
        {
            var doc = Open(new Document());
            Element wall = Add(doc, BuiltInCategory.OST_Walls);
            Element floor = Add(doc, BuiltInCategory.OST_Floors);
            Element member = Add(doc, BuiltInCategory.OST_AnalyticalMembers);
            var unknown = new ElementId(4242);

            // A null document, an id with no element, and a wall with a floor (no analytical
            // member in the pair) are all refused, and the lookups give empty results rather than
            // failing.
            Assert.False(Callback.AddAssociationBetweenLocalElements(null, member.Id, wall.Id));
            Assert.False(Callback.AddAssociationBetweenLocalElements(doc, member.Id, unknown));
            Assert.False(Callback.AddAssociationBetweenLocalElements(doc, wall.Id, floor.Id));
            Assert.False(Callback.RemoveAssociationsForLocalElement(null, wall.Id));
            Assert.False(Callback.RemoveAssociationsForLocalElement(doc, unknown));
            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(null, wall.Id));
            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(doc, unknown));
            // Nothing was stored by the refused calls: no Association repository exists yet.
            Assert.Null(Stored(doc, RevitRepoStorageHelper.GetRepoName<Association>()));

            // Physical first is accepted too; the same pair a second time is not added again.
            Assert.True(Callback.AddAssociationBetweenLocalElements(doc, wall.Id, member.Id));
            // The same pair in the other order counts as a duplicate, so the stored count stays at
            // 1.
            Assert.False(Callback.AddAssociationBetweenLocalElements(doc, member.Id, wall.Id));
            Assert.Equal(1, StoredAssociations(doc));
        }
    }
}
