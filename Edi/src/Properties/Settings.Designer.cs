namespace Edi.Properties {
    
    
    /// <summary>
    ///   The program's settings, in the form the settings designer gives: each application-scoped
    ///   setting reads the applicationSettings section of the config and falls back to its default.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        ///   The document-exchange service address the SOAP proxy starts with; the service sets
        ///   the address of its sdo section over it.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:9082/SdoWebServices.asmx")]
        public string edi_SDOService_SdoWebServices {
            get {
                return ((string)(this["edi_SDOService_SdoWebServices"]));
            }
        }
    }
}
