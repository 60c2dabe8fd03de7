// Stand-in for the host CAD application's API: its side of the Lightbox add-in and its journal.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.ExternalService;

namespace Autodesk.Revit.DB
{
    public interface ILightboxClientCallback
    {
        bool HasTemporaryGraphicsOverrides(Document doc, ElementId id);
        bool AddAssociationBetweenLocalElements(Document doc, ElementId first, ElementId second);
        bool RemoveAssociationsForLocalElement(Document doc, ElementId id);
        ISet<ElementId> GetLocalCounterpartIdsForLocalElement(Document doc, ElementId id);
    }

    public interface ILightboxUIProxy
    {
        void LighboxReposUpdated(string lbProjectId);
        void ChangesCalculationFinished(Document doc);
    }

    public class LightboxClientManager
    {
        private static readonly LightboxClientManager _instance = new LightboxClientManager();
        public static LightboxClientManager GetInstance() => _instance;

        // The host's UI object: null unless the host sets one.
        public ILightboxUIProxy UIProxy { get; set; }

        // Host side: what was registered, the temporary overrides per document, and the requests made.
        public ILightboxClientCallback ClientCallback { get; private set; }
        public IGenericRepoHelper StorageHelper { get; private set; }
        public Dictionary<Document, HashSet<ElementId>> TemporaryGraphicsOverrides { get; } = new Dictionary<Document, HashSet<ElementId>>();
        public List<(Document Document, ISet<ElementId> ElementIds, bool AllElements)> GraphicalUpdateRequests { get; } =
            new List<(Document, ISet<ElementId>, bool)>();
        public List<Document> AssociationsRepoChangedRequests { get; } = new List<Document>();

        public void RegisterLightboxClientCallback(ILightboxClientCallback callback) => ClientCallback = callback;
        public void DeregisterLighboxClientCallback() => ClientCallback = null;
        public void RegisterStorageHelper(IGenericRepoHelper helper) => StorageHelper = helper;
        public void DeregisterStorageHelper() => StorageHelper = null;

        public void RequestGraphicalUpdateForElements(Document doc, ISet<ElementId> ids, bool allElements) =>
            GraphicalUpdateRequests.Add((doc, ids, allElements));

        public void AssociationsRepoChanged(Document doc) => AssociationsRepoChangedRequests.Add(doc);

        public bool HasTemporaryGraphicsOverrides(Document doc, ElementId id) =>
            TemporaryGraphicsOverrides.TryGetValue(doc, out HashSet<ElementId> ids) && ids.Contains(id);
    }

    public static class AddInJournalClient
    {
        public static class JournalWriter
        {
            private static readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();

            public static void WriteAsyncEvent(string name, Action action, int arg) => _queue.Enqueue(action);

            // Host side: the host's idle time, running the queued actions in order; returns how many ran.
            public static int RunQueuedEvents()
            {
                int n = 0;
                while (_queue.TryDequeue(out Action a)) { a(); n++; }
                return n;
            }
        }
    }
}
