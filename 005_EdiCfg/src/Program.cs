using System.Windows.Forms;

namespace EdiCfg
{
    /// <summary>
    /// Attribute names are stored in saved settings, so renaming a value breaks reading existing
    /// configurations.
    /// </summary>
    internal static class ResourceStrings
    {
        public const string EdrpouAttr = "Edrpou";
        public const string DeptAttr   = "Dept";
        public const string PasswAttr  = "Passw";
        public const string CertAttr   = "Cert";
        public const string PrivateKeyAttr = "PrivateKey";
        public const string TokenAttr  = "Token";
    }
}
