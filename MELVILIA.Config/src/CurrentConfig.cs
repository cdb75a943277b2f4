/*
 * Holds process-wide AppConfig instances. The static constructor fills both from the application's
 * own configuration section; LoadConfig or LoadConfigFullPath then replaces Config with one read
 * from a file and sets Configured.
 */
namespace MELVILIA.Config
{
    public abstract class CurrentConfig
    {
        private static bool _Configured = false;
        public static AppConfig MELVILIAConfig;
        public static AppConfig Config;

        public static bool Configured
        {
            get
            {
                return _Configured;
            }
        }

        static CurrentConfig()
        {
            MELVILIAConfig = new AppConfig();
            Config = new AppConfig();
        }

        public static void LoadConfig(string filename)
        {
            MELVILIAConfig = new AppConfig();
            Config = new AppConfig(filename);

            // LoadConfig also sets the TLS versions allowed for outgoing connections in the whole
            // application domain; LoadConfigFullPath does not.
            _Configured = true;
            //Визначаємо механізм взаємодії по якому з'єднуватись з серверами
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        public static void LoadConfigFullPath(string filename)
        {
            MELVILIAConfig = new AppConfig();
            Config = new AppConfig(filename, true);

            _Configured = true;
        }
    }
}
