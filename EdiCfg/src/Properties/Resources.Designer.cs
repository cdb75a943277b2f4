namespace EdiCfg.Properties
{
    /// <summary>
    ///   A strongly-typed resource class for Resources.resx, in the form the
    ///   StronglyTypedResourceBuilder gives; each member returns the resource of the same name.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("EdiCfg.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string Accountant => ResourceManager.GetString("Accountant", resourceCulture);
        internal static string Address => ResourceManager.GetString("Address", resourceCulture);
        internal static string Area => ResourceManager.GetString("Area", resourceCulture);
        internal static string BadHttps => ResourceManager.GetString("BadHttps", resourceCulture);
        internal static string Cancelled => ResourceManager.GetString("Cancelled", resourceCulture);
        internal static string Cert => ResourceManager.GetString("Cert", resourceCulture);
        internal static string CertCKInvalidPswd => ResourceManager.GetString("CertCKInvalidPswd", resourceCulture);
        internal static string CertKeyErrSettingCKDeleteQuest => ResourceManager.GetString("CertKeyErrSettingCKDeleteQuest", resourceCulture);
        internal static string CertKeyNotFound => ResourceManager.GetString("CertKeyNotFound", resourceCulture);
        internal static string CertKeyNotFoundCK => ResourceManager.GetString("CertKeyNotFoundCK", resourceCulture);
        internal static string CertKeyNotFoundCKDeleteQuest => ResourceManager.GetString("CertKeyNotFoundCKDeleteQuest", resourceCulture);
        internal static string CertKeyNotFoundDeleteQuest => ResourceManager.GetString("CertKeyNotFoundDeleteQuest", resourceCulture);
        internal static string CertKeyNotFoundToken => ResourceManager.GetString("CertKeyNotFoundToken", resourceCulture);
        internal static string CertKeyNotFoundTokenDeleteQuest => ResourceManager.GetString("CertKeyNotFoundTokenDeleteQuest", resourceCulture);
        internal static string CertLoadErr => ResourceManager.GetString("CertLoadErr", resourceCulture);
        internal static string CertLoadingErr => ResourceManager.GetString("CertLoadingErr", resourceCulture);
        internal static string CertMathKey => ResourceManager.GetString("CertMathKey", resourceCulture);
        internal static string CertMathKeyCK => ResourceManager.GetString("CertMathKeyCK", resourceCulture);
        internal static string CertNotForEnc => ResourceManager.GetString("CertNotForEnc", resourceCulture);
        internal static string CertNotFoundDeleteQuest => ResourceManager.GetString("CertNotFoundDeleteQuest", resourceCulture);
        internal static string CertNotLoad => ResourceManager.GetString("CertNotLoad", resourceCulture);
        internal static string CertNotMatch => ResourceManager.GetString("CertNotMatch", resourceCulture);
        internal static string CertNotMatchInSettings => ResourceManager.GetString("CertNotMatchInSettings", resourceCulture);
        internal static string CertNotMatchToken => ResourceManager.GetString("CertNotMatchToken", resourceCulture);
        internal static string CertNumber => ResourceManager.GetString("CertNumber", resourceCulture);
        internal static string CertProcErr => ResourceManager.GetString("CertProcErr", resourceCulture);
        internal static string CertSerial => ResourceManager.GetString("CertSerial", resourceCulture);
        internal static string CertTokenWrongPswd => ResourceManager.GetString("CertTokenWrongPswd", resourceCulture);
        internal static string CertType => ResourceManager.GetString("CertType", resourceCulture);
        internal static string ClientSettingRange => ResourceManager.GetString("ClientSettingRange", resourceCulture);
        internal static string DeleteRowQuestion => ResourceManager.GetString("DeleteRowQuestion", resourceCulture);
        internal static string Department => ResourceManager.GetString("Department", resourceCulture);
        internal static string Dept => ResourceManager.GetString("Dept", resourceCulture);
        internal static string Director => ResourceManager.GetString("Director", resourceCulture);
        internal static string DRFOperson => ResourceManager.GetString("DRFOperson", resourceCulture);
        internal static string EDDR => ResourceManager.GetString("EDDR", resourceCulture);
        internal static string Edrpou => ResourceManager.GetString("Edrpou", resourceCulture);
        internal static string EdrpouInstitution => ResourceManager.GetString("EdrpouInstitution", resourceCulture);
        internal static string Email => ResourceManager.GetString("Email", resourceCulture);
        internal static string EnterCertParams => ResourceManager.GetString("EnterCertParams", resourceCulture);
        internal static string ErrConfigNotFound => ResourceManager.GetString("ErrConfigNotFound", resourceCulture);
        internal static string ErrLoadConfig => ResourceManager.GetString("ErrLoadConfig", resourceCulture);
        internal static string ErrSaveConfig => ResourceManager.GetString("ErrSaveConfig", resourceCulture);
        internal static string ExpiritDate => ResourceManager.GetString("ExpiritDate", resourceCulture);
        internal static string FileName => ResourceManager.GetString("FileName", resourceCulture);
        internal static string InfoAboutCert => ResourceManager.GetString("InfoAboutCert", resourceCulture);
        internal static string Issuer => ResourceManager.GetString("Issuer", resourceCulture);
        internal static string IssuerSerial => ResourceManager.GetString("IssuerSerial", resourceCulture);
        internal static global::System.Drawing.Bitmap itemnew15 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("itemnew15", resourceCulture);
        internal static string LicParsErr => ResourceManager.GetString("LicParsErr", resourceCulture);
        internal static string LicReadErr => ResourceManager.GetString("LicReadErr", resourceCulture);
        internal static string LoadedCertListNotSaved => ResourceManager.GetString("LoadedCertListNotSaved", resourceCulture);
        internal static global::System.Drawing.Bitmap mes_info => (global::System.Drawing.Bitmap)ResourceManager.GetObject("mes_info", resourceCulture);
        internal static string NamePerson => ResourceManager.GetString("NamePerson", resourceCulture);
        internal static global::System.Drawing.Icon new_dratavo => (global::System.Drawing.Icon)ResourceManager.GetObject("new_dratavo", resourceCulture);
        internal static global::System.Drawing.Icon new_soti => (global::System.Drawing.Icon)ResourceManager.GetObject("new_soti", resourceCulture);
        internal static string NoCertInFolder => ResourceManager.GetString("NoCertInFolder", resourceCulture);
        internal static string NoKeysInFolder => ResourceManager.GetString("NoKeysInFolder", resourceCulture);
        internal static string NotDefine => ResourceManager.GetString("NotDefine", resourceCulture);
        internal static string Num => ResourceManager.GetString("Num", resourceCulture);
        internal static string Passw => ResourceManager.GetString("Passw", resourceCulture);
        internal static string PayAttention => ResourceManager.GetString("PayAttention", resourceCulture);
        internal static string Phone => ResourceManager.GetString("Phone", resourceCulture);
        internal static string Physical => ResourceManager.GetString("Physical", resourceCulture);
        internal static string Position => ResourceManager.GetString("Position", resourceCulture);
        internal static string PrivateKey => ResourceManager.GetString("PrivateKey", resourceCulture);
        internal static string PrivateKeyInvalidPswd => ResourceManager.GetString("PrivateKeyInvalidPswd", resourceCulture);
        internal static string QryDelLicense => ResourceManager.GetString("QryDelLicense", resourceCulture);
        internal static string Region => ResourceManager.GetString("Region", resourceCulture);
        internal static string Registrator => ResourceManager.GetString("Registrator", resourceCulture);
        internal static string RestartAfterSave => ResourceManager.GetString("RestartAfterSave", resourceCulture);
        internal static string SaveQuery => ResourceManager.GetString("SaveQuery", resourceCulture);
        internal static string Scheme => ResourceManager.GetString("Scheme", resourceCulture);
        internal static string SerialNumber => ResourceManager.GetString("SerialNumber", resourceCulture);
        internal static string ServiceUnavailable => ResourceManager.GetString("ServiceUnavailable", resourceCulture);
        internal static global::System.Drawing.Bitmap ShowPass => (global::System.Drawing.Bitmap)ResourceManager.GetObject("ShowPass", resourceCulture);
        internal static string SslCertExists => ResourceManager.GetString("SslCertExists", resourceCulture);
        internal static string SslMessage => ResourceManager.GetString("SslMessage", resourceCulture);
        internal static string Stamp => ResourceManager.GetString("Stamp", resourceCulture);
        internal static string StartDate => ResourceManager.GetString("StartDate", resourceCulture);
        internal static string Token => ResourceManager.GetString("Token", resourceCulture);
        internal static global::System.Drawing.Bitmap up_24x24 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("up_24x24", resourceCulture);
        internal static string WarningNotForEnc => ResourceManager.GetString("WarningNotForEnc", resourceCulture);
        internal static string Yes => ResourceManager.GetString("Yes", resourceCulture);
        internal static string ZipCode => ResourceManager.GetString("ZipCode", resourceCulture);
    }
}
