// Stands in for the data engine: the channel it would use to reach the cloud services.
namespace LightboxCore.Client
{
    public interface IForgeApiConfiguration
    {
        string AccessToken { get; }
        LightboxCore.ServiceEnvironment Environment { get; }
        double Timeout { get; }
    }

    public interface ILightboxClient
    {
        IForgeApiConfiguration ForgeAPIConfiguration { get; }
    }
}
