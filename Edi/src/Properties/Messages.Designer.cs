namespace Edi.Properties
{
    /// <summary>
    ///   A strongly-typed resource class for the message texts in Messages.resx, in the form the
    ///   StronglyTypedResourceBuilder gives; each member returns the string of the same name.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Messages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Messages() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Edi.Properties.Messages", typeof(Messages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string MsgAbsent => ResourceManager.GetString("MsgAbsent", resourceCulture);
        internal static string MsgAllSelectedCertsLoaded => ResourceManager.GetString("MsgAllSelectedCertsLoaded", resourceCulture);
        internal static string MsgCurrentLic => ResourceManager.GetString("MsgCurrentLic", resourceCulture);
        internal static string MsgDeleted => ResourceManager.GetString("MsgDeleted", resourceCulture);
        internal static string MsgEttnLicExpired => ResourceManager.GetString("MsgEttnLicExpired", resourceCulture);
        internal static string MsgEttnLicMissing => ResourceManager.GetString("MsgEttnLicMissing", resourceCulture);
        internal static string MsgExchangeDod2 => ResourceManager.GetString("MsgExchangeDod2", resourceCulture);
        internal static string MsgFileLoaded => ResourceManager.GetString("MsgFileLoaded", resourceCulture);
        internal static string MsgLicExpired => ResourceManager.GetString("MsgLicExpired", resourceCulture);
        internal static string MsgLicMissing => ResourceManager.GetString("MsgLicMissing", resourceCulture);
        internal static string MsgLoadedCertPairs => ResourceManager.GetString("MsgLoadedCertPairs", resourceCulture);
        internal static string MsgLoadedPreviously => ResourceManager.GetString("MsgLoadedPreviously", resourceCulture);
        internal static string MsgNoPtah => ResourceManager.GetString("MsgNoPtah", resourceCulture);
        internal static string MsgNotFound => ResourceManager.GetString("MsgNotFound", resourceCulture);
        internal static string MsgRespNotContainCerts => ResourceManager.GetString("MsgRespNotContainCerts", resourceCulture);
        internal static string MsgSdoError => ResourceManager.GetString("MsgSdoError", resourceCulture);
        internal static string MsgSdoNotRespond => ResourceManager.GetString("MsgSdoNotRespond", resourceCulture);
        internal static string MsgSendingError => ResourceManager.GetString("MsgSendingError", resourceCulture);
        internal static string MsgUpdateInterval => ResourceManager.GetString("MsgUpdateInterval", resourceCulture);
    }
}
