// Stand-in for the cloud-links add-in's sign-in service: no token, production server.
namespace Autodesk.CoordinationModelDB
{
    public class Authenticator
    {
        public static Authenticator Instance { get; } = new Authenticator();
        public static string GetToken() => null;
        public bool IsUsingStagingServer() => false;
    }
}
