// Stands in for the data engine: its initializer, rules services and changes tracker.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LightboxCore;
using LightboxCore.Model;

namespace LightboxCoreImpl
{
    public static class DefaultLightboxServiceInitializer
    {
        public static void InitializeLightboxEngine()
        {
            Engine.Initialized = true;
            Engine.ChangesTracker = new ChangesTracker();
        }
    }

    public class DefaultRulesManager : IRulesManager
    {
        public DefaultRulesManager(string path, string fileName) { RulesFilePath = path; RulesFileName = fileName; }
        public string RulesFilePath { get; }
        public string RulesFileName { get; }
    }

    public class AssemblyRulesExecutor : IRulesExecutor
    {
        public AssemblyRulesExecutor(IRulesManager rulesManager) { RulesManager = rulesManager; }
        public IRulesManager RulesManager { get; }
    }

    /// <summary>Keeps added elements, and modified or deleted ones associated (on the external side) under the reference.</summary>
    public class ChangesForAssociatedObjectsFilter : IChangesFilter
    {
        private readonly string _projectId;
        private readonly int _referenceId;

        public ChangesForAssociatedObjectsFilter(string lbProjectId, int referenceId)
        {
            _projectId = lbProjectId;
            _referenceId = referenceId;
        }

        public bool Accept(string externalId, ChangeTypeEnum changeType) =>
            changeType == ChangeTypeEnum.eAdded || AssociationsRepoHelper.GetAssociationsByExternal(_projectId, externalId, _referenceId).Any();
    }

    /// <summary>
    /// Compares the reference's last known version of its model with the target version (both from
    /// CloudModelVersions), stores the kept changes as the reference's ChangeInfo records through the
    /// repositories and moves LastKnownVersion to the target.
    /// </summary>
    internal class ChangesTracker : IChangesTracker
    {
        public Task<ChangesStatus> GetChangesStatusAsync(string lbProjectId, int referenceId, IChangesFilter filter, int targetVersion)
        {
            try
            {
                return Task.FromResult(GetChangesStatus(lbProjectId, referenceId, filter, targetVersion));
            }
            catch (Exception ex)
            {
                return Task.FromException<ChangesStatus>(ex);
            }
        }

        private static ChangesStatus GetChangesStatus(string lbProjectId, int referenceId, IChangesFilter filter, int targetVersion)
        {
            var refs = Engine.GetReferencesRepository(lbProjectId);
            var changes = Engine.GetChangesRepository(lbProjectId);
            Reference reference = refs?.FindById(referenceId);
            if (reference == null || changes == null)
                return null;

            var before = CloudModelVersions.Get(reference.ProjectId, reference.LineageId, reference.LastKnownVersion);
            var after = CloudModelVersions.Get(reference.ProjectId, reference.LineageId, targetVersion);
            var found = new List<ChangeInfo>();
            foreach (var kv in after)
            {
                if (!before.TryGetValue(kv.Key, out string content))
                    found.Add(new ChangeInfo { ReferenceId = referenceId, ExternalId = kv.Key, ChangeType = ChangeTypeEnum.eAdded });
                else if (content != kv.Value)
                    found.Add(new ChangeInfo { ReferenceId = referenceId, ExternalId = kv.Key, ChangeType = ChangeTypeEnum.eModified });
            }
            foreach (string id in before.Keys.Where(k => !after.ContainsKey(k)))
                found.Add(new ChangeInfo { ReferenceId = referenceId, ExternalId = id, ChangeType = ChangeTypeEnum.eDeleted });

            changes.RemoveByReference(referenceId);
            changes.AddRange(found.Where(c => filter == null || filter.Accept(c.ExternalId, c.ChangeType)));
            if (reference.LastKnownVersion != targetVersion)
            {
                reference.LastKnownVersion = targetVersion;
                refs.Update(reference);
            }

            var status = new ChangesStatus(referenceId, reference.LastKnownVersion);
            foreach (ChangeInfo change in changes.Find(referenceId))
            {
                switch (change.ChangeType)
                {
                    case ChangeTypeEnum.eDeleted: status.DeletedElements[change.ExternalId] = -1; break;
                    case ChangeTypeEnum.eAdded: status.AddedElements.Add(change.ExternalId); break;
                    case ChangeTypeEnum.eModified: status.ModifiedElements[change.ExternalId] = change; break;
                }
            }
            return status;
        }
    }
}
