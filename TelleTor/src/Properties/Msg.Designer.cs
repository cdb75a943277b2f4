namespace TelleTor.Properties
{
    /// <summary>
    ///   A strongly-typed resource class for the message texts in Msg.resx, in the form the
    ///   StronglyTypedResourceBuilder gives; each member returns the string of the same name.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Msg {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Msg() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TelleTor.Properties.Msg", typeof(Msg).Assembly);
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
        
        internal static string MsgAcceptanceComNotStarted => ResourceManager.GetString("MsgAcceptanceComNotStarted", resourceCulture);
        internal static string MsgAcceptanceComStarted => ResourceManager.GetString("MsgAcceptanceComStarted", resourceCulture);
        internal static string MsgEttnLicExpired => ResourceManager.GetString("MsgEttnLicExpired", resourceCulture);
        internal static string MsgEttnLicMissing => ResourceManager.GetString("MsgEttnLicMissing", resourceCulture);
        internal static string MsgLicExpired => ResourceManager.GetString("MsgLicExpired", resourceCulture);
        internal static string MsgLicMissing => ResourceManager.GetString("MsgLicMissing", resourceCulture);
    }
}
