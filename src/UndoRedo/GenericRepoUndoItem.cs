/*
 * Records a change set under a freshly generated Guid together with its project id, giving undo
 * and redo an item to look up.
 */
namespace Autodesk.LightboxDB.UndoRedo
{
    using System;
    using LightboxCoreImpl.UnitOfWork;

    internal class GenericRepoUndoItem
    {
        public Guid Id { get; }
        public string LBProjectId { get; }
        public ChangeSet Changes { get; }

        public GenericRepoUndoItem(string ProjectId, ChangeSet cs)
        {
            Id = Guid.NewGuid();
            LBProjectId = ProjectId;
            Changes = new ChangeSet(cs);
        }
    }
}
