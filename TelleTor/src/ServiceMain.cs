/*
 * Controls the process lifecycle. Initialize must run first: it hooks assembly loading, sets the
 * native DLL path, loads layered configuration, normalises the local HTTP path, then starts
 * logging, MELVILIA, crypto and GovMakeDoc, in that order, because each step reads settings made
 * by the ones before it. Start brings up the licence, root-certificate, template and HTTP servers
 * and keeps them in static fields. Stop shuts them down and clears those fields. Terminate shuts
 * down crypto and then logging.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models.CryptSrv;
using LibEdi.Service.Models.ServerToken;
using LibEdi.Service.Models.Xchg;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TelleTor
{
    public static class ServiceMain
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        delegate int SetDllDirectoryProc(string lpPathName);
        /// <summary>
        /// These fields are set by Start and cleared by Stop, and Stop checks each one for null so
        /// that it also works after a partial Start.
        /// </summary>
        private static FdLicServer _LicServer = null;
        private static FdCrtRootServer _CrtRootServer = null;
        private static FdHttpServer _HttpServer = null;

        /// <summary>
        /// Character codes treated as tax invoice forms. The array is sorted in InitMelvilia before any
        /// binary search.
        /// </summary>
        private static string[] NNCharCodes = new string[]
        {
            "J1201002","J1201003","J1201004","J1201005","J1201006","J1201007","J1201008",
            "J1201009","J1201202","J1201203","J1201204","J1201205","J1201206","J1201207",
            "J1201208","J1201209","F1201003","F1201004","F1201005","F1201006","F1201007",
            "F1201008","F1201009","F1201203","F1201204","F1201205","F1201206","F1201207",
            "F1201208","F1201209"
        };

        public static void Initialize(string httpPath)
        {
            //прибрати DMFx32.dll
            MELVILIA.Config.ZvitPathEnv.RemoveOldX32Dll();

            // This handler must be in place before the steps below touch types from assemblies
            // kept in the x86 or x64 subfolder.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            SetDllLoadPath();
            LoadConfig();
            // When no path is given, the user name is URL-encoded and used as the default.
            if (string.IsNullOrEmpty(httpPath))
            {
                httpPath = WebUtility.UrlEncode(Environment.UserName);
            }
            else
            {
                // One pair of surrounding quotes is removed and the text is URL-encoded, unless it
                // already begins with '%', which is taken as encoded already. For example, a
                // quoted my path becomes my path and then my+path. An input of a single quote
                // character ends as an empty string.
                if (httpPath[0] == '"')
                {
                    httpPath = httpPath.Substring(1);
                }
                if (!string.IsNullOrEmpty(httpPath))
                {
                    if (httpPath[httpPath.Length - 1] == '"')
                    {
                        httpPath = httpPath.Substring(0, httpPath.Length - 1);
                    }
                    if ((!string.IsNullOrEmpty(httpPath)) && httpPath[0] != '%')
                    {
                        httpPath = WebUtility.UrlEncode(httpPath);
                    }
                }
            }
            // The path is stored before StartLog and the later steps, so they can read the final
            // value.
            FdCfg.LocalHttpPath = httpPath;
            StartLog();
            InitMelvilia();
            InitCrypt();
            GovMakeDoc.Init();
        }

        public static void Terminate()
        {
            UniCryptWrapper.Terminate();
            StopLog();
        }

        public static void Start()
        {
            try
            {
                // The licence server must be started before the HTTP server, because the HTTP
                // server is built with it.
                _LicServer = new FdLicServer();
                _LicServer.Start();
                Cert.CertProxy = new CertsProxy();
                PtnCertsCache.PtnCertsCacheProxy = new PtnCertsCacheProxy();
                _CrtRootServer = new FdCrtRootServer();
                _CrtRootServer.Start();
                FdRtfTmplServer.Start();
                _HttpServer = new FdHttpServer(_LicServer);
                _HttpServer.Start();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("ServiceMain.Start", ex);
            }
        }

        public static void Stop()
        {
            try
            {
                // The HTTP server is stopped first so that it no longer serves requests while the
                // licence and root-certificate servers go down.
                if (_HttpServer != null)
                {
                    _HttpServer.Stop();
                    _HttpServer = null;
                }
                if (_LicServer != null)
                {
                    _LicServer.Stop();
                    _LicServer = null;
                }
                if (_CrtRootServer != null)
                {
                    _CrtRootServer.Stop();
                    _CrtRootServer = null;
                }
                FdCfg.Reset();
                FdRtfTmplServer.Stop();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("ServiceMain.Stop", ex);
            }
        }

        /// <summary>
        /// The version result is discarded; the call is used only to reach the main API.
        /// </summary>
        public static void CheckConnection()
        {
            FdMainApi.GetServerVersion();
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name_parts = args.Name.Split(',');
            var extension_ptr = Path.GetExtension(name_parts[0]);
            if (string.IsNullOrEmpty(extension_ptr) || (extension_ptr.ToUpper() != ".DLL"))
            {
                name_parts[0] += ".dll";
            }
            string x;
            // The subfolder is chosen by pointer size: a 4-byte IntPtr means a 32-bit process and
            // x86, anything else means x64.
            if (IntPtr.Size == 4)
            {
                x = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "x86");
            }
            else
            {
                x = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "x64");
            }
            x = Path.Combine(x, name_parts[0]);
            if (File.Exists(x))
            {
                return Assembly.LoadFrom(x);
            }
            // Returning null leaves the runtime to fail the load in its usual way.
            return null;
        }

        private static void SetDllLoadPath()
        {
            string dllFolder;
            if (IntPtr.Size == 4)
            {
                dllFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "x86");
            }
            else
            {
                dllFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "x64");
            }
            // The architecture folder is put at the front of the process Path, so native DLLs
            // there are found before others with the same name.
            Environment.SetEnvironmentVariable("Path", dllFolder + ";" + Environment.GetEnvironmentVariable("Path"));

            IntPtr m_kernel = MELVILIA.Common.WinApi.LoadLibrary("kernel32.dll");
            // SetDllDirectoryW is looked up at run time and only called when it is found;
            // otherwise the Path change above is the only search-path change made.
            IntPtr fun_ptr = MELVILIA.Common.WinApi.GetProcAddress(m_kernel, "SetDllDirectoryW");
            if (fun_ptr != IntPtr.Zero)
            {
                SetDllDirectoryProc fun_SetDllDirectory =
                    Marshal.GetDelegateForFunctionPointer(fun_ptr, typeof(SetDllDirectoryProc)) as SetDllDirectoryProc;

                fun_SetDllDirectory(dllFolder);
            }
        }

        private static void LoadConfig()
        {
            // Settings are layered in order: system defaults, then edi.exe.config next to this
            // assembly, then the user config. The lines after them then set the data, log, licence
            // and certificate paths under the base directory, whatever the files said.
            Cfg.InitSystemDefault();
            Cfg.InitFromFile(Path.Combine(Path.GetDirectoryName(typeof(ServiceMain).Assembly.Location), "edi.exe.config"), null);
            Cfg.InitFromUserCfg(Cfg.UserCfgFileName);
            Cfg.AppData = AppDomain.CurrentDomain.BaseDirectory;
            Cfg.LogDir = Path.Combine(Cfg.AppData, "log");
            Cfg.Server.CachesDir = Cfg.AppData;
            Cfg.License.Dir = Path.Combine(Cfg.AppData, "license");
            Cfg.DFS.Certificate = Path.Combine(Cfg.AppData, @"CERT\DFS.CER");
            Cfg.DFSRK.Certificate = Path.Combine(Cfg.AppData, @"CERT\DFSRK.CER");
            // FdCfg is reset and read again, so it reflects the configuration loaded just above.
            FdCfg.Reset();
            FdCfg.Get();
        }

        private static void StartLog()
        {
            if (!Directory.Exists(Cfg.LogDir))
            {
                Directory.CreateDirectory(Cfg.LogDir);
            }
            EdiLogger.LogDir = Cfg.LogDir;
            // When there is no Log section, the defaults are INFO level, the fd- prefix and 5
            // files.
            EdiLogger.LogLevel = Cfg.Log?.Level ?? EdiLogLevel.INFO;
            EdiLogger.LogPrefix = Cfg.Log?.Prefix ?? "fd-";
            EdiLogger.MaxFiles = Cfg.Log?.MaxFiles ?? 5;
            EdiLogger.DecryptDisable = Cfg.Log?.DecryptDisable ?? false;
            EdiLogger.Start();
            EdiLogger.Write(EdiLogLevel.TRACE, "Start");
            // The WAF call logger is started only when external API call logging is on, and
            // StopLog checks the same flag before stopping it.
            if (Cfg.ExternalApi.LogCalls)
            {
                WAFLogger.Instance.LogDir = Cfg.LogDir;
                WAFLogger.Instance.LogLevel = EdiLogLevel.TRACE;
                WAFLogger.Instance.LogPrefix = "FDWAF_";
                WAFLogger.Instance.MaxFiles = Cfg.Log?.MaxFiles ?? 5;
                WAFLogger.Instance.Start();
            }
        }

        private static void InitMelvilia()
        {
            EdiLogger.LogTrace("InitMelvilia", "Try init MELVILIA");
            // MELVILIA is loaded from a temporary file holding a minimal empty config. The file is
            // deleted afterwards, and a failed delete is ignored.
            string tmpFileName = Path.GetTempFileName();
            try
            {
                // A minimal empty MELVILIA root element is enough for LoadConfigFullPath.
                File.WriteAllText(tmpFileName, "<?xml version=\"1.0\"?><MELVILIA />");
                MELVILIA.Config.CurrentConfig.LoadConfigFullPath(tmpFileName);
            }
            finally
            {
                try { File.Delete(tmpFileName); } catch { }
            }
            MELVILIA.Config.MELVILIAEnvironment.CurrEnvironment.Provider.OnlyLocal = true;
            MELVILIA.Config.MELVILIAEnvironment.IsClient = true;
            MELVILIA.Config.MELVILIAEnvironment.CurrEnvironment.Provider.AddSimpleType(
                typeof(MELVILIA.Document.Script.VB.IZApplicationVB), "Edi.Models.MivenoIfaces.ZApplicationVBImpl", null, null, true);
            // The array must be sorted before the BinarySearch in the delegate. Both use the
            // default string comparer, so their ordering agrees.
            Array.Sort(NNCharCodes);
            MELVILIA.Report.ReportDraw.NaklFunctionCheck = delegate (string charCode)
            {
                // Null or empty codes return false. Other codes are upper-cased first, so j1201002
                // matches J1201002.
                return (!string.IsNullOrEmpty(charCode)) && Array.BinarySearch(NNCharCodes, charCode.ToUpper()) >= 0;
            };
        }

        private static void InitCrypt()
        {
            EdiLogger.LogEnter("MivenoEDISvc.InitCrypt");
            // Both hooks are set before Init, so crypto work during and after Init goes through
            // FdMainApi.
            UniCryptWrapper.ServerToken = new ServerTokenImpl();
            UniCryptWrapper.CryptSrvReq = new UniCryptSrvReqImpl();
            if (UniCryptWrapper.Init(Path.Combine(Cfg.CryptDir, "crypt.ini"),
                Cfg.CryptDir, Cfg.CrtRoot, Cfg.Log.CryptDebug))
            {
                EdiLogger.LogTrace("MivenoEDISvc.InitCrypt", "Crypt init OK");
            }
            else
            {
                // A failed crypto init is only logged, and the rest of Initialize carries on.
                EdiLogger.LogError("MivenoEDISvc.InitCrypt", "Crypt init failed");
            }
            EdiLogger.LogLeave("MivenoEDISvc.InitCrypt");
        }

        private static void StopLog()
        {
            if (Cfg.ExternalApi.LogCalls)
            {
                WAFLogger.Instance.Stop();
            }
            EdiLogger.Write(EdiLogLevel.TRACE, "Stop");
            EdiLogger.Stop();
        }
    }
}
