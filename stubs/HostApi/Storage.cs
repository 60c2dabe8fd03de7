// Stand-in for the host CAD application's API: the generic repository storage held by a document.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class GenericRepoLocalStorage
    {
        private readonly Dictionary<string, GenericRepo> _repos = new Dictionary<string, GenericRepo>();

        public GenericRepoLocalStorage() { }

        // Host side: a copy of another storage's repositories (a central copy, or a copy taken from it).
        public GenericRepoLocalStorage(GenericRepoLocalStorage source)
        {
            foreach (KeyValuePair<string, GenericRepo> r in source._repos)
                _repos[r.Key] = new GenericRepo(new Dictionary<string, string>(r.Value.Data));
        }

        // Host side: the undo ids registered, in order, and whether protection was requested.
        public List<Guid> UndoIds { get; } = new List<Guid>();
        public bool ProtectionRequested { get; set; }

        public static GenericRepoLocalStorage GetGenericRepoLocalStorage(Document doc) => doc.Storage;

        public GenericRepo GetRepoData(string name) => _repos.TryGetValue(name, out GenericRepo r) ? r : null;
        public void SetRepoData(string name, IDictionary<string, string> data) => _repos[name] = new GenericRepo(data);
        public void RemoveRepo(string name) => _repos.Remove(name);
        public void RegisterUndoInfo(Guid id) => UndoIds.Add(id);
        public void RequestWorkSharingProtectionOfSensitiveData() => ProtectionRequested = true;
    }

    public class GenericRepo : IEnumerable<KeyValuePair<string, string>>
    {
        internal readonly IDictionary<string, string> Data;
        internal GenericRepo(IDictionary<string, string> data) { Data = data; }

        public bool Find(string key, ref string value)
        {
            if (!Data.TryGetValue(key, out string v))
                return false;
            value = v;
            return true;
        }

        public bool Add(string key, string value) => Data.TryAdd(key, value);
        public bool AddOrUpdate(string key, string value) { Data[key] = value; return true; }
        public bool Remove(string key) => Data.Remove(key);

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => Data.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.ExternalService
{
    public interface IGenericRepoHelper
    {
        void MergeIntoSelf(Document doc, GenericRepoLocalStorage centralStorage, ISet<ElementId> idsDeletedInCentral);
        void PrepareForSaveToCentral(Document doc);
        void SaveToCentralSucceeded(Document doc);
        void SaveToCentralFailed(Document doc);
    }
}
