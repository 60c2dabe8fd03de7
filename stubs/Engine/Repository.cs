// Stands in for the data engine: its repository contracts.
using System;
using System.Collections.Generic;
using LightboxCore.Model;

namespace LightboxCore.Repository
{
    public class RepositoryModifiedEventArgs<T> : EventArgs
    {
        public RepositoryModifiedEventArgs(IList<T> entities) { Entities = entities; }
        public IList<T> Entities { get; }
    }

    public class RepositoryEntityModifiedArgs<T> : EventArgs
    {
        public RepositoryEntityModifiedArgs(T oldEntity, T newEntity) { Old = oldEntity; New = newEntity; }
        public T Old { get; }
        public T New { get; }
    }

    public interface IRepository<T> : IEnumerable<T>, IDisposable
    {
        event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesAdded;
        event EventHandler<RepositoryModifiedEventArgs<T>> EntitiesRemoved;
        event EventHandler<RepositoryEntityModifiedArgs<T>> EntitiesModified;
        T Add(T entity);
        void AddRange(IEnumerable<T> entities);
        bool Remove(T entity);
        void RemoveRange(IEnumerable<T> entities);
        bool Update(T entity);
    }

    public interface IReferencesRepository : IRepository<Reference>
    {
        int FindReferenceId(string projectId, string lineageId);
        Reference FindById(int id);
    }

    public interface IAssociationsRepository : IRepository<Association>
    {
        IEnumerable<Association> FindByExternalReferenceId(int referenceId);
        IEnumerable<Association> FindByLocalId(string localId);
        IEnumerable<Association> FindByExternalId(int referenceId, string externalId);
        IEnumerable<Association> FindByRulesSetId(int rulesSetId);
    }

    public interface IRulesSetsRepository : IRepository<RulesSet>
    {
        int FindRulesSetId(IEnumerable<string> rules);
    }

    public interface IChangesRepository : IRepository<ChangeInfo>
    {
        IEnumerable<ChangeInfo> Find(int referenceId);
        void RemoveByReference(int referenceId);
    }

    public interface IElementsGroupsRepository : IRepository<ElementsGroup>
    {
        ElementsGroup Find(int referenceId, IEnumerable<string> elementIds);
        ElementsGroup FindByGroupId(int groupId);
    }
}
