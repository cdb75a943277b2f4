/*
 * Runs the EDI engine as a Windows service. OnStart and OnStop only delegate to StartSvc and
 * StopSvc, which can also be called directly. StartSvc brings up, in order, the native DLL search
 * path, configuration, logging, cryptography, the MELVILIA document environment, the template and
 * root-certificate servers, and finally the license and HTTP servers. StopSvc shuts these down
 * roughly in reverse and always stops the logger last. The two server fields are the only instance
 * state, created in StartSvc and released in StopSvc.
 */
using MELVILIA.Document;
using LibEdi;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Edi.InternalApi;
using Edi.Models;
using Edi.ExternalApi;
using LibEdi.Service.Models;
using MELVILIA.Report;
using MELVILIA.Common;
using MELVILIA.Config;
using MELVILIA.Document.Script.VB;
using Edi.Models.MivenoIfaces;

namespace Edi
{
    class MedocEDISvc : ServiceBase
    {
        #region Константы
        /// <summary>
        /// Character codes for which the report check installed in StartSvc returns true. As
        /// declared, the F codes follow the J codes, so the array is not in ascending order until
        /// StartSvc sorts it.
        /// </summary>
        public static string[] NNCharCodes = { "J1201002", "J1201003", "J1201004", "J1201005", "J1201006", "J1201007", "J1201008", "J1201009", "J1201202", "J1201203", "J1201204", "J1201205", "J1201206", "J1201207", "J1201208", "J1201209", "F1201003", "F1201004", "F1201005", "F1201006", "F1201007", "F1201008", "F1201009", "F1201203", "F1201204", "F1201205", "F1201206", "F1201207", "F1201208", "F1201209" };
        /// <summary>
        /// Signatures of the callbacks that CheckServiceKey uses to read the certificate and
        /// secret-key bytes and the key password.
        /// </summary>
        private delegate byte[] GetSvcKeyDelegate();
        private delegate string GetSvcKeyPwdDelegate();
        #endregion

        #region WinAPI
        /// <summary>
        /// Matches the Unicode (W) SetDllDirectory export looked up in SetDllLoadPath, which takes
        /// one path string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)] private delegate int SetDllDirectoryProc(string lpPathName);
        #endregion

        /// <summary>
        /// Created in StartSvc after the license server and set back to null in StopSvc, so a
        /// second StopSvc call skips it.
        /// </summary>
        MeHttpServer _HttpServer;
        MeLicServer _LicServer;

        protected override void OnStart(string[] args)
        {
            // Any failure during start is logged inside StartSvc, the remaining steps are
            // skipped and the exception is passed on so the service does not report running.
            StartSvc();
        }

        protected override void OnStop()
        {
            // StopSvc catches and logs its own shutdown errors, so OnStop does not throw from
            // those steps.
            StopSvc();
        }

