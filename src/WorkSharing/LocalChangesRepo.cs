/*
 * Stores entities of any type in an in-memory list behind the IRepository<T> interface. Add
 * appends to the list and enumeration walks it in insertion order. Removal, update and bulk
 * addition throw NotSupportedException, so the list only grows.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.LightboxDB.WorkSharing
{
    using LightboxCore;
    using LightboxCore.Model;
    using LightboxCore.Repository;
    //an attempt to implement a repo of items modified localy, remain cached
    //just a stub: only adding and enumerating are supported
    internal class LocalChangesRepo<T> : IRepository<T>
    {
        public event EventHandler<RepositoryModifiedEventArgs<T>>
            EntitiesAdded;

        public event EventHandler<RepositoryModifiedEventArgs<T>>
            EntitiesRemoved;

        public event EventHandler<RepositoryEntityModifiedArgs<T>>
            EntitiesModified;

        /// <summary>
        /// Duplicates are kept, and nothing removes an entry while the instance lives.
        /// </summary>
        List<T> _ents = new List<T>();

        public LocalChangesRepo()
        {
            if ( this.EntitiesAdded != null )
            { EntitiesAdded = null; }
            if ( this.EntitiesRemoved != null )
            { EntitiesRemoved = null; }
            if ( this.EntitiesModified != null )
            { EntitiesModified = null; }
        }

        /// <summary>
        /// The same instance that was passed in is returned, so callers may keep using it.
        /// </summary>
        public T Add(T entity)
        {
            _ents.Add(entity);
            return entity;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _ents.GetEnumerator();
        }

        /// <summary>
        /// Both enumerators come from the list itself, so an Add during enumeration makes the next
        /// MoveNext throw InvalidOperationException.
        /// </summary>
        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            return _ents.GetEnumerator();
        }

        /// <summary>
        /// Nothing is released here, and the list stays readable after Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        public void AddRange(IEnumerable<T> entities)
        {
            throw new NotSupportedException();
        }

        public bool Remove(T entity)
        {
            throw new NotSupportedException();
        }

        public void RemoveRange(IEnumerable<T> entities)
        {
            throw new NotSupportedException();
        }

        public bool Update(T entity)
        {
            throw new NotSupportedException();
        }
    }
}
