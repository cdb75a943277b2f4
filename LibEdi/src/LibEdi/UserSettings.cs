/*
 * Defines typed configuration sections, each a UserSettingsBase with its own NodeName and an
 * optional Comment template. Every parameter property reads its raw value with GetParam under a
 * fixed key, converts it, and falls back to a default when the key is absent. It writes through
 * SetParam with the key, the current value read via the getter, and the new value. Constructors
 * set the node name and then push defaults through those setters. Several path settings resolve
 * relative values against the application base directory, and ServerConfig and WebProxyConfig
 * derive a connection string and a per-URL proxy choice from the stored values.
 */
using System;
using System.IO;
using MELVILIA.Tgr;
using System.Net.NetworkInformation;

namespace LibEdi
{
    /// <summary>
    /// Acts only as a container for the nested section types and holds no state of its own.
    /// </summary>
    public class UserSettings
    {
        public UserSettings() {}

        public class SDOConfig : UserSettingsBase
        {
            public string EDRPOU { get { return GetParam("edrpou")?.ToString() ?? ""; } set => SetParam("edrpou", EDRPOU, value); }
			public string Addr { get { return GetParam("addr")?.ToString() ?? ""; } set => SetParam("addr", Addr, value); }
            public string EttnAddr { get { return GetParam("ettn-addr")?.ToString() ?? ""; } set => SetParam("ettn-addr", EttnAddr, value); }
            /// <summary>
            /// Convert.ToBoolean accepts a stored bool or the text true or false; any other text
            /// makes it throw FormatException.
            /// </summary>
            public bool EttnUseNew { get { return Convert.ToBoolean(GetParam("ettn-use-new") ?? false); } set => SetParam("ettn-use-new", EttnUseNew, value); }
            /// <summary>
            /// A relative value is joined to the application base directory, so keys\a.crt becomes
            /// that directory plus keys\a.crt. An empty value stays empty, and a rooted path passes
            /// through unchanged.
            /// </summary>
            public string UnusedCertificate { get { var s = GetParam("certificate")?.ToString() ?? ""; if (!string.IsNullOrEmpty(s) && !Path.IsPathRooted(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s); return s; } set => SetParam("certificate", UnusedCertificate, value); }
			public string UnusedKey { get { var s = GetParam("key")?.ToString() ?? ""; if (!string.IsNullOrEmpty(s) && !Path.IsPathRooted(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s); return s; } set => SetParam("key", UnusedKey, value); }
            public string UnusedPassword { get { return GetParam("password")?.ToString() ?? ""; } set => SetParam("password", UnusedPassword, value); }
            /// <summary>
            /// Falls back to 30 when the key is absent. A stored string is parsed by
            /// Convert.ToInt32, which throws on non-numeric text.
            /// </summary>
            public int Timeout { get { return Convert.ToInt32(GetParam("timeout") ?? 30); } set => SetParam("timeout", Timeout, value); }
            public bool UseDocsSync { get { return Convert.ToBoolean(GetParam("useDocsSync") ?? false); } set => SetParam("useDocsSync", UseDocsSync, value); }
            public long DbId { get { return Convert.ToInt64(GetParam("dbId") ?? 0L); } set => SetParam("dbId", DbId, value); }

            /// <summary>
            /// Pushes the defaults through the setters, and each setter first reads the current
            /// value through its getter.
            /// </summary>
            public SDOConfig()
            {
                NodeName = "sdo";
                Comment = "<sdo\r\n" +
					"  - edrpou=\"ЕДРПОУ СДО\"\r\n" +
					"  - addr=\"Повний шлях до веб служби СДО\"\r\n" +
					"  - certificate=\"Шлях до сертифікату обміну із СДО\"\r\n" +
					"  - key=\"Шлях до секретного ключа обміну із СДО\"\r\n" +
					"  - password=\"Пароль секретного ключа\"\r\n" +
					"  />";

					EDRPOU = String.Empty;
					Addr = String.Empty;
                    EttnAddr = String.Empty;
                    EttnUseNew = false;
					UnusedCertificate = String.Empty;
					UnusedKey = String.Empty;
					UnusedPassword = String.Empty;
					Timeout = 30;
					UseDocsSync = false;
					DbId = 0;
            }
        }

        public class LicenseConfig : UserSettingsBase
        {
            /// <summary>
            /// An empty value resolves to a license folder under Cfg.AppData, a relative value is
            /// joined to the application base directory, and a rooted one passes through. This is
            /// why the constructor's empty default still yields a usable folder.
            /// </summary>
            public string Dir { get { var s = GetParam("dir")?.ToString() ?? ""; if (!string.IsNullOrEmpty(s) && !Path.IsPathRooted(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s); else if (string.IsNullOrEmpty(s)) s = Path.Combine(Cfg.AppData, "license"); return s; } set => SetParam("dir", Dir, value); }

            public LicenseConfig()
            {
                NodeName = "license";
                Comment = "<license\r\n" +
					"  - dir=\"шлях до папки файлів ліцензій\"\r\n" +
					"  />";

				Dir = "";
            }
        }

        /// <summary>
        /// Only LogCalls and DocFlowSettings are stored parameters. The other endpoints are fixed
        /// strings set in the constructor with private setters, so only code inside this class can
        /// change them. No Comment template is set for this node.
        /// </summary>
        public class ExternalApiConfig : UserSettingsBase
        {
            public bool LogCalls { get { return Convert.ToBoolean(GetParam("logCalls") ?? false); } set => SetParam("logCalls", LogCalls, value); }

            public string CertUakeyList { get; private set; }
            public string CertUakeyLoad { get; private set; }
            public string CertMivenoLoad { get; private set; }
            public string CertMivenoSync { get; private set; }
            public string CertMivenoUpload { get; private set; }
            public string EvrirenNews { get; private set; }
            public string EvrirenUpdates { get; private set; }
            public string LicMiveno { get; private set; }
            public string Lic1C { get; private set; }
            /// <summary>
            /// Falls back to the same address the constructor assigns when the key is absent.
            /// </summary>
            public string DocFlowSettings { get { return GetParam("docFlowSettings")?.ToString() ?? "https://setting.ezvit.com.ua/enterprise/docflowauth"; } set => SetParam("docFlowSettings", DocFlowSettings, value); }
            public string GovTmpl { get; private set; }
            public string ActualForm { get; private set; }

            public ExternalApiConfig()
            {
                NodeName = "externalApi";
                LogCalls = false;
                CertUakeyList = "https://uakey.com.ua/files/cert_list.php?edrpo=";
                CertUakeyLoad = "https://uakey.com.ua/files/download.php?file=";
                CertMivenoLoad = "https://api.docvendor.example/cert/getcertidd.php?edrpou=";
                CertMivenoSync = "https://api.docvendor.example/cert/cert_sync2.php";
                CertMivenoUpload = "https://api.docvendor.example/cert/add_other_cert.php";
                EvrirenNews = "https://api.docportal.example/news.php";
                EvrirenUpdates = "https://api.docportal.example/update.php";
                LicMiveno = "https://api.docvendor.example/lic/get_code_server.php";
                Lic1C = "https://api.docvendor.example/lic/get_code_client.php";
                DocFlowSettings = "https://setting.ezvit.com.ua/enterprise/docflowauth";
                GovTmpl = "https://docportal.example/TMPL";
                ActualForm = "https://api.docportal.example/form.php";
            }
        }

        public class WebProxyConfig : UserSettingsBase
        {
            public bool UseDefault { get { return Convert.ToBoolean(GetParam("useDefault") ?? false); } set => SetParam("useDefault", UseDefault, value); }
            public string Host { get { return GetParam("host")?.ToString() ?? ""; } set => SetParam("host", Host, value); }
            /// <summary>
            /// Defaults to 80; a value outside the ushort range makes Convert.ToUInt16 throw
            /// OverflowException.
            /// </summary>
            public ushort Port { get { return Convert.ToUInt16(GetParam("port") ?? (ushort)80); } set => SetParam("port", Port, value); }
            public string User { get { return GetParam("user")?.ToString() ?? ""; } set => SetParam("user", User, value); }
            public string Password { get { return GetParam("password")?.ToString() ?? ""; } set => SetParam("password", Password, value); }
            /// <summary>
            /// A proxy is in use when the system proxy is requested or a host is set; a port on its
            /// own does not enable it.
            /// </summary>
            public bool UseProxy { get { return UseDefault || !string.IsNullOrEmpty(Host); } }

            public WebProxyConfig()
            {
                NodeName = "webProxy";
                Comment = "<webProxy\r\n" +
					"  - useDefault=\"false\"\r\n" +
					"  - host=\"192.168.0.3\"\r\n" +
					"  - port=\"3128\"\r\n" +
					"  - user=\"proxyuser\"\r\n" +
					"  - password=\"<password>\"\r\n" +
					"  - cmp=\"uakey.com.ua:81\"\r\n" +
					"  />";

					UseDefault = false;
					Host = "";
					Port = 80;
					User = "";
					Password = "";
            }

            /// <summary>
            /// Returns whether url should go through a proxy and, if so, the proxy's host and port.
            /// On the early false returns, host stays null and port stays 0.
            /// </summary>
            public bool ProxyForUrl(string url, out string host, out ushort port)
            {
                host = null;
                port = 0;

                if (UseProxy)
                {
                    if (UseDefault)
                    {
                        // With UseDefault set, the operating system's proxy settings decide,
                        // including their bypass list.
                        var webProxy = System.Net.WebRequest.GetSystemWebProxy();

                        // An invalid url makes the Uri constructor throw before any proxy check
                        // runs.
                        var uri = new Uri(url);

                        if (webProxy == null) return false;
                        if (webProxy.IsBypassed(uri)) return false;

                        var proxyUri = webProxy.GetProxy(uri);
                        if (proxyUri == null) return false;

                        host = proxyUri.Host;
                        // Port 80 is reported as 0 and any other port as itself, so a proxy on
                        // 3128 gives 3128 but one on 80 gives 0.
                        port = (ushort)(proxyUri.Port == 80 ? 0 : proxyUri.Port);

                        // Returns true only when the system proxy yields a non-empty host name.
                        return !String.IsNullOrEmpty(host);
                    }
                    else
                    {
                        // Manual mode returns the configured host and port without looking at the
                        // URL, so every address is proxied.
                        host = Host;
                        port = Port;
                        return true;
                    }
                }

                return false;
            }
        }

        public class ServerConfig : UserSettingsBase
        {
            public string Host { get { return GetParam("host")?.ToString() ?? ""; } set => SetParam("host", Host, value); }
            public ushort Port { get { return Convert.ToUInt16(GetParam("port") ?? (ushort)80); } set => SetParam("port", Port, value); }
            /// <summary>
            /// Uses https only when the Certificate path points to an existing file. With the
            /// defaults, host * and port 9080 and no certificate, the result uses the http scheme
            /// followed by *:9080.
            /// </summary>
            public string ConnString { get { return (File.Exists(Certificate) ? "https://" : "http://") + Host + ":" + Port.ToString(); } }
            public string Certificate { get { var s = GetParam("certificate")?.ToString() ?? ""; if (!string.IsNullOrEmpty(s) && !Path.IsPathRooted(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s); return s; } set => SetParam("certificate", Certificate, value); }
            public string CertificatePassword { get { return GetParam("certificatePassword")?.ToString() ?? ""; } set => SetParam("certificatePassword", CertificatePassword, value); }
            /// <summary>
            /// An empty value falls back to the application base directory. Unlike the path
            /// settings, a relative value is returned unchanged.
            /// </summary>
            public string AppData { get { var s = GetParam("appData")?.ToString() ?? ""; if(!string.IsNullOrEmpty(s)) return s; return AppDomain.CurrentDomain.BaseDirectory; } set => SetParam("appData", AppData, value); }
            /// <summary>
            /// An empty value resolves to a TEMP folder under AppData, so it follows any change to
            /// AppData.
            /// </summary>
            public string CachesDir { get { var s = GetParam("cachesDir")?.ToString() ?? ""; if (string.IsNullOrEmpty(s)) s = Path.Combine(AppData, "TEMP"); return s; } set => SetParam("cachesDir", CachesDir, value); }

            /// <summary>
            /// The value is cast directly from the stored object, so null stays null, and any
            /// stored value that is not a bool makes the cast throw.
            /// </summary>
            public bool? RtfTempPeriod { get { return (bool?)GetParam("rtfTempPeriod"); } set => SetParam("rtfTempPeriod", RtfTempPeriod, value); }

            public ServerConfig()
            {
                NodeName = "server";
                Comment = "<server\r\n" +
					"  - host=\"Мережеве ім'я, на якому приймаються вхідні підключення, * - всі доступні імена машини\"\r\n" +
					"  - port=\"Порт для вхідних з'єднань, 9080 - за замовчуванням\"\r\n" +
					"  - certificate=\"Шлях до файлу SSL сертифіката, не заповнено або не вказано - SSL відключений\"\r\n" +
					"  />";

					Host = "*";
					Port = 9080;
					Certificate = "";
					CertificatePassword = null;
                    AppData = "";
                    CachesDir = "";
                    RtfTempPeriod = null;
            }
        }

        public class LogConfig : UserSettingsBase
        {
            /// <summary>
            /// An empty value resolves to a log folder under the application base directory, and a
            /// relative value is joined to that directory.
            /// </summary>
            public string Dir { get { var s = GetParam("dir")?.ToString() ?? ""; if (string.IsNullOrEmpty(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"); else if (!Path.IsPathRooted(s)) s = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, s); return s; } set => SetParam("dir", Dir, value); }
            /// <summary>
            /// The stored value is turned into text and parsed as an EdiLogLevel name or number. An
            /// absent key means OFF, although the constructor stores ERROR, and an unknown name
            /// throws.
            /// </summary>
            public EdiLogLevel Level { get { return (EdiLogLevel)Enum.Parse(typeof(EdiLogLevel), (GetParam("level") ?? EdiLogLevel.OFF).ToString()); } set => SetParam("level", Level, value); }
            public string Prefix { get { return GetParam("prefix")?.ToString() ?? ""; } set => SetParam("prefix", Prefix, value); }
            /// <summary>
            /// A missing or non-numeric value makes TryParse yield 0, so the getter returns 0,
            /// never null, even after the constructor assigns null.
            /// </summary>
            public int? MaxFiles { get { int.TryParse(GetParam("maxFiles")?.ToString() ?? "", out var res); return res; } set => SetParam("maxFiles", MaxFiles, value); }
            public bool CryptDebug { get { return Convert.ToBoolean(GetParam("cryptDebug") ?? false); } set => SetParam("cryptDebug", CryptDebug, value); }
            public bool DecryptDisable { get { return Convert.ToBoolean(GetParam("decryptDisable") ?? false); } set => SetParam("decryptDisable", DecryptDisable, value); }

            public LogConfig()
            {
                NodeName = "log";
                Comment = "<log\r\n" +
					"  - dir=\"шлях до папки протокола\"\r\n" +
					"  - level=\"рівень протокола: OFF, ERROR, TRACE\"\r\n" +
					"  - prefix=\"Префікс назви файлу протокола\"\r\n" +
					"  />";

					Dir = "";
					Level = EdiLogLevel.ERROR;
					Prefix = "";
					MaxFiles = null;
					CryptDebug = false;
                    DecryptDisable = false;
            }
        }

    }
}
