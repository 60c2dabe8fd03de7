using LightboxCore.Client;
using Autodesk.CoordinationModelDB;

namespace Autodesk.LightboxDB
{
    class ForgeAPIAccess : IForgeApiConfiguration
    {
        /// <summary>
        /// The token is read on every access, so callers always get whatever the authenticator
        /// holds at that moment.
        /// </summary>
        public string AccessToken { get { return Authenticator.GetToken(); } }
        public LightboxCore.ServiceEnvironment Environment 
        { 
            get 
            { 
                return Authenticator.Instance.IsUsingStagingServer() ? LightboxCore.ServiceEnvironment.Staging : LightboxCore.ServiceEnvironment.Production; 
            } 
        }
        public double Timeout { get { return 10.0; } }
    }

    class LightboxClient : ILightboxClient
    {
        //single instance of Lightbox implementation
        private static LightboxClient _clientImpl;

        //Reference to AIS auth/config mechanisms
        
        public IForgeApiConfiguration ForgeAPIConfiguration
        {
            get
            {
                return new ForgeAPIAccess();
            }
        }

        //initialize once
        public static void InitLightboxClient(ConfigurationHelper config)
        {
            // Each call replaces the stored instance and sets up the engine again, so it is meant
            // to run once at startup.
            _clientImpl = new LightboxClient(config);
        }

        //single ctor, call privately
        private LightboxClient(ConfigurationHelper config)
        {
            //provide the implementation for the channel between LightboxCore and the Forge APIs
            LightboxCore.Engine.Client = this;

            //set up the initialization for the Lab 
            LightboxCoreImpl.DefaultLightboxServiceInitializer.InitializeLightboxEngine();

            //as for the rules and the behavior they support, allow configurable behavior 
            LightboxCore.Engine.RulesManager = new LightboxCoreImpl.DefaultRulesManager(config.RuleXmlFilePath,
                                                                                        config.RuleXmlFileName);
            // The executor is built from the rules manager assigned just above, so the manager
            // must be set first.
            LightboxCore.Engine.RulesExecutor = new LightboxCoreImpl.AssemblyRulesExecutor(LightboxCore.Engine.RulesManager);
        }
    }
}
