using System;
using System.IO;
using System.Windows.Forms;
using LibEdi;

namespace EdiCfg
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // The forms read certificates through the crypto library, loaded from the crypt folder
            // beside the program as the service loads it.
            string cryptDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IntPtr.Size == 4 ? "x86" : "x64");
            UniCryptWrapper.Init(Path.Combine(cryptDir, "crypt.ini"), cryptDir, Cfg.CrtRoot, false);
            Application.Run(new FormMain());
        }
    }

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
