// Stands in for the cloud service that holds model versions (the data engine's model-versions store).
using System.Collections.Generic;
using LightboxCore;

namespace LightboxCoreImpl
{
    /// <summary>Where the host publishes a model version: external element id -> content.</summary>
    public static class CloudModelVersions
    {
        private static readonly Dictionary<(string, string, int), Dictionary<string, string>> _versions =
            new Dictionary<(string, string, int), Dictionary<string, string>>();

        public static void Publish(string projectId, string lineageId, int version, IDictionary<string, string> elements)
        {
            lock (_versions)
                _versions[(projectId, lineageId, version)] = new Dictionary<string, string>(elements);
        }

        internal static Dictionary<string, string> Get(string projectId, string lineageId, int version)
        {
            lock (_versions)
            {
                if (_versions.TryGetValue((projectId, lineageId, version), out var elements))
                    return elements;
            }
            throw new NucleusJobProcessingException("Version " + version + " of model " + lineageId + " in project " + projectId + " is still processing.");
        }
    }
}
