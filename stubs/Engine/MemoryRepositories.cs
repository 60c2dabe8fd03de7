// Stands in for the data engine: its in-memory repositories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.UnitOfWork;
using Newtonsoft.Json;

namespace LightboxCoreImpl.MemoryRepositoryImpl
{
    /// <summary>Loads stored data: stores the entity with its own Id and raises no event.</summary>
    public interface IInternalRepoSetup<T>
    {
        void InternalAdd(T entity);
    }

    internal static class Snap
    {
        private static readonly JsonSerializerSettings Replace = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        public static T Copy<T>(T entity) =>
            entity == null ? entity : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(entity), Replace);

        public static bool Same(object a, object b) => JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b);

        /// <summary>Copies every field of source into target (all but the Id when keepId).</summary>
        public static void Overwrite<T>(T target, T source, bool keepId)
        {
            int id = ((IHasId)target).Id;
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(source), target, Replace);
            if (keepId)
                ((IHasId)target).Id = id;
        }
    }

    /// <summary>
    /// Holds the stored objects themselves, matched by ChangeSet.GetCoreHash (identity), never by Id.
    /// Keeps a snapshot of each as last stored, to report its old state on Update.
    /// </summary>
    internal class MemoryRepository<T> : IRepository<T>, IInternalRepoSetup<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly Dictionary<object, T> _snapshots = new Dictionary<object, T>(ReferenceEqualityComparer.Instance);

        public event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesAdded;
        public event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesRemoved;
        public event EventHandler<RepositoryEntityModifiedArgs<T>> EntitiesModified;

        protected List<T> Where(Func<T, bool> predicate) => _items.Where(predicate).ToList();
        protected T First(Func<T, bool> predicate) => _items.FirstOrDefault(predicate);

        internal T FindByKey(string key) => _items.FirstOrDefault(x => ChangeSet.GetCoreHash(x) == key);

        private T Find(T entity) =>
            entity == null ? default : _items.FirstOrDefault(x => ReferenceEquals(x, entity)) ?? FindByKey(ChangeSet.GetCoreHash(entity));

        private void Put(T entity)
        {
            _items.Add(entity);
            _snapshots[entity] = Snap.Copy(entity);
        }

        private void Drop(T stored)
        {
            _items.Remove(stored);
            _snapshots.Remove(stored);
        }

        public T Add(T entity)
        {
            if (entity == null || Find(entity) != null)
                return default;
            ((IHasId)entity).Id = _items.Select(x => ((IHasId)x).Id).DefaultIfEmpty(0).Max() + 1;
            Put(entity);
            EntitiesAdded?.Invoke(this, new RepositoryModifiedEventArgs<T>(new List<T> { Snap.Copy(entity) }));
            return entity;
        }

        public void AddRange(IEnumerable<T> entities)
        {
            foreach (T entity in entities.ToList())
                Add(entity);
        }

        public bool Remove(T entity)
        {
            T stored = Find(entity);
            if (stored == null)
                return false;
            Drop(stored);
            EntitiesRemoved?.Invoke(this, new RepositoryModifiedEventArgs<T>(new List<T> { Snap.Copy(stored) }));
            return true;
        }

        public void RemoveRange(IEnumerable<T> entities)
        {
            foreach (T entity in entities.ToList())
                Remove(entity);
        }

        /// <summary>Finds the stored entity by identity (or the very object) and takes the entity's fields, keeping the stored Id.</summary>
        public bool Update(T entity)
        {
            T stored = Find(entity);
            if (stored == null)
                return false;
            T old = _snapshots[stored];
            if (!ReferenceEquals(stored, entity))
                Snap.Overwrite(stored, entity, true);
            _snapshots[stored] = Snap.Copy(stored);
            EntitiesModified?.Invoke(this, new RepositoryEntityModifiedArgs<T>(old, Snap.Copy(stored)));
            return true;
        }

        /// <summary>Stores the entity as given (replacing one of the same identity), raising nothing.</summary>
        public void InternalAdd(T entity)
        {
            T stored = FindByKey(ChangeSet.GetCoreHash(entity));
            if (stored != null)
                Drop(stored);
            Put(entity);
        }

        /// <summary>Writes a snapshot in, raising nothing: into the stored object of its identity, else as a new one.</summary>
        internal void InternalPut(T snapshot)
        {
            T stored = FindByKey(ChangeSet.GetCoreHash(snapshot));
            if (stored == null)
                Put(Snap.Copy(snapshot));
            else
            {
                Snap.Overwrite(stored, snapshot, false);
                _snapshots[stored] = Snap.Copy(stored);
            }
        }

        internal void InternalRemove(string key)
        {
            T stored = FindByKey(key);
            if (stored != null)
                Drop(stored);
        }

        public IEnumerator<T> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    internal class ReferencesRepository : MemoryRepository<Reference>, IReferencesRepository
    {
        public int FindReferenceId(string projectId, string lineageId) =>
            First(r => (r.ProjectId ?? "") == (projectId ?? "") && (r.LineageId ?? "") == (lineageId ?? ""))?.Id ?? -1;

        public Reference FindById(int id) => First(r => r.Id == id);
    }

    internal class AssociationsRepository : MemoryRepository<Association>, IAssociationsRepository
    {
        public IEnumerable<Association> FindByExternalReferenceId(int referenceId) => Where(a => a.ReferenceId == referenceId);
        public IEnumerable<Association> FindByLocalId(string localId) => Where(a => a.LocalId == localId);
        public IEnumerable<Association> FindByExternalId(int referenceId, string externalId) => Where(a => a.ReferenceId == referenceId && a.ExternalId == externalId);
        public IEnumerable<Association> FindByRulesSetId(int rulesSetId) => Where(a => a.RulesSetId == rulesSetId);
    }

    internal class RulesSetsRepository : MemoryRepository<RulesSet>, IRulesSetsRepository
    {
        public int FindRulesSetId(IEnumerable<string> rules)
        {
            string key = ChangeSet.GetCoreHash(new RulesSet { Rules = rules?.ToList() });
            return First(r => ChangeSet.GetCoreHash(r) == key)?.Id ?? -1;
        }
    }

    internal class ChangesRepository : MemoryRepository<ChangeInfo>, IChangesRepository
    {
        public IEnumerable<ChangeInfo> Find(int referenceId) => Where(c => c.ReferenceId == referenceId);
        public void RemoveByReference(int referenceId) => RemoveRange(Find(referenceId));
    }

    internal class ElementsGroupsRepository : MemoryRepository<ElementsGroup>, IElementsGroupsRepository
    {
        public ElementsGroup Find(int referenceId, IEnumerable<string> elementIds)
        {
            string key = ChangeSet.GetCoreHash(new ElementsGroup { ReferenceId = referenceId, ElementIds = elementIds?.ToList() });
            return First(g => ChangeSet.GetCoreHash(g) == key);
        }

        public ElementsGroup FindByGroupId(int groupId) => First(g => g.Id == groupId);
    }
}