        public void StartSvc()
        {
            try
            {
                // Runs before anything else so that native libraries loaded later are found in the
                // x86 or x64 subfolder.
                SetDllLoadPath();

                // Configuration sources are applied in this order: built-in defaults, the
                // executable's config file, then the user config file.
                Cfg.InitSystemDefault();
                Cfg.InitFromFile(Cfg.EdiExeCfgFileName, null);
                Cfg.InitFromUserCfg(Cfg.UserCfgFileName);
                if (!Directory.Exists(Cfg.LogDir))
                    Directory.CreateDirectory(Cfg.LogDir);

                // Logging is configured only after the config is loaded, because it uses the
                // configured log directory and settings.
                EdiLogger.LogDir = Cfg.LogDir;
                EdiLogger.LogLevel = Cfg.Log.Level;
                EdiLogger.LogPrefix = Cfg.Log.Prefix;
                EdiLogger.MaxFiles = Cfg.Log.MaxFiles;
                EdiLogger.DecryptDisable = Cfg.Log.DecryptDisable;
                EdiLogger.Start();
                EdiLogger.Write(EdiLogLevel.INFO, "Start");

                if (System.Runtime.GCSettings.IsServerGC)
                    EdiLogger.Write(EdiLogLevel.INFO, "Using server GC");
                else
                    EdiLogger.Write(EdiLogLevel.INFO, "Using client GC");

                // The WAF logger runs only when external API call logging is enabled; StopSvc
                // checks the same flag before stopping it.
                if (Cfg.ExternalApi.LogCalls)
                {
                    WAFLogger.Instance.LogDir = Cfg.LogDir;
                    WAFLogger.Instance.LogLevel = EdiLogLevel.INFO;
                    WAFLogger.Instance.LogPrefix = "WAF_";
                    WAFLogger.Instance.MaxFiles = Cfg.Log.MaxFiles;
                    WAFLogger.Instance.Start();
                }

                // A crypt init failure is only logged inside InitCrypt, so startup continues
                // without it.
                InitCrypt();
                CertsRootCache.Reload();

                EdiLogger.LogTrace("MedocEDISvc.StartSvc", "Try init MELVILIA");
                {
                    // The config loader takes a file path, so a minimal MELVILIA config is written to a
                    // temp file first. The file is deleted even if loading throws, and errors on
                    // delete are ignored.
                    var tmpName = Path.GetTempFileName();
                    try
                    {
                        File.WriteAllText(tmpName, "<?xml version=\"1.0\"?><MELVILIA />");
                        CurrentConfig.LoadConfigFullPath(tmpName);
                    }
                    finally
                    {
                        try
                        {
                            File.Delete(tmpName);
                        }
                        catch
                        {
                        }
                    }
                }
                // Restricts the provider to local use and marks the environment as a client before
                // type registration.
                MELVILIAEnvironment.CurrEnvironment.Provider.OnlyLocal = true;
                MELVILIAEnvironment.IsClient = true;
                // Maps the IZApplicationVB interface to an implementation given by type name as a
                // string.
                MELVILIAEnvironment.CurrEnvironment.Provider.AddSimpleType(
                    typeof(IZApplicationVB),
                    "Edi.Models.MivenoIfaces.ZApplicationVBImpl");
                // The value is converted to upper case before the lookup, so the match ignores
                // case. For example, "f1201005" becomes "F1201005", is found, and the check
                // returns true. Null or empty input returns false.
                MELVILIA.Report.ReportDraw.NaklFunctionCheck = (charCode) =>
                {
                    return !string.IsNullOrEmpty(charCode)&&
                      Array.BinarySearch(NNCharCodes, charCode.ToUpper())>=0;
                };
                // Array.BinarySearch needs ascending order. Sorting happens here, once, after the
                // check is assigned and before startup goes on.
                Array.Sort(NNCharCodes);
                EdiLogger.LogTrace("MedocEDISvc.StartSvc", "MELVILIA init OK");

                GovMakeDoc.Init();
                MeRtfTmplServer.Start();
                MeRootCrtServer.Start();

                // Assigned after MeRtfTmplServer.Start so that the resolver comes from a running
                // template server.
                PtnImpl.TmplResolver = MeRtfTmplServer.GetTmplResolver();
                Ptn.CheckDbId();

                // Started before the HTTP server, which receives this instance in its constructor.
                _LicServer = new MeLicServer();
                _LicServer.Start();

                _HttpServer = new MeHttpServer(_LicServer);
                _HttpServer.Start();
            }
            catch (Exception e)
            {
                EdiLogger.LogException("MedocEDISvc.StartSvc", e);
                // The exception is rethrown after logging, so steps after the failing one never
                // run.
                throw;
            }
        }

