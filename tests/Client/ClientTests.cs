/*
 * Tests the desktop client in two parts: the updater that compares versions and downloads files
 * from a main service, and the local HTTP server that ServiceMain starts. The first update test
 * runs a loopback HttpListener that answers in XML. It reaches the updater's non-public methods by
 * reflection and checks which of the served files land in the target folder. The second update
 * test runs the client executable under mono against ServiceFixture and polls the client's port
 * until the restarted client answers. ServiceMain tests go through InNewDomain, which drives an
 * InDomain proxy in a throwaway AppDomain. FdCfg is a cached static, so tests that load it reset
 * it before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Edi.Models.Xchg;
using LibEdi.Models.Xchg;
using TelleTor;
using Tests.Service;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The client: FdUpdater's update step against a loopback main service, and TelleTor's ServiceMain
    /// with its local HTTP server.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Serializes any response object to XML text with XmlSerializer; MainService uses it for
        /// every body it sends.
        /// </summary>
        static string Xml<T>(T o)
        {
            using (var sw = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(sw, o);
                return sw.ToString();
            }
        }

        /// <summary>The main service's client-file routes, answered in XML as the updater asks.</summary>
        static HttpListener MainService(int port, string version, Dictionary<string, byte[]> files)
        {
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() =>
            {
                // The loop runs until the listener stops. When the caller's using disposes it,
                // GetContext throws, the catch returns, and the thread ends.
                while (http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = http.GetContext(); } catch { return; }
                    string body;
                    // Two paths are fixed. Any other path is read as a file request whose XML body
                    // carries the file name.
                    switch (ctx.Request.Url.AbsolutePath)
                    {
                        case "/svc/flydocversion":
                            body = Xml(new SvcVerResp { Version = version });
                            break;
                        case "/svc/clientfiles":
                            body = Xml(new GetClientFilesResp { Files = new List<string>(files.Keys) });
                            break;
                        default:
                            var req = (GetClientFileReq)new XmlSerializer(typeof(GetClientFileReq)).Deserialize(new StringReader(new StreamReader(ctx.Request.InputStream).ReadToEnd()));
                            // The body comes straight from the dictionary, so an entry with a null
                            // value produces a response whose Body is null.
                            body = Xml(new GetClientFileResp { Body = files[req.Name] });
                            break;
                    }
                    // Each answer is written as UTF-8 bytes, and the response is closed so the
                    // client sees the end of the body.
                    var buf = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The listener is returned so the caller's using stops it. Disposing it also ends the
            // thread above.
            return http;
        }

        [Fact]
        public void UpdateStepComparesTheLibraryVersionAndFetchesTheListedFilesIntoTheFolder()
        {
            // One free port serves both the config's mainService URL and the listener.
            int port = ProcessRun.FreePort();
            string cfgDir = ProcessRun.NewFolder(), dst = ProcessRun.NewFolder();
            // A minimal client config holding only mainService, pointed at the loopback listener.
            // FdCfg.Get(cfgDir) reads it below.
            File.WriteAllText(Path.Combine(cfgDir, "EDICLIENT.exe.config"),
                "<configuration><applicationSettings><EdiClient.Properties.Settings><setting name=\"mainService\"><value>http://127.0.0.1:" + port + "/</value></setting>" +
                "</EdiClient.Properties.Settings></applicationSettings></configuration>");
            // Each entry tests one rule of the download: a plain file, a file in a subfolder, the
            // client's own folder on the server, a path that climbs out of the folder, the other
            // architecture's folder, and an entry with no body. The assertions after the call show
            // which ones are written.
            var files = new Dictionary<string, byte[]>
            {
                { "libedi.dll", new byte[] { 1, 2 } },
                { @"TMPL\J1201009.XSD", new byte[] { 3 } },
                { @"EdiClient\EdiClient.exe.config", new byte[] { 4 } },
                { @"..\outside.txt", new byte[] { 5 } },
                { (Environment.Is64BitProcess ? "x86" : "x64") + @"\other.dll", new byte[] { 6 } },
                { "missing.dll", null },
            };
            // Loaded by assembly-qualified name. throwOnError is true, so a missing type fails the
            // test here rather than later as a null reference.
            Type t = Type.GetType("LannoTec.FdUpdater, EDICLIENT", true);
            object u = Activator.CreateInstance(t);
            // Both methods are non-public instance methods, hence the NonPublic flag.
            MethodInfo hasNew = t.GetMethod("HasNewVersionOnServer", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo download = t.GetMethod("DownloadFromServer", BindingFlags.Instance | BindingFlags.NonPublic);
            string localVersion = AssemblyName.GetAssemblyName(typeof(ServiceMain).Assembly.Location).Version.ToString(4);
            // Reset drops any cached config. Get(cfgDir) then loads the file written above, and
            // the argumentless Get() used later returns that same instance.
            FdCfg.Reset();
            FdCfg.Get(cfgDir);
            try
            {
                using (MainService(port, localVersion, files))
                {
                    // The same version beside this assembly: nothing new; none in the folder: new.
                    Assert.False((bool)hasNew.Invoke(u, new object[] { null }));
                    Assert.True((bool)hasNew.Invoke(u, new object[] { dst }));

                    // The URL comes from the loaded config, so the download goes to the loopback
                    // listener.
                    download.Invoke(u, new object[] { FdCfg.Get().MainService, dst });
                }
            }
            finally
            {
                // Reset in finally so no later test sees this temporary config.
                FdCfg.Reset();
            }
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dst, "libedi.dll")));
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(dst, "TMPL", "J1201009.XSD")));
            // The client's own folder on the server lands in the folder itself.
            Assert.Equal(new byte[] { 4 }, File.ReadAllBytes(Path.Combine(dst, "EdiClient.exe.config")));
            // The entry that climbs out with ".." must not be written beside the target folder.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dst), "outside.txt")));
            // Files for the other architecture are skipped, so their folder is never created.
            Assert.False(Directory.Exists(Path.Combine(dst, Environment.Is64BitProcess ? "x86" : "x64")));
            // The entry served with a null body leaves no file.
            Assert.False(File.Exists(Path.Combine(dst, "missing.dll")));
        }

        [Fact]
        public void SettingsAreSavedToTheConfigInTheClientSubfolder()
        {
            // The config sits in an EDICLIENT subfolder, while Get and Save take the parent
            // folder; the assertion reads the file inside the subfolder.
            string dir = ProcessRun.NewFolder(), file = Path.Combine(dir, "EDICLIENT", "EDICLIENT.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The settings section starts empty, so the value checked at the end can only come
            // from Save.
            File.WriteAllText(file, "<configuration><applicationSettings><EdiClient.Properties.Settings /></applicationSettings></configuration>");
            FdCfg.Reset();
            try
            {
                FdCfg cfg = FdCfg.Get(dir);
                cfg.LocalPort = 20007;
                cfg.Save(dir);
            }
            finally
            {
                FdCfg.Reset();
            }
            // A plain text check that the saved XML holds the new port as a setting value.
            Assert.Contains("<value>20007</value>", File.ReadAllText(file));
        }

        [Fact]
        public void UpdateStepWithAnotherLibraryVersionPutsTheServedFilesInPlaceAndRestartsTheClient()
        {
            // baseDir is the test output folder holding the built client. cli is an empty folder
            // that acts as the installed client.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory, cli = ProcessRun.NewFolder();
            // The service hands out the client from its EDICLIENT folder; its settings name the service.
            string svcCli = Path.Combine(baseDir, "EDICLIENT"), svcCfg = Path.Combine(svcCli, "EDICLIENT.exe.config");
            // The service's original client config is kept so the finally block can restore it.
            string oldCfg = File.ReadAllText(svcCfg);
            // A free port for the client's own HTTP server, written into both configs.
            int localPort = ProcessRun.FreePort();
            SvcVerResp ver = null;
            // The service runs in this process for the length of the using block; the client
            // updates from it.
            using (var svc = new Tests.Service.ServiceFixture())
            {
                // The built config is edited, not written from scratch: mainService points at the
                // fixture, and localPort and appendUserName are set. The same document is saved
                // for the service to hand out and for the client to start with.
                var cfg = new System.Xml.XmlDocument();
                cfg.Load(Path.Combine(baseDir, "EDICLIENT.exe.config"));
                cfg.SelectSingleNode("//setting[@name='mainService']/value").InnerText = svc.Url("");
                cfg.SelectSingleNode("//setting[@name='localPort']/value").InnerText = localPort.ToString();
                cfg.SelectSingleNode("//setting[@name='appendUserName']/value").InnerText = "True";
                cfg.Save(svcCfg);
                cfg.Save(Path.Combine(cli, "EDICLIENT.exe.config"));
                // The executable is put into the service's EDICLIENT folder so the service can
                // serve it. The finally block deletes it again.
                File.Copy(Path.Combine(baseDir, "EDICLIENT.exe"), Path.Combine(svcCli, "EDICLIENT.exe"), true);
                // The client folder gets the executable and the libraries it loads.
                foreach (var f in new[] { "EDICLIENT.exe", "LibEdi.dll", "Newtonsoft.Json.dll", "MELVILIA.Nativep.dll" })
                    File.Copy(Path.Combine(baseDir, f), Path.Combine(cli, f));
                // An assembly of another version stands for the client's older libediclient.dll.
                File.Copy(Path.Combine(baseDir, "xunit.core.dll"), Path.Combine(cli, "libediclient.dll"));
                // The client runs under mono with "upd" as its HTTP path, which is why the poll
                // URL starts with "/upd/". Standard input is redirected so closing it can end the
                // client.
                var psi = new System.Diagnostics.ProcessStartInfo("mono", "EDICLIENT.exe -httpPath:upd") { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = cli };
                // MONO_IOMAP lets mono resolve paths whose case or separators differ from the
                // files on disk.
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                try
                {
                    // The client fetches into Copy/ and starts the copy there, which puts the files in
                    // place and starts the client again; that one serves until its input ends.
                    using (var p = System.Diagnostics.Process.Start(psi))
                    using (var wc = new WebClient())
                    {
                        // Up to 120 tries 500 ms apart, about a minute. A refused connection
                        // raises WebException and the loop waits. The loop stops at the first
                        // reply that parses.
                        for (int i = 0; i < 120 && ver == null; i++)
                        {
                            try { ver = Newtonsoft.Json.JsonConvert.DeserializeObject<SvcVerResp>(wc.DownloadString("http://localhost:" + localPort + "/upd/svc/version")); }
                            catch (WebException) { Thread.Sleep(500); }
                        }
                        // Input is closed whether or not the client answered, so the client
                        // process ends before the using disposes it.
                        p.StandardInput.Close();
                    }
                }
                finally
                {
                    // The served executable and the service's config are put back even if the run
                    // fails.
                    File.Delete(Path.Combine(svcCli, "EDICLIENT.exe"));
                    File.WriteAllText(svcCfg, oldCfg);
                }
            }
            // The answering client reports its own folder with a trailing separator, e.g.
            // "/tmp/abc/" for cli "/tmp/abc", which shows that the restarted client runs from cli.
            // ver?. turns a client that never answered into a failed assertion instead of an
            // exception.
            Assert.Equal(cli + Path.DirectorySeparatorChar, ver?.SvcDir);
            // The placeholder libediclient.dll must have been replaced by the served one, whose
            // version matches the built file.
            Assert.Equal(AssemblyName.GetAssemblyName(Path.Combine(baseDir, "libediclient.dll")).Version, AssemblyName.GetAssemblyName(Path.Combine(cli, "libediclient.dll")).Version);
            // The crypto settings in x64 are among the served files and arrive byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(baseDir, "x64", "crypt.ini")), File.ReadAllBytes(Path.Combine(cli, "x64", "crypt.ini")));
        }

        /// <summary>
        /// ServiceMain in a domain of its own: the client starts it once per process (its logger
        /// starts once), so each start here gets fresh statics.
        /// </summary>
        public sealed class InDomain : MarshalByRefObject
        {
            /// <summary>
            /// Writes a user settings file with the log level at ERROR, points LibEdi.Cfg at it,
            /// and initializes ServiceMain. It returns the local HTTP path that FdCfg derived from
            /// httpPath, which the path test compares.
            /// </summary>
            public string Initialize(string httpPath)
            {
                string f = Path.Combine(ProcessRun.NewFolder(), "UserSettings.cfg");
                File.WriteAllText(f, "<?xml version=\"1.0\"?><configuration><log level=\"ERROR\" /></configuration>");
                LibEdi.Cfg.UserCfgFileName = f;
                ServiceMain.Initialize(httpPath);
                return FdCfg.LocalHttpPath;
            }

            /// <summary>Starts the client in a new folder of its own, with the given main service.</summary>
            public int Start(string mainService)
            {
                // Each start gets a fresh AppData folder.
                LibEdi.Cfg.AppData = ProcessRun.NewFolder();
                // Overrides the main service on the cached config that Initialize loaded, before
                // Start uses it.
                FdCfg.Get().MainService = mainService;
                ServiceMain.Start();
                // The port the client listens on, read back from the config.
                return FdCfg.Get().LocalPort;
            }

            /// <summary>
            /// The root-certificate folder as this domain sees it; the caller looks there for the
            /// fetched certificate.
            /// </summary>
            public string CrtRoot() => LibEdi.Cfg.CrtRoot;

            /// <summary>
            /// Stop, then Terminate. Callers run this in finally so the domain can be unloaded
            /// cleanly.
            /// </summary>
            public void End()
            {
                ServiceMain.Stop();
                ServiceMain.Terminate();
            }
        }

        /// <summary>
        /// Creates a domain with this domain's setup so the test assemblies resolve there. It
        /// builds InDomain inside it and hands the proxy to run. Unloading in finally discards that
        /// domain's statics even when run throws.
        /// </summary>
        static T InNewDomain<T>(Func<InDomain, T> run)
        {
            AppDomain d = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                return run((InDomain)d.CreateInstanceAndUnwrap(typeof(InDomain).Assembly.FullName, typeof(InDomain).FullName));
            }
            finally
            {
                AppDomain.Unload(d);
            }
        }

        [Fact]
        public void InitializeStripsOneQuotePairEncodesOnceAndTakesTheUserNameForAnEmptyPath()
        {
            // Each pair is an httpPath and the expected local path. Surrounding quotes are removed
            // and the space becomes "+". Text that is already percent-encoded comes back unchanged
            // rather than encoded twice. A bare pair of quotes gives an empty path. null gives the
            // URL-encoded user name.
            var cases = new[]
            {
                new[] { "\"my client\"", "my+client" },
                new[] { "%D0%AF", "%D0%AF" },
                new[] { "\"\"", "" },
                new[] { null, WebUtility.UrlEncode(Environment.UserName) },
            };
            foreach (var c in cases)
            {
                // A new domain per case, since one domain can only initialize ServiceMain once.
                Assert.Equal(c[1], InNewDomain(s =>
                {
                    // End runs even when Initialize throws, so the domain unloads with the client
                    // stopped.
                    try { return s.Initialize(c[0]); } finally { s.End(); }
                }));
            }
        }

        [Fact]
        public void StartedClientAnswersOnALocalPathWithCapitalLettersAndFetchesTheRootCertificatesIntoItsNewFolder()
        {
            // The service runs in this domain. The delegate disposes it after the client stops.
            var svc = new ServiceFixture();
            // The authority certificate goes into this domain's root folder. The client has to
            // fetch it into the root folder of its own domain.
            var ca = svc.Hosts.AuthorityCertificate.RawData;
            Directory.CreateDirectory(LibEdi.Cfg.CrtRoot);
            File.WriteAllBytes(Path.Combine(LibEdi.Cfg.CrtRoot, "ca.cer"), ca);
            var resp = InNewDomain(s =>
            {
                try
                {
                    s.Initialize("Мій Звіт");
                    int port = s.Start(svc.Url(""));
                    var root = Path.Combine(s.CrtRoot(), "ca.cer");
                    // Waits up to 100 × 100 ms, since the certificate is fetched after Start
                    // returns.
                    for (int i = 0; i < 100 && !File.Exists(root); i++)
                        Thread.Sleep(100);
                    Assert.Equal(ca, File.ReadAllBytes(root));
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        // The path segment is URL-encoded the same way Initialize encodes it, so
                        // the request reaches the client's route.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<SvcVerResp>(
                            wc.DownloadString("http://localhost:" + port + "/" + WebUtility.UrlEncode("Мій Звіт") + "/svc/version"));
                    }
                }
                finally
                {
                    s.End();
                    svc.Dispose();
                }
            });
            Assert.Equal(Edi.Models.Errors.OK, resp.Code);
            // Answered by the service in this process, from its own folder.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, resp.SvcDir);
        }

        [Fact]
        public void StartedClientAnswersARequestThatCannotBeReadWithAServerError()
        {
            var svc = new ServiceFixture();
            var status = InNewDomain(s =>
            {
                try
                {
                    s.Initialize("err");
                    int port = s.Start(svc.Url(""));
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        try
                        {
                            // A JSON body cut off after a property name cannot be deserialized;
                            // the client is expected to answer 500.
                            wc.UploadString("http://localhost:" + port + "/err/ptn/makexmldoc", "{\"CharCode\":");
                            // A successful upload returns OK, so the assertion below fails with a
                            // readable value.
                            return HttpStatusCode.OK;
                        }
                        catch (WebException e) when (e.Response is HttpWebResponse r)
                        {
                            return r.StatusCode;
                        }
                    }
                }
                finally
                {
                    s.End();
                    svc.Dispose();
                }
            });
            Assert.Equal(HttpStatusCode.InternalServerError, status);
        }
    }
}
