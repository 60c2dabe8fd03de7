using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.LightboxDB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using LightboxCoreImpl.UnitOfWork;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightboxDB.Tests
{
    /// <summary>
    /// Plays the host for one test: starts the add-in under the LinkCloudSvf debug mode and shuts
    /// it down afterwards; documents are made fresh by each test.
    /// </summary>
    public abstract class AddInTest : IDisposable
    {
        protected readonly ControlledApplication App = new ControlledApplication();
        protected readonly Main AddIn = new Main();

        protected static Autodesk.Revit.DB.LightboxClientManager Host => Autodesk.Revit.DB.LightboxClientManager.GetInstance();

        protected AddInTest(params string[] debugModes)
        {
            Application.DebugModes.Clear();
            Application.DebugModes.Add("LinkCloudSvf");
            Application.DebugModes.UnionWith(debugModes);
            lock (Application.Warnings) Application.Warnings.Clear();
            Host.UIProxy = null;
            AddIn.OnStartup(App);
        }

        public virtual void Dispose()
        {
            AddIn.OnShutdown(App);
            Application.DebugModes.Clear();
        }

        protected ILightboxClientCallback Callback => Host.ClientCallback;

        protected Document Open(Document doc)
        {
            App.RaiseDocumentOpened(doc);
            return doc;
        }

        protected static Element Add(Document doc, BuiltInCategory category) => doc.AddElement(new Element(category));

        protected static Element AddLink(Document doc, string hubId, string modelId, int version, bool autoUpdate = false) =>
            doc.AddElement(new Element(BuiltInCategory.OST_ExternalDataReference, new ElementId(900))
            {
                ExternalDataInstance = new ExternalDataInstance(hubId, modelId, version) { AutoUpdate = autoUpdate }
            });

        protected static void Delete(Document doc, params ElementId[] ids)
        {
            using (var t = new Transaction(doc, "Delete"))
            {
                t.Start();
                doc.Delete(ids);
                t.Commit();
            }
        }

        protected static string ProjectId(Document doc) => RevitRepoStorageHelper.GetOrCreateLightboxProjectId(doc);

        /// <summary>Makes changes in the document's Lightbox project and commits them as the add-in does.</summary>
        protected static void Commit(Document doc, Action<string> change)
        {
            using (var uow = new UnitOfWork(ProjectId(doc), RevitRepoStorageHelper.Instance))
            {
                change(ProjectId(doc));
                uow.Commit();
            }
        }

        /// <summary>The document's stored repository of that name, as key to value, or null.</summary>
        protected static GenericRepo Stored(Document doc, string repoName) =>
            GenericRepoLocalStorage.GetGenericRepoLocalStorage(doc).GetRepoData(repoName);

        /// <summary>The entities stored under that repository name (by default T's full repository).</summary>
        protected static List<T> StoredEntities<T>(Document doc, string repoName = null) =>
            (Stored(doc, repoName ?? RevitRepoStorageHelper.GetRepoName<T>()) ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Select(kv => JsonConvert.DeserializeObject<T>(kv.Value)).ToList();

        /// <summary>Associates an analytical member with a wall through the callback; returns (analytical, physical).</summary>
        protected (Element Analytical, Element Physical) Associated(Document doc)
        {
            Element analytical = Add(doc, BuiltInCategory.OST_AnalyticalMembers);
            Element physical = Add(doc, BuiltInCategory.OST_Walls);
            Assert.True(Callback.AddAssociationBetweenLocalElements(doc, analytical.Id, physical.Id));
            return (analytical, physical);
        }
    }

    /// <summary>The host's UI object, recording what it hears.</summary>
    public class RecordingUI : ILightboxUIProxy
    {
        public readonly System.Collections.Generic.List<string> ReposUpdated = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.List<Document> ChangesFinished = new System.Collections.Generic.List<Document>();
        public void LighboxReposUpdated(string lbProjectId) => ReposUpdated.Add(lbProjectId);
        public void ChangesCalculationFinished(Document doc) => ChangesFinished.Add(doc);
    }
}
