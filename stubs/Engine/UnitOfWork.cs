// Stands in for the data engine: its unit of work and change sets.
using System;
using System.Collections.Generic;
using System.Linq;
using LightboxCore;
using LightboxCore.Model;
using LightboxCore.Repository;
using LightboxCoreImpl.MemoryRepositoryImpl;
using Newtonsoft.Json;

namespace LightboxCoreImpl.UnitOfWork
{
    public interface IChangesCommitHelper
    {
        void CommitChanges(string lbProjectId, ChangeSet cs);
    }

    /// <summary>
    /// Records every Add, Remove and Update made through its project's repositories while open.
    /// Disposed uncommitted, it reverts them in memory.
    /// </summary>
    public class UnitOfWork : IDisposable
    {
        private readonly string _projectId;
        private readonly IChangesCommitHelper _helper;
        private readonly List<Action> _unsubscribe = new List<Action>();
        private bool _done;

        public UnitOfWork(string lbProjectId) : this(lbProjectId, null) { }

        public UnitOfWork(string lbProjectId, IChangesCommitHelper helper)
        {
            _projectId = lbProjectId;
            _helper = helper;
            Changes = new ChangeSet(lbProjectId);
            Listen<Reference>();
            Listen<Association>();
            Listen<RulesSet>();
            Listen<ChangeInfo>();
            Listen<ElementsGroup>();
        }

        public ChangeSet Changes { get; }

        private void Listen<T>()
        {
            IRepository<T> repo = Engine.GetRepository<T>(_projectId);
            if (repo == null)
                return;
            RepoData<T> data = Changes.GetRepoData<T>();
            EventHandler<RepositoryModifiedEventArgs<T>> added = (s, e) => { foreach (T x in e.Entities) data.Added(x); };
            EventHandler<RepositoryModifiedEventArgs<T>> removed = (s, e) => { foreach (T x in e.Entities) data.Removed(x); };
            EventHandler<RepositoryEntityModifiedArgs<T>> modified = (s, e) => data.Modified(e.Old, e.New);
            repo.EntitiesAdded += added;
            repo.EntitiesRemoved += removed;
            repo.EntitiesModified += modified;
            _unsubscribe.Add(() =>
            {
                repo.EntitiesAdded -= added;
                repo.EntitiesRemoved -= removed;
                repo.EntitiesModified -= modified;
            });
        }

        private void StopRecording()
        {
            _unsubscribe.ForEach(a => a());
            _unsubscribe.Clear();
        }

        public void Commit()
        {
            StopRecording();
            _done = true;
            if (_helper != null && Changes.Any())
                _helper.CommitChanges(_projectId, Changes);
        }

        public void Dispose()
        {
            StopRecording();
            if (!_done)
                Changes.UndoChanges();
            _done = true;
        }
    }

    public class EntityModification<T>
    {
        public EntityModification() { }
        public EntityModification(T oldEntity, T newEntity) { Old = oldEntity; New = newEntity; }
        public T Old { get; set; }
        public T New { get; set; }
    }

    internal interface IRepoData
    {
        bool Any();
        IRepoData Copy(bool inverse);
        void ApplyTo(string lbProjectId);
    }

    /// <summary>Snapshots of one entity type's changes, keyed by ChangeSet.GetCoreHash.</summary>
    public class RepoData<T> : IRepoData
    {
        public Dictionary<string, T> EntsAdded { get; } = new Dictionary<string, T>();
        public Dictionary<string, T> EntsRemoved { get; } = new Dictionary<string, T>();
        public Dictionary<string, EntityModification<T>> EntsModified { get; } = new Dictionary<string, EntityModification<T>>();

        public bool Any() => EntsAdded.Count > 0 || EntsRemoved.Count > 0 || EntsModified.Count > 0;

        internal void Added(T entity)
        {
            string key = ChangeSet.GetCoreHash(entity);
            if (EntsRemoved.TryGetValue(key, out T removed))
            {
                EntsRemoved.Remove(key);
                if (!Snap.Same(removed, entity))
                    EntsModified[key] = new EntityModification<T>(removed, entity);
            }
            else
                EntsAdded[key] = entity;
        }

        internal void Removed(T entity)
        {
            string key = ChangeSet.GetCoreHash(entity);
            if (EntsAdded.Remove(key))
                return;
            if (EntsModified.Remove(key, out EntityModification<T> mod))
                entity = mod.Old;
            EntsRemoved[key] = entity;
        }

