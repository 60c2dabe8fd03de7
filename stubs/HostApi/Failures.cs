// Stand-in for the host CAD application's API: failure definitions and posted failure messages.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { Warning, Error }

    public enum FailureResolutionType { ExternalDataTypeServerResolutionChain, ExternalDataTypeSpecific }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid id) { Guid = id; }
        public Guid Guid { get; }
    }

    public class FailureDefinition
    {
        private static readonly Dictionary<Guid, FailureDefinition> _definitions = new Dictionary<Guid, FailureDefinition>();

        private FailureDefinition(FailureSeverity severity, string description) { Severity = severity; Description = description; }

        public FailureSeverity Severity { get; }
        public string Description { get; }
        // Host side: resolution type to caption.
        public Dictionary<FailureResolutionType, string> ResolutionCaptions { get; } = new Dictionary<FailureResolutionType, string>();

        /// <summary>
        /// A second definition with the same id replaces the first here; the Revit API refuses an
        /// id that is already registered.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string description) =>
            _definitions[id.Guid] = new FailureDefinition(severity, description);

        /// <summary>
        /// The resolution class is ignored in this stub; the Revit API keeps it as the class that
        /// carries out resolutions of that type.
        /// </summary>
        public void AddResolutionType(FailureResolutionType type, string caption, Type resolutionClass) => ResolutionCaptions[type] = caption;

        // Host side: the registered definition of an id, or null.
        public static FailureDefinition Find(FailureDefinitionId id) =>
            _definitions.TryGetValue(id.Guid, out FailureDefinition d) ? d : null;
    }

    public abstract class FailureResolution { }

    public class ExternalDataTypeServerFailureResolution : FailureResolution
    {
        private ExternalDataTypeServerFailureResolution(Guid serverId) { ServerId = serverId; }
        public Guid ServerId { get; }
        public static ExternalDataTypeServerFailureResolution Create(Guid serverId) => new ExternalDataTypeServerFailureResolution(serverId);
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id) { DefinitionId = id; }

        // Host side: what the message was given.
        public FailureDefinitionId DefinitionId { get; }
        public FailureResolutionType ResolutionType { get; private set; }
        public FailureResolution Resolution { get; private set; }
        public ICollection<ElementId> FailingElements { get; private set; }
        public ICollection<ElementId> AdditionalElements { get; private set; }

        public void AddResolution(FailureResolutionType type, FailureResolution resolution) { ResolutionType = type; Resolution = resolution; }
        public void SetFailingElements(ICollection<ElementId> ids) => FailingElements = ids;
        public void SetAdditionalElements(ICollection<ElementId> ids) => AdditionalElements = ids;
    }
}
