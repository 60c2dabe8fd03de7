// Stand-in for the host CAD application's API: the application, its events and the add-in entry point.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// In this stub Application is a static class, unlike the Revit API, where it is an instance
    /// class reached through the running session.
    /// </summary>
    public static class Application
    {
        // Host side: the debug modes switched on, and the warnings posted so far.
        public static HashSet<string> DebugModes { get; } = new HashSet<string>();
        public static List<string> Warnings { get; } = new List<string>();

        public static bool IsDebugModeSet(string name) => DebugModes.Contains(name);

        public static void PostInHouseDbgWarn(string msg, string author = null, string date = null, int line = 0, string file = null)
        {
            Console.Error.WriteLine(msg);
            lock (Warnings) Warnings.Add(msg);
        }
    }

    public class ControlledApplication
    {
        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<ExternalDataInstanceAddedIntoDocumentEventArgs> ExternalDataInstanceAddedIntoDocument;
        public event EventHandler<ExternalDataInstanceRemovingFromDocumentEventArgs> ExternalDataInstanceRemovingFromDocument;
        public event EventHandler<ExternalDataTypeServerFailureResolutionExecutingEventArgs> ExternalDataTypeServerFailureResolutionExecuting;
        public event EventHandler<DocumentReloadingLatestEventArgs> DocumentReloadingLatest;
        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral;

        // Host side: each raises its event with args built from the document.
        public void RaiseDocumentOpened(Document doc) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs { Document = doc });
        public void RaiseDocumentClosing(Document doc) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs { Document = doc });
        public void RaiseDocumentChanged(Document doc, UndoOperation operation) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc, operation));
        public void RaiseExternalDataTypeServerFailureResolutionExecuting(Document doc) =>
            ExternalDataTypeServerFailureResolutionExecuting?.Invoke(this, new ExternalDataTypeServerFailureResolutionExecutingEventArgs { Document = doc });
        public void RaiseDocumentReloadingLatest(Document doc) => DocumentReloadingLatest?.Invoke(this, new DocumentReloadingLatestEventArgs { Document = doc });
        public void RaiseDocumentReloadedLatest(Document doc) => DocumentReloadedLatest?.Invoke(this, new DocumentReloadedLatestEventArgs { Document = doc });
        public void RaiseDocumentSynchronizingWithCentral(Document doc) => DocumentSynchronizingWithCentral?.Invoke(this, new DocumentSynchronizingWithCentralEventArgs { Document = doc });
        public void RaiseDocumentSynchronizedWithCentral(Document doc) => DocumentSynchronizedWithCentral?.Invoke(this, new DocumentSynchronizedWithCentralEventArgs { Document = doc });

        // The instance element must be in the document: type, project and item come from it.
        public void RaiseExternalDataInstanceAddedIntoDocument(Document doc, ElementId instanceId)
        {
            Element e = doc.GetElement(instanceId);
            IDictionary<string, string> props = e.ExternalDataInstance.GetPropertiesInformation();
            ExternalDataInstanceAddedIntoDocument?.Invoke(this, new ExternalDataInstanceAddedIntoDocumentEventArgs
            {
                Document = doc,
                TypeId = e.GetTypeId(),
                NewInstanceId = instanceId,
                ProjectId = props.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.HubId.ToString(), out string p) ? p : null,
                ItemId = props.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ModelId.ToString(), out string i) ? i : null
            });
        }

        public void RaiseExternalDataInstanceRemovingFromDocument(Document doc, ElementId instanceId) =>
            ExternalDataInstanceRemovingFromDocument?.Invoke(this, new ExternalDataInstanceRemovingFromDocumentEventArgs
            {
                Document = doc,
                TypeId = doc.GetElement(instanceId).GetTypeId(),
                InstanceId = instanceId
            });
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.ApplicationServices;

    public enum ExternalDBApplicationResult { Succeeded, Failed }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(ControlledApplication application);
    }
}
