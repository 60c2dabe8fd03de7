/*
 * Tests the storage helper's work-sharing path. While a document is workshared, committed changes
 * are also recorded in per-type local add, delete and modify lists. A sync merges central's data
 * into the document and hands central a copy without those lists. On success the lists are
 * cleared; on failure they are restored. Further tests cover how local changes fold together in
 * the lists, how merging remaps local reference, rules set and elements group ids onto central's,
 * a document with no storage, and an external mode that keeps central data in a side file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using Xunit;
using Reference = LightboxCore.Model.Reference;

namespace LightboxDB.Tests
{
    public class WorkSharingTests : AddInTest
    {
        /// <summary>
        /// Names of the local add, delete and modify lists kept for entity type T, read back with
        /// Stored and StoredEntities.
        /// </summary>
        private static string Adds<T>() => RevitRepoStorageHelper.GetRepoName_LocalAdd<T>();
        private static string Dels<T>() => RevitRepoStorageHelper.GetRepoName_LocalDel<T>();
        private static string Mods<T>() => RevitRepoStorageHelper.GetRepoName_LocalMod<T>();

        /// <summary>
        /// Engine repositories for project id p; the tests pass the id given to Commit or returned
        /// by ProjectId.
        /// </summary>
        private static IReferencesRepository Refs(string p) => Engine.GetReferencesRepository(p);
        private static IAssociationsRepository Assocs(string p) => Engine.GetAssociationsRepository(p);

        /// <summary>The host's sync to central; returns the storage it saved as the central copy's.</summary>
        private GenericRepoLocalStorage Sync(Document doc, GenericRepoLocalStorage central, bool saved = true, params ElementId[] deletedInCentral)
        {
            // Follows the host's sync order: synchronizing event, merge with central, preparation,
            // success or failure report, then the synchronized event. deletedInCentral lists
            // elements central no longer has, so associations using them are dropped in the merge.
            App.RaiseDocumentSynchronizingWithCentral(doc);
            Host.StorageHelper.MergeIntoSelf(doc, central, new HashSet<ElementId>(deletedInCentral));
            Host.StorageHelper.PrepareForSaveToCentral(doc);
            // The copy is taken after PrepareForSaveToCentral and before the outcome is reported,
            // so it is what central would receive; the tests expect no local lists in it.
            var savedCopy = new GenericRepoLocalStorage(doc.Storage);
            if (saved)
                Host.StorageHelper.SaveToCentralSucceeded(doc);
            else
                Host.StorageHelper.SaveToCentralFailed(doc);
            App.RaiseDocumentSynchronizedWithCentral(doc);
            return savedCopy;
        }

        [Fact]
        public void LocalChangesAreListedAndASyncMergesThemIntoCentralThenClearsThem()
        {
            // Made alone, then saved as central: its data is central's, with no local lists.
            var doc = Open(new Document { PathName = "Tower.rvt" });
            var (a1, p1) = Associated(doc);
            var (a2, p2) = Associated(doc);
            doc.IsWorkshared = true;
            var central = new GenericRepoLocalStorage(doc.Storage);

            // Another user adds an association and syncs first.
            var other = Open(new Document { PathName = "Tower_other.rvt", IsWorkshared = true, Storage = new GenericRepoLocalStorage(central) });
            // The other user's association has LocalId 40 and points to that document's local
            // project reference.
            Commit(other, p => AssociationsRepoHelper.AddAssociation(p, new Association("41", ReferencesRepoHelper.GetLocalProjectReferenceId(p), "40", -1, 0)));
            central = Sync(other, central);

            // Here: one association removed, one added, the reference modified.
            Assert.True(Callback.RemoveAssociationsForLocalElement(doc, a1.Id));
            var (a3, p3) = Associated(doc);
            Commit(doc, p =>
            {
                Reference r = Refs(p).FindById(ReferencesRepoHelper.GetLocalProjectReferenceId(p));
                r.LastKnownVersion = 5;
                Refs(p).Update(r);
            });
            Assert.Equal(a1.Id.ToString(), StoredEntities<Association>(doc, Dels<Association>()).Single().LocalId);
            Assert.Equal(a3.Id.ToString(), StoredEntities<Association>(doc, Adds<Association>()).Single().LocalId);
            Assert.Equal(5, StoredEntities<Reference>(doc, Mods<Reference>()).Single().LastKnownVersion);
            // Recording local changes also sets ProtectionRequested on the storage.
            Assert.True(doc.Storage.ProtectionRequested);

            // Central meanwhile lost p2.
            GenericRepoLocalStorage saved = Sync(doc, central, true, p2.Id);

            string pid = ProjectId(doc);
            // The result is 40 from the other user plus the local a3; a1 was removed here and a2
            // lost its element. Ordinal sorting fixes the order.
            Assert.Equal(new[] { "40", a3.Id.ToString() }, Assocs(pid).Select(a => a.LocalId).OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(new[] { p3.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, a3.Id));
            Assert.Empty(Callback.GetLocalCounterpartIdsForLocalElement(doc, a2.Id));
            Assert.Equal(5, StoredEntities<Reference>(doc, RevitRepoStorageHelper.GetRepoName<Reference>()).Single().LastKnownVersion);
            // Two associations reach central: 40 and a3.
            Assert.Equal(2, saved.GetRepoData(RevitRepoStorageHelper.GetRepoName<Association>()).Count());
            // After a successful save, the lists are neither in central's copy nor in the
            // document.
            foreach (string list in new[] { Adds<Association>(), Dels<Association>(), Mods<Reference>() })
            {
                Assert.Null(saved.GetRepoData(list));
                Assert.Null(Stored(doc, list));
            }
        }

        [Fact]
        public void AFailedSaveToCentralRestoresTheHiddenLocalLists()
        {
            var doc = Open(new Document { PathName = "Tower.rvt", IsWorkshared = true });
            Associated(doc);
            // Snapshot of the add list holding the new association, compared again after the
            // failed save.
            var added = Stored(doc, Adds<Association>()).ToList();

            GenericRepoLocalStorage attempted = Sync(doc, new GenericRepoLocalStorage(), saved: false);

            // The attempted copy had the local lists hidden but the main association data present;
            // the failure report puts the add list back unchanged.
            Assert.Null(attempted.GetRepoData(Adds<Association>()));
            Assert.NotNull(attempted.GetRepoData(RevitRepoStorageHelper.GetRepoName<Association>()));
            Assert.Equal(added, Stored(doc, Adds<Association>()).ToList());
        }

        [Fact]
        public void ADocumentWithoutStorageSyncsWithTheCentralDataInMemory()
        {
            // This document's storage serves as central with two associations; the second one's
            // physical element is later passed as deleted in central.
            var centralDoc = Open(new Document());
            var (analytical, _) = Associated(centralDoc);
            var (_, deleted) = Associated(centralDoc);
            var central = new GenericRepoLocalStorage(centralDoc.Storage);

            // With Storage null, the merge still loads central's data into memory; only the
            // association whose element was not deleted remains.
            var doc = Open(new Document { IsWorkshared = true, Storage = null });
            Host.StorageHelper.MergeIntoSelf(doc, central, new HashSet<ElementId> { deleted.Id });
            Host.StorageHelper.PrepareForSaveToCentral(doc);
            Host.StorageHelper.SaveToCentralSucceeded(doc);

            Assert.Equal(new[] { analytical.Id.ToString() }, Assocs(ProjectId(doc)).Select(a => a.LocalId));
        }

        [Fact]
        public void ExternalModeWritesTheSideFileOnSyncAndOpeningACopyReadsIt()
        {
            // This debug mode selects external mode; the temporary folder holds the central file
            // and is deleted in finally.
            Application.DebugModes.Add("Lightbox_SaveCentralDataExternally");
            string folder = Directory.CreateTempSubdirectory("lightbox-central").FullName;
            try
            {
                string centralPath = Path.Combine(folder, "Tower.rvt");
                File.WriteAllText(centralPath, "");
                var doc = Open(new Document { PathName = "Tower_local.rvt", IsWorkshared = true, CentralPath = centralPath });
                var (analytical, physical) = Associated(doc);

                GenericRepoLocalStorage central = Sync(doc, new GenericRepoLocalStorage());

                // The side file sits beside the central file and is named from it: Tower.rvt gives
                // Tower_data.json. The central storage copy holds no reference data.
                Assert.True(File.Exists(Path.Combine(folder, "Tower_data.json")));
                Assert.Null(central.GetRepoData(RevitRepoStorageHelper.GetRepoName<Reference>()));

                // Central's storage holds no reference data, yet after opening, the copy has its
                // association and stores both repositories, so the side file is read on open.
                var copy = Open(new Document { PathName = "Tower_copy.rvt", IsWorkshared = true, CentralPath = centralPath, Storage = new GenericRepoLocalStorage(central) });

                Association loaded = Assocs(ProjectId(copy)).Single();
                Assert.Equal((analytical.Id.ToString(), physical.Id.ToString()), (loaded.LocalId, loaded.ExternalId));
                Assert.Single(Stored(copy, RevitRepoStorageHelper.GetRepoName<Association>()));
                Assert.NotNull(Stored(copy, RevitRepoStorageHelper.GetRepoName<Reference>()));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnEntityAddedLocallyStaysAnAddWhenModifiedAndVanishesWhenRemoved()
        {
            // The document is workshared from the start, so m1 and m2 both go to the add list.
            var doc = Open(new Document { IsWorkshared = true });
            Commit(doc, p =>
            {
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 1 });
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m2", LastKnownVersion = 1 });
            });
            // Updating m1 keeps it in the add list with version 2 instead of writing a modify
            // entry.
            Commit(doc, p =>
            {
                Reference m1 = Refs(p).FindById(Refs(p).FindReferenceId("hub", "m1"));
                m1.LastKnownVersion = 2;
                Refs(p).Update(m1);
            });
            // Removing m2, which was added locally, deletes its add entry and writes no delete
            // entry; the delete and modify lists remain, but empty.
            Commit(doc, p => Refs(p).Remove(new Reference { ProjectId = "hub", LineageId = "m2" }));

            Reference added = StoredEntities<Reference>(doc, Adds<Reference>()).Single();
            Assert.Equal(("m1", 2), (added.LineageId, added.LastKnownVersion));
            Assert.Empty(Stored(doc, Dels<Reference>()));
            Assert.Empty(Stored(doc, Mods<Reference>()));
        }

        [Fact]
        public void ACentralEntityRemovedThenAddedBackCancelsWhenEqualAndIsAModificationOtherwise()
        {
            var doc = Open(new Document());
            Commit(doc, p =>
            {
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 1 });
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m2", LastKnownVersion = 1 });
            });
            // m1 and m2 were stored before work sharing, so they count as central's data.
            doc.IsWorkshared = true;

            Commit(doc, p =>
            {
                Refs(p).Remove(new Reference { ProjectId = "hub", LineageId = "m1" });
                Refs(p).Remove(new Reference { ProjectId = "hub", LineageId = "m2" });
            });
            Assert.Equal(2, Stored(doc, Dels<Reference>()).Count());
            // m1 comes back equal to its stored version 1, so its delete entry simply cancels; m2
            // comes back with version 3 and becomes a modification.
            Commit(doc, p =>
            {
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1", LastKnownVersion = 1 });
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m2", LastKnownVersion = 3 });
            });

            Reference modified = StoredEntities<Reference>(doc, Mods<Reference>()).Single();
            Assert.Equal(("m2", 3), (modified.LineageId, modified.LastKnownVersion));
            Assert.Empty(Stored(doc, Dels<Reference>()));
            Assert.Empty(Stored(doc, Adds<Reference>()));
        }

        [Fact]
        public void MergingMovesLocalAssociationsOntoCentralReferenceAndRulesSetIds()
        {
            // Central: references m0 (1) and m1 (2), rules sets r0 (1) and r1 (2).
            var centralDoc = Open(new Document());
            Commit(centralDoc, p =>
            {
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m0" });
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1" });
                Engine.GetRulesSetRepository(p).Add(new RulesSet { Rules = { "r0" } });
                Engine.GetRulesSetRepository(p).Add(new RulesSet { Rules = { "r1" } });
            });
            var central = new GenericRepoLocalStorage(centralDoc.Storage);

            // Here: m1 (1) and r1 (1) used by one association, the new m9 (2) by another; both references use r1.
            var doc = Open(new Document { IsWorkshared = true });
            Commit(doc, p =>
            {
                RulesSet r1 = Engine.GetRulesSetRepository(p).Add(new RulesSet { Rules = { "r1" } });
                Reference m1 = Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1", RulesSetId = r1.Id });
                Reference m9 = Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m9", RulesSetId = r1.Id });
                Assocs(p).Add(new Association("e1", m1.Id, "10", r1.Id, 0));
                Assocs(p).Add(new Association("e2", m9.Id, "11", -1, 0));
            });

            // The merge puts central's entities in place and moves local references, rules sets
            // and associations onto central's ids, giving new entities such as m9 ids of their
            // own.
            Host.StorageHelper.MergeIntoSelf(doc, central, new HashSet<ElementId>());

            string pid = ProjectId(doc);
            Association toM1 = Assocs(pid).Single(a => a.LocalId == "10");
            Association toM9 = Assocs(pid).Single(a => a.LocalId == "11");
            // Worked example: toM1 pointed to local id 1 for both m1 and r1; it now carries
            // central's m1 id (2) and central's r1 id (2).
            Assert.Equal(Refs(pid).FindReferenceId("hub", "m1"), toM1.ReferenceId);
            int r1Id = Engine.GetRulesSetRepository(pid).FindRulesSetId(new[] { "r1" });
            Assert.Equal(r1Id, toM1.RulesSetId);
            Assert.Equal(Refs(pid).FindReferenceId("hub", "m9"), toM9.ReferenceId);
            // Both references, including the new m9, now point to central's r1.
            Assert.All(new[] { "m1", "m9" }, m => Assert.Equal(r1Id, Refs(pid).FindById(Refs(pid).FindReferenceId("hub", m)).RulesSetId));
        }

        [Fact]
        public void MergingMovesLocalGroupAssociationsOntoCentralElementsGroupIds()
        {
            // Central: groups [1] (1) and [2, 3] (2) of reference m1 (2), the latter the local side of an association with e2.
            var centralDoc = Open(new Document());
            // Groups are looked up by reference id and element ids; an association with
            // IsLocalGroup holds the group id as its LocalId.
            Commit(centralDoc, p =>
            {
                Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m0" });
                Reference m1 = Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1" });
                Engine.GetElementsGroupsRepository(p).Add(new ElementsGroup { ReferenceId = m1.Id, ElementIds = { "1" } });
                Engine.GetElementsGroupsRepository(p).Add(new ElementsGroup { ReferenceId = m1.Id, ElementIds = { "2", "3" } });
                Assocs(p).Add(new Association("e2", m1.Id, "2", -1, 0) { IsLocalGroup = true });
            });
            var central = new GenericRepoLocalStorage(centralDoc.Storage);

            // Here: m1 (1) with groups [2, 3] (1), matching central's, and the new [4] (2), each the local side of an association.
            var doc = Open(new Document { IsWorkshared = true });
            Commit(doc, p =>
            {
                Reference m1 = Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1" });
                foreach (var elements in new[] { new List<string> { "2", "3" }, new List<string> { "4" } })
                {
                    ElementsGroup g = Engine.GetElementsGroupsRepository(p).Add(new ElementsGroup { ReferenceId = m1.Id, ElementIds = elements });
                    // ExternalId is built from the group id, so the local associations are e1 for
                    // [2, 3] and e2 for [4]. Their LocalIds 1 and 2 collide with central's groups
                    // [1] and [2, 3].
                    Assocs(p).Add(new Association("e" + g.Id, m1.Id, g.Id.ToString(), -1, 0) { IsLocalGroup = true });
                }
            });

            Host.StorageHelper.MergeIntoSelf(doc, central, new HashSet<ElementId>());

            string pid = ProjectId(doc);
            IElementsGroupsRepository groups = Engine.GetElementsGroupsRepository(pid);
            // Three groups remain: central's two, with local [2, 3] matched to central's, plus the
            // added [4].
            Assert.Equal(3, groups.Count());
            int m1Id = Refs(pid).FindReferenceId("hub", "m1");
            // e1 now points to central's [2, 3] group. e2 appears twice: central's association on
            // group 2, and the local one moved onto [4]'s new id.
            Assert.Equal(groups.Find(m1Id, new[] { "2", "3" }).Id.ToString(), Assocs(pid).Single(a => a.ExternalId == "e1").LocalId);
            Assert.Equal(new[] { "2", groups.Find(m1Id, new[] { "4" }).Id.ToString() },
                Assocs(pid).Where(a => a.ExternalId == "e2").Select(a => a.LocalId).OrderBy(x => x, StringComparer.Ordinal));
        }

        [Fact]
        public void AGroupDeletedWithItsAssociationLeavesCentral()
        {
            var doc = Open(new Document());
            Commit(doc, p =>
            {
                Reference m1 = Refs(p).Add(new Reference { ProjectId = "hub", LineageId = "m1" });
                ElementsGroup g = Engine.GetElementsGroupsRepository(p).Add(new ElementsGroup { ReferenceId = m1.Id, ElementIds = { "1" } });
                Assocs(p).Add(new Association("e1", m1.Id, g.Id.ToString(), -1, 0) { IsLocalGroup = true });
            });
            doc.IsWorkshared = true;
            // Central holds the group and its association; both are then removed locally.
            var central = new GenericRepoLocalStorage(doc.Storage);
            Commit(doc, p =>
            {
                Assocs(p).Remove(Assocs(p).Single());
                Engine.GetElementsGroupsRepository(p).Remove(Engine.GetElementsGroupsRepository(p).Single());
            });

            // The merge applies the local deletions to central's data, so neither the group nor
            // the association survives.
            Host.StorageHelper.MergeIntoSelf(doc, central, new HashSet<ElementId>());

            Assert.Empty(Engine.GetElementsGroupsRepository(ProjectId(doc)));
            Assert.Empty(Assocs(ProjectId(doc)));
        }
    }
}
