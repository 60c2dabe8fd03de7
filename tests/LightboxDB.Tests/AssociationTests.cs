using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.DB;
using LightboxCore.Model;
using Xunit;

namespace LightboxDB.Tests
{
    public class AssociationTests : AddInTest
    {
        [Fact]
        public void AssociatedElementsAreCounterpartsStoredAndLoadedAgain()
        {
            var doc = Open(new Document());
            var (analytical, physical) = Associated(doc);

            Assert.Equal(new[] { physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
            Assert.Equal(new[] { analytical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, physical.Id));
            Assert.Single(Stored(doc, RevitRepoStorageHelper.GetRepoName<Association>()));

            App.RaiseDocumentClosing(doc);
            App.RaiseDocumentOpened(doc);
            Assert.Equal(new[] { physical.Id }, Callback.GetLocalCounterpartIdsForLocalElement(doc, analytical.Id));
        }
    }
}
