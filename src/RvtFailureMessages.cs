/*
 * Holds the failure definition ids used for association errors and for the warning that
 * associations will be deleted. Register creates each definition with a fixed GUID and a message
 * from Resources. Every property returns null until Register has run, and Main.OnStartup calls it.
 * Each block checks its own field first, so a repeated call defines nothing twice. Only the last
 * definition gets a resolution, one that goes through the external data type server resolution
 * chain.
 */
using Autodesk.LightboxDB.Properties;
using Autodesk.Revit.DB;
using System;

namespace Autodesk.LightboxDB
{
    public class RvtFailureMessages
    {
        /// <summary>
        /// Each field stays null until Register assigns it, and the matching property simply
        /// returns the field.
        /// </summary>
        private static FailureDefinitionId _canNotCreateAssociationTargetNotInHostDoc = null;
        private static FailureDefinitionId _canNotCreateAssociationNoRuleAvailable = null;
        private static FailureDefinitionId _canNotCreateAssociationSourceElementAssociationAlreadyExists = null;
        private static FailureDefinitionId _canNotCreateAssociation = null;
        private static FailureDefinitionId _associationsWillBeDeleted = null;

        public static FailureDefinitionId CanNotCreateAssociationTargetNotInHostDoc => _canNotCreateAssociationTargetNotInHostDoc;
        public static FailureDefinitionId CanNotCreateAssociationNoRuleAvailable => _canNotCreateAssociationNoRuleAvailable;
        public static FailureDefinitionId CanNotCreateAssociationSourceElementAssociationAlreadyExists => _canNotCreateAssociationSourceElementAssociationAlreadyExists;
        public static FailureDefinitionId CanNotCreateAssociation => _canNotCreateAssociation;
        public static FailureDefinitionId AssociationsWillBeDeleted => _associationsWillBeDeleted;

        public static void Register()
        {
            // The null check makes Register idempotent per definition, so a second call skips any
            // definition already created in this session.
            if(null == _canNotCreateAssociationTargetNotInHostDoc)
            {
                // A fixed GUID keeps the failure id the same across sessions, so code that posts
                // or matches this failure keeps finding it.
                _canNotCreateAssociationTargetNotInHostDoc = new FailureDefinitionId(new Guid("AEB2F0D9-3DEA-43F7-9B24-FEB6148D94A0"));
                FailureDefinition.CreateFailureDefinition(CanNotCreateAssociationTargetNotInHostDoc, FailureSeverity.Error, Resources.String_CanNotCreateAssociation_TargetNotInHostDoc_FailureMessage);
            }

            if (null == _canNotCreateAssociationNoRuleAvailable)
            {
                _canNotCreateAssociationNoRuleAvailable = new FailureDefinitionId(new Guid("CC42B40C-15E9-4A9B-9E84-BA6915006566"));
                FailureDefinition.CreateFailureDefinition(CanNotCreateAssociationNoRuleAvailable, FailureSeverity.Error, Resources.String_CanNotCreateAssociation_NoRuleAvailable_FailureMessage);
            }

            if (null == _canNotCreateAssociationSourceElementAssociationAlreadyExists)
            {
                _canNotCreateAssociationSourceElementAssociationAlreadyExists = new FailureDefinitionId(new Guid("D0553A4B-0B62-4EE8-AAB7-C3C9D0ED8A83"));
                FailureDefinition.CreateFailureDefinition(CanNotCreateAssociationSourceElementAssociationAlreadyExists, FailureSeverity.Error, Resources.String_CanNotCreateAssociation_SourceElementAssociationAlreadyExists_FailureMessage);
            }

            if (null == _canNotCreateAssociation)
            {
                _canNotCreateAssociation = new FailureDefinitionId(new Guid("DDC6FC70-6CE5-4A5D-8BCB-800D872B7473"));
                // This one uses String_CanNotCreateAssociation, while the three above use the more
                // specific failure-message resources.
                FailureDefinition.CreateFailureDefinition(CanNotCreateAssociation, FailureSeverity.Error, Resources.String_CanNotCreateAssociation);
            }

            if(null ==  _associationsWillBeDeleted)
            {
                _associationsWillBeDeleted = new FailureDefinitionId(new Guid("23A30C2D-B65E-4A12-BC57-04FCD9C1F46F"));
                // All five definitions use FailureSeverity.Error, this one included. The returned
                // definition is kept only so a resolution can be attached to it.
                FailureDefinition def = FailureDefinition.CreateFailureDefinition(RvtFailureMessages.AssociationsWillBeDeleted, FailureSeverity.Error, Resources.String_AssociationsWillBeDeleted);
                // Offers a resolution labelled with String_DeleteAssociations and implemented by
                // ExternalDataTypeServerFailureResolution. Main handles
                // ExternalDataTypeServerFailureResolutionExecuting by completing the deferred
                // association deletions for the document.
                def.AddResolutionType(FailureResolutionType.ExternalDataTypeServerResolutionChain, Resources.String_DeleteAssociations, typeof(ExternalDataTypeServerFailureResolution));
            }
        }
    }
}
