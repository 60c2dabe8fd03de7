// Stands in for the data engine: the entities it stores.
using System.Collections.Generic;

namespace LightboxCore.Model
{
    internal interface IHasId { int Id { get; set; } }

    public class Reference : IHasId
    {
        public int Id { get; set; }
        public string ProjectId { get; set; }
        public string LineageId { get; set; }
        public int LastKnownVersion { get; set; }
        public int RulesSetId { get; set; }
    }

    public class Association : IHasId
    {
        public Association() { }

        public Association(string externalId, int referenceId, string localId, int rulesSetId, int id)
        {
            ExternalId = externalId;
            ReferenceId = referenceId;
            LocalId = localId;
            RulesSetId = rulesSetId;
            Id = id;
        }

        public int Id { get; set; }
        public string ExternalId { get; set; }
        public int ReferenceId { get; set; }
        public string LocalId { get; set; }
        public int RulesSetId { get; set; }
        public bool IsLocalGroup { get; set; }
        public bool IsExternalGroup { get; set; }
    }

    public class RulesSet : IHasId
    {
        public int Id { get; set; }
        public List<string> Rules { get; set; } = new List<string>();
    }

    public enum ChangeTypeEnum { eAdded, eModified, eDeleted }

    public class ChangeInfo : IHasId
    {
        public int Id { get; set; }
        public int ReferenceId { get; set; }
        public string ExternalId { get; set; }
        public ChangeTypeEnum ChangeType { get; set; }
    }

    public class ElementsGroup : IHasId
    {
        public int Id { get; set; }
        public int ReferenceId { get; set; }
        public List<string> ElementIds { get; set; } = new List<string>();
    }

    public class ChangesStatus
    {
        public ChangesStatus() { }

        public ChangesStatus(int referenceId, int version)
        {
            ReferenceId = referenceId;
            Version = version;
        }

        public int ReferenceId { get; set; }
        public int Version { get; set; }
        public HashSet<string> AddedElements { get; set; } = new HashSet<string>();
        public Dictionary<string, ChangeInfo> ModifiedElements { get; set; } = new Dictionary<string, ChangeInfo>();
        public Dictionary<string, int> DeletedElements { get; set; } = new Dictionary<string, int>();
    }
}