        internal void Modified(T oldEntity, T newEntity)
        {
            string key = ChangeSet.GetCoreHash(oldEntity);
            if (key != ChangeSet.GetCoreHash(newEntity))
            {
                // the identity itself changed: under the old key it is gone, under the new one it is new
                Removed(oldEntity);
                Added(newEntity);
            }
            else if (EntsAdded.ContainsKey(key))
                EntsAdded[key] = newEntity;
            else if (EntsModified.TryGetValue(key, out EntityModification<T> mod))
            {
                if (Snap.Same(mod.Old, newEntity))
                    EntsModified.Remove(key);
                else
                    mod.New = newEntity;
            }
            else if (!Snap.Same(oldEntity, newEntity))
                EntsModified[key] = new EntityModification<T>(oldEntity, newEntity);
        }

        IRepoData IRepoData.Copy(bool inverse)
        {
            var copy = new RepoData<T>();
            foreach (var kv in EntsAdded)
                (inverse ? copy.EntsRemoved : copy.EntsAdded)[kv.Key] = Snap.Copy(kv.Value);
            foreach (var kv in EntsRemoved)
                (inverse ? copy.EntsAdded : copy.EntsRemoved)[kv.Key] = Snap.Copy(kv.Value);
            foreach (var kv in EntsModified)
                copy.EntsModified[kv.Key] = inverse
                    ? new EntityModification<T>(Snap.Copy(kv.Value.New), Snap.Copy(kv.Value.Old))
                    : new EntityModification<T>(Snap.Copy(kv.Value.Old), Snap.Copy(kv.Value.New));
            return copy;
        }

        void IRepoData.ApplyTo(string lbProjectId)
        {
            if (!(Engine.GetRepository<T>(lbProjectId) is MemoryRepository<T> repo))
                return;
            foreach (string key in EntsRemoved.Keys)
                repo.InternalRemove(key);
            foreach (T entity in EntsAdded.Values)
                repo.InternalPut(entity);
            foreach (EntityModification<T> mod in EntsModified.Values)
                repo.InternalPut(mod.New);
        }
    }

    /// <summary>Changes of one project's repositories, per entity type.</summary>
    public class ChangeSet
    {
        private readonly string _projectId;
        private readonly Dictionary<Type, IRepoData> _data = new Dictionary<Type, IRepoData>();

        internal ChangeSet(string lbProjectId) { _projectId = lbProjectId; }

        public ChangeSet(ChangeSet other) : this(other._projectId)
        {
            foreach (var kv in other._data)
                _data[kv.Key] = kv.Value.Copy(false);
        }

        public bool Any() => _data.Values.Any(d => d.Any());

        public RepoData<T> GetRepoData<T>()
        {
            if (!_data.TryGetValue(typeof(T), out IRepoData data))
                _data[typeof(T)] = data = new RepoData<T>();
            return (RepoData<T>)data;
        }

        public ChangeSet GetInverse()
        {
            var inverse = new ChangeSet(_projectId);
            foreach (var kv in _data)
                inverse._data[kv.Key] = kv.Value.Copy(true);
            return inverse;
        }

        /// <summary>Writes the set into its project's repositories, raising no events; entities keep their ids.</summary>
        public void ApplyChanges()
        {
            foreach (IRepoData data in _data.Values)
                data.ApplyTo(_projectId);
        }

        public void UndoChanges() => GetInverse().ApplyChanges();

        /// <summary>A stable string of the entity's identity fields (never its Id).</summary>
        public static string GetCoreHash(object entity)
        {
            switch (entity)
            {
                case Reference r: return Key(r.ProjectId, r.LineageId);
                case Association a: return Key(a.ReferenceId, a.LocalId, a.ExternalId, a.IsLocalGroup, a.IsExternalGroup);
                case RulesSet s: return Key(Set(s.Rules));
                case ChangeInfo c: return Key(c.ReferenceId, c.ExternalId);
                case ElementsGroup g: return Key(g.ReferenceId, Set(g.ElementIds));
                default: return JsonConvert.SerializeObject(entity);
            }
        }

        private static string Key(params object[] parts) => JsonConvert.SerializeObject(parts.Select(p => p ?? ""));

        private static string[] Set(IEnumerable<string> items) =>
            (items ?? Enumerable.Empty<string>()).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
}
