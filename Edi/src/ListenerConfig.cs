using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LibEdi;

namespace Edi
{
    /// <summary>
    /// Sets an HttpListener up for the service's server section: the prefix from Cfg.Server host
    /// and port, https when a certificate file is set. For https the listener takes the certificate
    /// of its port from the httplistener folder of the user's application data ({port}.cer with
    /// the private key in {port}.pvk), which Configure writes from the certificate file and
    /// ClearConfig removes again.
    /// </summary>
    internal static class ListenerConfig
    {
        const uint PVK_MAGIC = 0xb0b5f11e;
        const uint PVK_KEYEXCHANGE = 1;

        static string _CertFile;
        static string _KeyFile;

        public static void Configure(HttpListener listener)
        {
            var server = Cfg.Server;
            var https = !string.IsNullOrEmpty(server.Certificate);
            if (https)
                InstallCertificate(server.Certificate, server.CertificatePassword, server.Port);
            listener.Prefixes.Add((https ? "https://" : "http://") + server.Host + ":" + server.Port + "/");
        }

        public static void ClearConfig()
        {
            if (_CertFile != null)
                File.Delete(_CertFile);
            if (_KeyFile != null)
                File.Delete(_KeyFile);
            _CertFile = null;
            _KeyFile = null;
        }

        /// <summary>
        /// Writes the certificate (DER) and its RSA key (PVK, not encrypted) where the listener
        /// looks for the certificate of the port.
        /// </summary>
        static void InstallCertificate(string certFile, string password, ushort port)
        {
            var cert = new X509Certificate2(certFile, password, X509KeyStorageFlags.Exportable);
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(dir);
            _CertFile = Path.Combine(dir, port + ".cer");
            _KeyFile = Path.Combine(dir, port + ".pvk");
            File.WriteAllBytes(_CertFile, cert.Export(X509ContentType.Cert));

            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
            var blob = rsa.ExportCspBlob(true);
            using (var w = new BinaryWriter(File.Create(_KeyFile)))
            {
                w.Write(PVK_MAGIC);
                w.Write(0u);    // reserved
                w.Write(PVK_KEYEXCHANGE);
                w.Write(0u);    // not encrypted
                w.Write(0u);    // no salt
                w.Write((uint)blob.Length);
                w.Write(blob);
            }
        }
    }
}
