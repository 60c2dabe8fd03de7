// Stand-in for the host CAD application's API: external services and their servers.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId GenericRepoHelperService { get; } = new ExternalServiceId(new Guid("41aef748-2051-4cf4-b5f7-88c2707a4c06"));
        }
    }

    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid id) { Guid = id; }
        public Guid Guid { get; }
    }

    public static class ExternalServiceRegistry
    {
        /// <summary>
        /// Only the generic repository helper service is registered in this stub, and GetService
        /// gives null for any other id, while the host has many built-in external services.
        /// </summary>
        private static readonly Dictionary<ExternalServiceId, ExternalService.ExternalService> _services =
            new Dictionary<ExternalServiceId, ExternalService.ExternalService>
            {
                [ExternalServices.BuiltInExternalServices.GenericRepoHelperService] = new SingleServerService()
            };

        public static ExternalService.ExternalService GetService(ExternalServiceId id) =>
            _services.TryGetValue(id, out ExternalService.ExternalService s) ? s : null;
    }

    public class SingleServerService : ExternalService.ExternalService
    {
        // Host side: the server made active.
        public IExternalServer ActiveServer { get; private set; }
        public void SetActiveServer(Guid serverId) => ActiveServer = Servers.Find(s => s.GetServerId() == serverId);
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        string GetDescription();
        string GetName();
        ExternalServiceId GetServiceId();
        string GetVendorId();
    }

    public interface IGenericRepoHelperServer : IExternalServer
    {
        void Undo(Document doc, Guid id);
        void Redo(Document doc, Guid id);
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalService
    {
        internal readonly List<IExternalServer> Servers = new List<IExternalServer>();

        // A server of the same id replaces the one added before.
        public void AddServer(IExternalServer server)
        {
            Servers.RemoveAll(s => s.GetServerId() == server.GetServerId());
            Servers.Add(server);
        }
    }
}

namespace Autodesk.Revit.DB.ExternalService.ExternalServices
{
    public static class BuiltInExternalServices
    {
        public static ExternalServiceId GenericRepoHelperService => global::Autodesk.Revit.DB.ExternalServices.BuiltInExternalServices.GenericRepoHelperService;
    }
}
