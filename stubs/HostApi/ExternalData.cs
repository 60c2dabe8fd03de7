// Stand-in for the host CAD application's API: cloud-link (external data) instances and their link server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Autodesk.Revit.DB
{
    public class ExternalDataInstance
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
        private readonly int _version;

        // Host side: a link to the model (item) modelId of project (hub) hubId, at that version.
        public ExternalDataInstance(string hubId, string modelId, int version)
        {
            _properties[BIM360ExternalDataTypeServer.LinkProperties.HubId.ToString()] = hubId;
            _properties[BIM360ExternalDataTypeServer.LinkProperties.ModelId.ToString()] = modelId;
            _version = version;
        }

        public Guid ServerId { get; set; } = BIM360ExternalDataTypeServer.Id;
        public string DataSource { get; set; }
        public bool AutoUpdate { get; set; }
        public IDictionary<string, string> GetPropertiesInformation() => new Dictionary<string, string>(_properties);
        public int GetVersion() => _version;
    }

    public static class ExternalDataTypeManager
    {
        public static IDictionary<ElementId, ExternalDataInstance> GetExternalDataInstances(Document doc, Guid serverId) =>
            doc.Elements.Where(e => e.ExternalDataInstance?.ServerId == serverId).ToDictionary(e => e.Id, e => e.ExternalDataInstance);

        public static void UpdateLinkToLatestVersion(Document doc, ElementId instanceId) => doc.LinkUpdateRequests.Add(instanceId);

        public static bool EndUpdateLinkToLatestVersion(Document doc, ElementId instanceId, ExternalDataInstance data)
        {
            Element e = doc.GetElement(instanceId);
            if (e?.ExternalDataInstance == null)
                return false;
            e.ExternalDataInstance = data;
            return true;
        }

        public static string GetOriginalExternalId(Document doc, Reference reference) =>
            doc.GetElement(reference.ElementId)?.OriginalExternalId ?? "";
    }

    public static class BIM360ExternalDataTypeServer
    {
        public static Guid Id { get; } = new Guid("ca78f632-43dd-4310-866a-43236f02c36a");

        public enum LinkProperties { HubId, ModelId }

        // Where the add-in registers the proxy the host calls when a link moves to a new version.
        public static ILightboxProxy LightboxProxy { get; set; }
    }

    public interface ILightboxProxy
    {
        bool CheckForChangesAndCommit(Document doc, ElementId instanceId, ExternalDataInstance newData);
        Task CheckForChangesAsync(Document doc, ElementId instanceId, ExternalDataInstance newData);
    }
}
