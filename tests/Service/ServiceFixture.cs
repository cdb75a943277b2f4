using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LibEdi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests.Service
{
    /// <summary>
    /// The service as Edi.exe starts it (config, user settings, licence server, HTTP server with
    /// the program's route table) on a free loopback port in a folder of its own, with the
    /// outside-hosts stand-in as its web proxy.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        readonly object _Lic;
        readonly object _Http;
        public readonly string Dir;
        public readonly WebHosts.Server Hosts;
        public readonly string HostsData;
        readonly int _Port;

        static readonly Assembly Edi = Assembly.Load("Edi");

        public ServiceFixture()
        {
            // Each fixture gets its own folder, so the copied settings files that the service
            // writes to are never the ones in the build output.
            Dir = ProcessRun.NewFolder();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var exeCfg = Path.Combine(Dir, "edi.exe.config");
            File.Copy(Path.Combine(baseDir, "edi.exe.config"), exeCfg);
            // UserCfgFileName is set before the copy and before InitFromUserCfg, so the user
            // settings are read from, and later saved to, the copy.
            Cfg.UserCfgFileName = Path.Combine(Dir, "UserSettings.cfg");
            File.Copy(Path.Combine(baseDir, "config", "UserSettings.cfg"), Cfg.UserCfgFileName);
            // The defaults, the exe config and the user settings are loaded in this order, and
            // only then are the fields below assigned. The test values therefore win over anything
            // the files hold.
            Cfg.InitSystemDefault();
            Cfg.InitFromFile(exeCfg, Dir);
            Cfg.InitFromUserCfg(Cfg.UserCfgFileName);

            HostsData = Path.Combine(Dir, "webhosts");
            Hosts = new WebHosts.Server(0, HostsData);
            var authority = Hosts.AuthorityCertificate.Subject;
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert != null && cert.Issuer == authority;

            _Port = ProcessRun.FreePort();
            Cfg.Server.Host = "127.0.0.1";
            Cfg.Server.Port = (ushort)_Port;
            Cfg.Server.AppData = Dir;
            Cfg.WebProxy.Host = "127.0.0.1";
            Cfg.WebProxy.Port = (ushort)Hosts.Port;
            Cfg.License.Dir = Path.Combine(Dir, "license");

            // The licence server must be started before the HTTP server is built, because it is
            // passed as the HTTP server's constructor argument.
            _Lic = Create("Edi.MeLicServer");
            _Lic.GetType().GetMethod("Start").Invoke(_Lic, null);
            _Http = Create("Edi.MeHttpServer", _Lic);
            _Http.GetType().GetMethod("Start").Invoke(_Http, null);
        }

        static object Create(string type, params object[] args)
        {
            // NonPublic is included so internal constructors are found. Passing true to GetType
            // makes a missing type name throw instead of returning null.
            return Activator.CreateInstance(Edi.GetType(type, true), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        public string Url(string route) => "http://127.0.0.1:" + _Port + route;

        /// <summary>Posts the request as JSON to a route and reads the JSON answer.</summary>
        public JObject Call(string route, object req = null)
        {
            using (var wc = new WebClient())
            {
                wc.Proxy = null;
                wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // A null request is sent as an empty body. UploadData posts by default and throws
                // WebException when the answer has an error status.
                var body = wc.UploadData(Url(route), Encoding.UTF8.GetBytes(req == null ? "" : JsonConvert.SerializeObject(req)));
                return JObject.Parse(Encoding.UTF8.GetString(body));
            }
        }

        /// <summary>A file the outside-hosts stand-in is given, under its data folder.</summary>
        public void Give(string path, string text)
        {
            var f = Path.Combine(HostsData, path);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
        }

        public void Dispose()
        {
            // The HTTP server is stopped before the licence server it was given, the reverse of
            // the start order.
            _Http.GetType().GetMethod("Stop").Invoke(_Http, null);
            _Lic.GetType().GetMethod("Stop").Invoke(_Lic, null);
            Hosts.Dispose();
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }
}
