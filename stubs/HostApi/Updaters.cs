// Stand-in for the host CAD application's API: dynamic updaters and their triggers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ChangeType
    {
        internal static readonly ChangeType ElementDeletion = new ChangeType();
        private ChangeType() { }
    }

    public enum ChangePriority { Systems }

    public class AddInId
    {
        public AddInId(Guid id) { Guid = id; }
        public Guid Guid { get; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid id) { AddInId = addInId; Guid = id; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterData
    {
        private readonly Document _doc;
        private readonly ICollection<ElementId> _deleted;
        internal UpdaterData(Document doc, ICollection<ElementId> deleted) { _doc = doc; _deleted = deleted; }
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
    }

    public static class UpdaterRegistry
    {
        private static readonly Dictionary<UpdaterId, IUpdater> _updaters = new Dictionary<UpdaterId, IUpdater>();
        private static readonly List<(UpdaterId Id, ElementFilter Filter)> _triggers = new List<(UpdaterId, ElementFilter)>();

        /// <summary>
        /// Registering an id that is already registered silently replaces the earlier updater in
        /// this stub, whereas the host's UpdaterRegistry throws.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater) => _updaters[updater.GetUpdaterId()] = updater;

        public static void UnregisterUpdater(UpdaterId id)
        {
            _updaters.Remove(id);
            _triggers.RemoveAll(t => t.Id == id);
        }

        // Deletion is the only change type the stand-in has.
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => _triggers.Add((id, filter));

        internal static void ElementsDeleted(Document doc, List<Element> deleted)
        {
            foreach (KeyValuePair<UpdaterId, IUpdater> u in _updaters.ToList())
            {
                List<ElementId> ids = deleted.Where(e => _triggers.Any(t => t.Id == u.Key && t.Filter.Passes(e))).Select(e => e.Id).ToList();
                if (ids.Count > 0)
                    u.Value.Execute(new UpdaterData(doc, ids));
            }
        }
    }
}
