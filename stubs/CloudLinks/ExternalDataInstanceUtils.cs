// Stand-in for the cloud-links add-in's helpers: reading a link's project, item and version.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.CoordinationModelDB
{
    public class ProjectVersionsInfo
    {
        public string ProjectId { get; set; }
        public string LineageId { get; set; }
        public int CurrVer { get; set; }
        public bool IsValid() => !string.IsNullOrEmpty(ProjectId) && !string.IsNullOrEmpty(LineageId) && CurrVer > 0;
    }

    public static class ExternalDataInstanceUtils
    {
        private static string Property(ExternalDataInstance inst, BIM360ExternalDataTypeServer.LinkProperties key) =>
            inst.GetPropertiesInformation().TryGetValue(key.ToString(), out string v) ? v : null;

        public static string GetProjectId(ExternalDataInstance inst) => Property(inst, BIM360ExternalDataTypeServer.LinkProperties.HubId);
        public static string GetItemId(ExternalDataInstance inst) => Property(inst, BIM360ExternalDataTypeServer.LinkProperties.ModelId);
        public static int GetVersion(ExternalDataInstance inst) => inst.GetVersion();

        public static ProjectVersionsInfo GetProjectVersionsInformation(ExternalDataInstance inst) =>
            new ProjectVersionsInfo { ProjectId = GetProjectId(inst), LineageId = GetItemId(inst), CurrVer = GetVersion(inst) };

        // The element's own instance, or that of the link instance it came in through.
        public static ExternalDataInstance GetExternalDataInstance(Document doc, ElementId elementId)
        {
            Element e = doc.GetElement(elementId);
            if (e == null)
                return null;
            return e.ExternalDataInstance ?? doc.GetElement(e.LinkInstanceId)?.ExternalDataInstance;
        }

        public static ExternalDataInstance GetExternalDataInstance(Document doc, string projectId, string lineageId, out ElementId instanceId)
        {
            foreach (KeyValuePair<ElementId, ExternalDataInstance> kv in ExternalDataTypeManager.GetExternalDataInstances(doc, BIM360ExternalDataTypeServer.Id))
            {
                if (GetProjectId(kv.Value) == projectId && GetItemId(kv.Value) == lineageId)
                {
                    instanceId = kv.Key;
                    return kv.Value;
                }
            }
            instanceId = ElementId.InvalidElementId;
            return null;
        }
    }
}
