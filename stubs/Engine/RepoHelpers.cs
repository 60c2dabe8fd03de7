// Stands in for the data engine: its helpers over the references and associations repositories.
using System.Collections.Generic;
using System.Linq;
using LightboxCore.Model;

namespace LightboxCore
{
    public static class ReferencesRepoHelper
    {
        // The reference standing for the host model itself: the same marker in every model, so merges match it.
        private const string LocalProjectMarker = "LightboxLocalProject";

        public static int GetLocalProjectReferenceId(string lbProjectId) =>
            Engine.GetReferencesRepository(lbProjectId)?.FindReferenceId(LocalProjectMarker, "") ?? -1;

        public static Reference FindReference(string lbProjectId, int referenceId) =>
            Engine.GetReferencesRepository(lbProjectId)?.FindById(referenceId);

        public static Reference AddReferenceForLocalProject(string lbProjectId) =>
            Engine.GetReferencesRepository(lbProjectId)?.Add(new Reference { ProjectId = LocalProjectMarker, LineageId = "" });
    }

    public static class AssociationsRepoHelper
    {
        private static IEnumerable<Association> All(string lbProjectId) =>
            (IEnumerable<Association>)Engine.GetAssociationsRepository(lbProjectId) ?? Enumerable.Empty<Association>();

        private static HashSet<string> Group(string lbProjectId, string groupId)
        {
            ElementsGroup group = int.TryParse(groupId, out int id) ? Engine.GetElementsGroupsRepository(lbProjectId)?.FindByGroupId(id) : null;
            return new HashSet<string>(group?.ElementIds ?? new List<string>());
        }

        private static bool IsLocal(string p, Association a, string elementId) =>
            a.IsLocalGroup ? Group(p, a.LocalId).Contains(elementId) : a.LocalId == elementId;

        private static bool IsExternal(string p, Association a, string elementId, int referenceId) =>
            a.ReferenceId == referenceId && (a.IsExternalGroup ? Group(p, a.ExternalId).Contains(elementId) : a.ExternalId == elementId);

        public static IEnumerable<Association> GetAssociations(string lbProjectId, string elementId, int referenceId) =>
            All(lbProjectId).Where(a => IsLocal(lbProjectId, a, elementId) || IsExternal(lbProjectId, a, elementId, referenceId)).ToList();

        public static IEnumerable<Association> GetAssociationsByLocal(string lbProjectId, string localElementId) =>
            All(lbProjectId).Where(a => IsLocal(lbProjectId, a, localElementId)).ToList();

        public static IEnumerable<Association> GetAssociationsByExternal(string lbProjectId, string externalElementId, int referenceId) =>
            All(lbProjectId).Where(a => IsExternal(lbProjectId, a, externalElementId, referenceId)).ToList();

        public static bool HasAnyAssociation(string lbProjectId, string elementId, int referenceId) =>
            GetAssociations(lbProjectId, elementId, referenceId).Any();

        /// <summary>The stored association, or null when one of the same identity exists.</summary>
        public static Association AddAssociation(string lbProjectId, Association association) =>
            Engine.GetAssociationsRepository(lbProjectId)?.Add(association);

        public static void GetLocalAndExternalElementIdsFromAssociation(string lbProjectId, Association association,
            out HashSet<string> localElementIds, out HashSet<string> externalElementIds)
        {
            localElementIds = association.IsLocalGroup ? Group(lbProjectId, association.LocalId) : new HashSet<string> { association.LocalId };
            externalElementIds = association.IsExternalGroup ? Group(lbProjectId, association.ExternalId) : new HashSet<string> { association.ExternalId };
        }

        /// <summary>True when the element is on the association's local side (whatever its reference).</summary>
        public static bool ElementIsLocalInAssociation(string lbProjectId, Association association, string elementId, int localProjectReferenceId) =>
            IsLocal(lbProjectId, association, elementId);
    }
}
