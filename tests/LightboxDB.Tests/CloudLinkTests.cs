/*
 * Tests how the add-in tracks cloud model links in a document. It stores a reference per linked
 * model when the host adds link instances, and drops it with the last instance, posting a failure
 * first when associations depend on it. It computes change records between published versions of a
 * linked model and opens documents with auto-update links. Each test drives the add-in by raising
 * host events on App. Results are read both from the document's stored repositories and from
 * Engine's repositories for the document's project. CloudModelVersions.Publish supplies the
 * element map of each model version that the comparison uses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.LightboxDB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using LightboxCore;
using LightboxCore.Model;
using LightboxCoreImpl;
using Xunit;
using Reference = LightboxCore.Model.Reference;

namespace LightboxDB.Tests
{
    public class CloudLinkTests : AddInTest
    {
        /// <summary>
        /// Every link uses this one hub, so within these tests a model name alone picks out a
        /// reference.
        /// </summary>
        private const string Hub = "hub";

        /// <summary>Adds a cloud link the way the host does: the instance element, then the event.</summary>
        private Element AddCloudLink(Document doc, string model, int version = 1)
        {
            Element link = AddLink(doc, Hub, model, version);
            App.RaiseExternalDataInstanceAddedIntoDocument(doc, link.Id);
            return link;
        }

        /// <summary>
        /// The numeric id the references repository gave to the model under Hub; associations and
        /// change records point to a reference by this id.
        /// </summary>
        private static int ReferenceId(Document doc, string model) =>
            Engine.GetReferencesRepository(ProjectId(doc)).FindReferenceId(Hub, model);

        /// <summary>Associates a local element with an element of the linked model, under the link's reference.</summary>
        private static void Associate(Document doc, string model, string externalId, Element local)
        {
            // Commit wraps the add in a unit of work on the document's project, so the association
            // also reaches the document's storage.
            Commit(doc, p => Assert.NotNull(AssociationsRepoHelper.AddAssociation(p, new Association(externalId, ReferenceId(doc, model), local.Id.ToString(), -1, 0))));
        }

        /// <summary>An element of the linked model, shown in the document through the link.</summary>
        private static Element LinkedElement(Document doc, Element link, string externalId) =>
            doc.AddElement(new Element(BuiltInCategory.OST_Walls) { OriginalExternalId = externalId, LinkInstanceId = link.Id });

        private static string[] Warnings()
        {
            // Warnings are read under the same lock that AddInTest takes when clearing them.
            lock (Application.Warnings) return Application.Warnings.ToArray();
        }

        [Fact]
        public void AddedCloudLinkGetsAStoredReferenceExceptDuringSyncOrReload()
        {
            var doc = Open(new Document());
            AddCloudLink(doc, "added-before-sync");
            // Links added between the synchronizing and synchronized events, or between reloading
            // and reloaded, get no reference; the ones before, between and after those windows do.
            App.RaiseDocumentSynchronizingWithCentral(doc);
            AddCloudLink(doc, "added-during-sync");
            App.RaiseDocumentSynchronizedWithCentral(doc);
            AddCloudLink(doc, "added-after-sync", 3);
            App.RaiseDocumentReloadingLatest(doc);
            AddCloudLink(doc, "added-during-reload");
            App.RaiseDocumentReloadedLatest(doc);
            AddCloudLink(doc, "added-after-reload");

            var expected = new[] { "added-after-reload", "added-after-sync", "added-before-sync" };
            // The expected names are sorted: after-reload, after-sync, before-sync. Storage and
            // the engine's repository must agree.
            Assert.Equal(expected, StoredEntities<Reference>(doc).Select(r => r.LineageId).OrderBy(m => m));
            Assert.Equal(expected, Engine.GetReferencesRepository(ProjectId(doc)).Select(r => r.LineageId).OrderBy(m => m));
            Reference reference = StoredEntities<Reference>(doc).Single(r => r.LineageId == "added-after-sync");
            // The stored reference keeps the link's hub as its ProjectId and the instance's
            // version, 3 here, as its last known version.
            Assert.Equal(Hub, reference.ProjectId);
            Assert.Equal(3, reference.LastKnownVersion);
        }

        [Fact]
        public void RemovedCloudLinkDropsItsReferenceOrAsksBeforeDroppingItsAssociations()
        {
            // A model linked twice keeps its reference until its last instance goes; without
            // associations the reference and its change records then go at once.
            var plain = Open(new Document());
            Element plainFirst = AddCloudLink(plain, "removed-plain");
            // Two instances of the same model share one reference.
            Element plainLink = AddCloudLink(plain, "removed-plain");
            // A change record under that reference, so the test can check it is removed along with
            // the reference.
            Commit(plain, p => Engine.GetChangesRepository(p).Add(new ChangeInfo { ReferenceId = ReferenceId(plain, "removed-plain"), ExternalId = "e1", ChangeType = ChangeTypeEnum.eAdded }));
            Assert.Single(StoredEntities<ChangeInfo>(plain));
            App.RaiseExternalDataInstanceRemovingFromDocument(plain, plainFirst.Id);
            // Removing one of two instances keeps the reference.
            Assert.Single(StoredEntities<Reference>(plain));
            // Removing the last instance, with no associations, drops the reference and its change
            // record right away.
            App.RaiseExternalDataInstanceRemovingFromDocument(plain, plainLink.Id);
            Assert.Empty(StoredEntities<Reference>(plain));
            Assert.Empty(StoredEntities<ChangeInfo>(plain));

            // With associations, the host deleting the last link (and the elements that came through
            // it) posts the failure; its resolution removes them and the reference.
            var doc = Open(new Document());
            Element first = AddCloudLink(doc, "removed-associated");
            Element link = AddCloudLink(doc, "removed-associated");
            Element wall = Add(doc, BuiltInCategory.OST_Walls);
            Associate(doc, "removed-associated", "ext-1", wall);
            App.RaiseExternalDataInstanceRemovingFromDocument(doc, first.Id);
            Delete(doc, first.Id, LinkedElement(doc, first, "ext-1").Id);
            // Deleting the first of two instances, together with an element shown through it,
            // posts no failure because another instance still shows the model.
            Assert.Empty(doc.PostedFailures);
            App.RaiseExternalDataInstanceRemovingFromDocument(doc, link.Id);
            // The removing event on the last instance does not remove the association by itself;
            // the deleting transaction that follows is what posts the failure.
            Assert.Single(StoredEntities<Association>(doc));
            Delete(doc, link.Id, LinkedElement(doc, link, "ext-1").Id);

            FailureMessage failure = Assert.Single(doc.PostedFailures);
            Assert.Equal(RvtFailureMessages.AssociationsWillBeDeleted.Guid, failure.DefinitionId.Guid);
            Assert.Equal(FailureResolutionType.ExternalDataTypeSpecific, failure.ResolutionType);
            // The associated local wall is reported both as the failing element and as an
            // additional element.
            Assert.Equal(new[] { wall.Id }, failure.FailingElements);
            Assert.Equal(new[] { wall.Id }, failure.AdditionalElements);
            // Running the resolution removes the association and the now unused reference.
            App.RaiseExternalDataTypeServerFailureResolutionExecuting(doc);
            Assert.Empty(StoredEntities<Association>(doc));
            Assert.Empty(StoredEntities<Reference>(doc));
            // The resolved instance left the cache: a new link of the model goes with its removal.
            App.RaiseExternalDataInstanceRemovingFromDocument(doc, AddCloudLink(doc, "removed-associated").Id);
            Assert.Empty(StoredEntities<Reference>(doc));

            // An undo drops the pending removal: the resolution then removes nothing.
            var undone = Open(new Document());
            Element undoneLink = AddCloudLink(undone, "removed-undone");
            Associate(undone, "removed-undone", "ext-1", Add(undone, BuiltInCategory.OST_Walls));
            // The link's instance element is kept here, as the host's undo would restore it.
            App.RaiseExternalDataInstanceRemovingFromDocument(undone, undoneLink.Id);
            Delete(undone, LinkedElement(undone, undoneLink, "ext-1").Id);
            // One failure is pending here, before the undo.
            Assert.Single(undone.PostedFailures);
            // An undone transaction clears the pending removal, so the resolution that follows has
            // nothing to remove.
            App.RaiseDocumentChanged(undone, UndoOperation.TransactionUndone);
            App.RaiseExternalDataTypeServerFailureResolutionExecuting(undone);
            Assert.Single(StoredEntities<Association>(undone));
            Assert.Single(StoredEntities<Reference>(undone));
            // The undone link stays cached, so removing it again asks again.
            App.RaiseExternalDataInstanceRemovingFromDocument(undone, undoneLink.Id);
            Delete(undone, LinkedElement(undone, undoneLink, "ext-1").Id);
            // The second removal posts a second failure, for a total of 2.
            Assert.Equal(2, undone.PostedFailures.Count);
        }

        [Fact]
        public async Task LinkUpdateStoresChangesAndNewVersion()
        {
            var ui = new RecordingUI();
            // The recording UI is installed before the document opens, so it hears every
            // notification from this test.
            Host.UIProxy = ui;
            var doc = Open(new Document());
            Element link = AddCloudLink(doc, "updated");
            CloudModelVersions.Publish(Hub, "updated", 1, new Dictionary<string, string> { { "e1", "a" } });
            // Version 1 has e1 and version 2 adds e2, so going from 1 to 2 yields one eAdded
            // record for e2.
            CloudModelVersions.Publish(Hub, "updated", 2, new Dictionary<string, string> { { "e1", "a" }, { "e2", "b" } });

            // The host moves the link to version 2 at once.
            var second = new ExternalDataInstance(Hub, "updated", 2);
            Assert.True(BIM360ExternalDataTypeServer.LightboxProxy.CheckForChangesAndCommit(doc, link.Id, second));
            // The synchronous path switches the link element to the new instance at once.
            Assert.Same(second, doc.GetElement(link.Id).ExternalDataInstance);
            ChangeInfo change = Assert.Single(StoredEntities<ChangeInfo>(doc));
            Assert.Equal(("e2", ChangeTypeEnum.eAdded), (change.ExternalId, change.ChangeType));
            Assert.Equal(2, Assert.Single(StoredEntities<Reference>(doc)).LastKnownVersion);
            // One notification that the change calculation finished, for this document.
            Assert.Equal(new[] { doc }, ui.ChangesFinished);

            // The async path: computed now, committed in the host's idle time.
            CloudModelVersions.Publish(Hub, "updated", 3, new Dictionary<string, string> { { "e1", "a2" }, { "e2", "b" } });
            var third = new ExternalDataInstance(Hub, "updated", 3);
            await LightboxProxyImpl.Instance.CheckForChangesAsync(doc, link.Id, third);
            Assert.NotNull(LightboxProxyImpl.Instance.CommitPendingChangedData(doc));
            // Pending changes are ready after the await, but the element keeps the version 2
            // instance until the queued journal events run.
            Assert.Same(second, doc.GetElement(link.Id).ExternalDataInstance);
            // Running the queued events stands in for the host's idle time; only then are the
            // version 3 instance and reference version applied.
            AddInJournalClient.JournalWriter.RunQueuedEvents();
            Assert.Same(third, doc.GetElement(link.Id).ExternalDataInstance);
            Assert.Equal(3, Assert.Single(StoredEntities<Reference>(doc)).LastKnownVersion);
            Assert.Equal(new[] { doc, doc }, ui.ChangesFinished);

            // A version still processing in the cloud is reported.
            BIM360ExternalDataTypeServer.LightboxProxy.CheckForChangesAndCommit(doc, link.Id, new ExternalDataInstance(Hub, "updated", 4));
            Assert.Contains(Warnings(), w => w.StartsWith("Changes are still processing"));
            Assert.Equal(3, Assert.Single(StoredEntities<Reference>(doc)).LastKnownVersion);
        }

        [Fact]
        public void ChangeStatusKeepsAddedAndAssociatedChanges()
        {
            var doc = Open(new Document());
            Element link = AddCloudLink(doc, "status");
            Element wall = Add(doc, BuiltInCategory.OST_Walls);
            Associate(doc, "status", "modified-associated", wall);
            Associate(doc, "status", "deleted-associated", wall);
            CloudModelVersions.Publish(Hub, "status", 1, new Dictionary<string, string>
            {
                { "modified", "1" }, { "modified-associated", "1" }, { "deleted", "1" }, { "deleted-associated", "1" }
            });
            // From version 1 to 2: modified and modified-associated change value, deleted and
            // deleted-associated disappear, and added is new.
            CloudModelVersions.Publish(Hub, "status", 2, new Dictionary<string, string>
            {
                { "modified", "2" }, { "modified-associated", "2" }, { "added", "2" }
            });
            Assert.True(BIM360ExternalDataTypeServer.LightboxProxy.CheckForChangesAndCommit(doc, link.Id, new ExternalDataInstance(Hub, "status", 2)));

            // This is the add-in's LightboxClientManager, not the host's one behind Host.
            ChangesStatus status = Autodesk.LightboxDB.LightboxClientManager.GetInstance().GetChangesStatusFromRepo(doc, link.Id);
            Assert.Equal(ReferenceId(doc, "status"), status.ReferenceId);
            Assert.Equal(2, status.Version);
            // The status keeps every added element, but keeps a modified or deleted element only
            // when it is associated, so the unassociated modified and deleted elements are left
            // out.
            Assert.Equal(new[] { "added" }, status.AddedElements);
            Assert.Equal(new[] { "modified-associated" }, status.ModifiedElements.Keys);
            Assert.Equal(new[] { "deleted-associated" }, status.DeletedElements.Keys);
            // An element that is not a link gives no status.
            Assert.Null(Autodesk.LightboxDB.LightboxClientManager.GetInstance().GetChangesStatusFromRepo(doc, wall.Id));
        }

        [Fact]
        public void OpeningADocumentUpdatesAutoUpdateLinksAndStoresTheirReferences()
        {
            var doc = new Document();
            Element auto = AddLink(doc, Hub, "opened-auto", 2, autoUpdate: true);
            AddLink(doc, Hub, "opened-manual", 1);
            // The links exist before the document is opened, so no added events fire; opening
            // alone must store their references and request updates.
            Open(doc);

            // Only the link with auto-update on is sent for update.
            Assert.Equal(new[] { auto.Id }, doc.LinkUpdateRequests);
            var stored = StoredEntities<Reference>(doc).OrderBy(r => r.LineageId).ToList();
            // Both references keep their instances' versions, 2 and 1.
            Assert.Equal(new[] { ("opened-auto", 2), ("opened-manual", 1) }, stored.Select(r => (r.LineageId, r.LastKnownVersion)));
            Assert.Equal(2, Engine.GetReferencesRepository(ProjectId(doc)).Count());
        }
    }
}
