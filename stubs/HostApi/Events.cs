// Stand-in for the host CAD application's API: the event arguments of its application events.
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone }

    public abstract class DocumentEventArgs : EventArgs
    {
        public Document Document { get; internal set; }
    }

    public class DocumentOpenedEventArgs : DocumentEventArgs { }
    public class DocumentClosingEventArgs : DocumentEventArgs { }
    public class ExternalDataTypeServerFailureResolutionExecutingEventArgs : DocumentEventArgs { }
    public class DocumentReloadingLatestEventArgs : DocumentEventArgs { }
    public class DocumentReloadedLatestEventArgs : DocumentEventArgs { }
    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs { }
    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs { }

    /// <summary>
    /// Carries only the document and the operation in this stub; the Revit API's version also gives
    /// the added, deleted and modified element ids.
    /// </summary>
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        internal DocumentChangedEventArgs(Document doc, UndoOperation operation) { _doc = doc; Operation = operation; }
        public Document GetDocument() => _doc;
        public UndoOperation Operation { get; }
    }

    public class ExternalDataInstanceAddedIntoDocumentEventArgs : DocumentEventArgs
    {
        public ElementId TypeId { get; internal set; }
        public ElementId NewInstanceId { get; internal set; }
        public string ProjectId { get; internal set; }
        public string ItemId { get; internal set; }
    }

    public class ExternalDataInstanceRemovingFromDocumentEventArgs : DocumentEventArgs
    {
        public ElementId TypeId { get; internal set; }
        public ElementId InstanceId { get; internal set; }
    }
}
