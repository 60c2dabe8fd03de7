/*
 * Checks that the add-in's startup wires its repo helper server, storage helper, Lightbox proxy
 * and failure definition into the host, and that shutdown undoes this. The single test first
 * asserts the registrations. It then drives the deletion updater and the UI proxy against an open
 * document. Finally it calls OnShutdown, checks that the host fields are cleared, and checks that
 * opening a document holding associations no longer leads to a graphical update request.
 */
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.DB;
using Xunit;

namespace LightboxDB.Tests
{
    public class StartupTests : AddInTest
    {
        [Fact]
        public void StartupRegistersWithTheHostAndShutdownUndoesIt()
        {
            // The cast expects the generic repo helper service to be single-server, so that its
            // ActiveServer can be checked.
            var service = (SingleServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.GenericRepoHelperService);
            Assert.IsAssignableFrom<IGenericRepoHelperServer>(service.ActiveServer);
            Assert.Same(RevitRepoStorageHelper.Instance, Host.StorageHelper);
            Assert.Same(LightboxProxyImpl.Instance, BIM360ExternalDataTypeServer.LightboxProxy);
            Assert.NotNull(FailureDefinition.Find(RvtFailureMessages.AssociationsWillBeDeleted));

            // The updater's deletion trigger: deleting an associated element drops the association.
            var doc = Open(new Document());
            var (_, physical) = Associated(doc);
            Delete(doc, physical.Id);
            Assert.Empty(StoredEntities<LightboxCore.Model.Association>(doc));

            // The UI proxy reaches the host's UI object.
            var ui = new RecordingUI();
            Host.UIProxy = ui;
            Associated(doc);
            Assert.Contains(ProjectId(doc), ui.ReposUpdated);

            AddIn.OnShutdown(App);
            Assert.Null(Host.ClientCallback);
            Assert.Null(Host.StorageHelper);
            Assert.Null(BIM360ExternalDataTypeServer.LightboxProxy);

            // Events are no longer handled: a document holding associations is not loaded.
            var other = new Document { Storage = new GenericRepoLocalStorage(doc.Storage) };
            App.RaiseDocumentOpened(other);
            Assert.DoesNotContain(Host.GraphicalUpdateRequests, r => r.Document == other);
        }
    }
}