        public void StopSvc()
        {
            try
            {
                // The HTTP server is stopped before the license server it was built with.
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
                MeRootCrtServer.Stop();
                MeRtfTmplServer.Stop();
                TermCrypt();
            }
            catch (Exception e)
            {
                EdiLogger.LogException("MedocEDISvc.StopSvc", e);
            }
            // Runs outside the try block, so the loggers are stopped even if an earlier shutdown
            // step threw.
            if (Cfg.ExternalApi.LogCalls)
            {
                WAFLogger.Instance.Stop();
            }
            EdiLogger.Write(EdiLogLevel.INFO, "Stop");
            EdiLogger.Stop();
        }

        private void InitCrypt()
        {
            EdiLogger.LogEnter("MedocEDISvc.InitCrypt");

            // Настройка взаимодействия с библиотекой UniCrypt.
            UniCryptWrapper.CryptSrvReq = new UniCryptSrvReq();
            // Reads crypt.ini from the configured crypt directory. The Boolean result only decides
            // which log line is written.
            if (UniCryptWrapper.Init(Path.Combine(Cfg.CryptDir, "crypt.ini"),
                Cfg.CryptDir, Cfg.CrtRoot, Cfg.Log.CryptDebug))
                EdiLogger.LogTrace("MedocEDISvc.InitCrypt", "Crypt init OK");
            else
                EdiLogger.LogError("MedocEDISvc.InitCrypt", "Crypt init failed");

            EdiLogger.LogLeave("MedocEDISvc.InitCrypt");
        }

        private void TermCrypt()
        {
            UniCryptWrapper.Terminate();
        }

        private void CheckServiceKey(
            GetSvcKeyDelegate getCert,
            GetSvcKeyDelegate getSk,
            GetSvcKeyPwdDelegate getSkPass,
            string readCertErr,
            string readSkErr,
            string checkCertSkErr
            )
        {
            try
            {
                EdiLogger.LogTrace("MedocEDISvc.CheckServiceKey", "Try check cert key pair");

                byte[] cert;
                // Each read failure is logged with its own message and then rethrown to the outer
                // catch. The outer catch logs the exception and swallows it, so the method never
                // throws.
                try
                {
                    cert = getCert();
                }
                catch
                {
                    EdiLogger.LogError("MedocEDISvc.CheckServiceKey", Msg.LReadSDOCertErr);
                    throw;
                }
                byte[] sk;
                try
                {
                    sk = getSk();
                }
                catch
                {
                    EdiLogger.LogError("MedocEDISvc.CheckServiceKey", Msg.LReadSDOSkErr);
                    throw;
                }
                var pwd = getSkPass();
                // Any nonzero result from the key-pair check is treated as a mismatch and raised
                // as an exception.
                if (UniCryptWrapper.CheckSKMatchCert(sk, cert, pwd) != 0)
                    throw new Exception(Msg.LCheckSDOCertSkErr);

                EdiLogger.LogTrace("MedocEDISvc.CheckServiceKey", "Cert key pair OK");
            }
            catch (Exception e)
            {
                EdiLogger.LogException("MedocEDISvc.CheckServiceKey", e);
            }
        }

        private static void SetDllLoadPath()
        {
            string appPath;
            // A 4-byte pointer means a 32-bit process, which picks the x86 folder; otherwise x64
            // is used.
            if (IntPtr.Size == 4)
                appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86");
            else
                appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");

            // Prepends the folder to this process's PATH, so it is searched ahead of the existing
            // entries.
            Environment.SetEnvironmentVariable("Path", appPath + ";" + Environment.GetEnvironmentVariable("Path"));

            var hDll = WinApi.LoadLibrary("kernel32.dll");
            // The export is resolved at run time. If it is not found, only the PATH change
            // applies.
            var pSetDllDir = WinApi.GetProcAddress(hDll, "SetDllDirectoryW");
            if (pSetDllDir != IntPtr.Zero)
            {
                var setDllDir = Marshal.GetDelegateForFunctionPointer(
                    pSetDllDir, typeof(SetDllDirectoryProc)) as SetDllDirectoryProc;
                setDllDir.Invoke(appPath);
            }
        }
    }
}
