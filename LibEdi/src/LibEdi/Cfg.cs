/*
 * Keeps the application's configuration in static members of Cfg, filled from three sources:
 * sections of the standard exe configuration or of a named file (InitSystemDefault or
 * InitFromFile), a separate XML user-settings file (InitFromUserCfg), and an FdCfg object obtained
 * from TelleTor. Derived paths such as LogDir and AppData fall back from an explicit override, to
 * loaded user settings, to the application base directory, so what they return depends on whether
 * the user settings were loaded first. Save writes the mapped file, then the user-settings file,
 * then FdCfg. The other classes map XML attributes to typed properties, resolve relative file
 * paths against the base directory and lazily cache certificate and key bytes read from disk.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using System.IO;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;

namespace LibEdi
{
	/// <summary>
	/// Members are set by the Init methods; until one runs, section properties such as Crypt or DFS
	/// are null, and reading through them throws.
	/// </summary>
	public static class Cfg
	{
		public static Configuration CgfFromFile => _CgfFromFile;
		/// <summary>
		/// Set only by InitFromFile; Save calls Save on it with no null check, so Save requires
		/// InitFromFile to have run.
		/// </summary>
		private static Configuration _CgfFromFile = null;

        /// <summary>
        /// Explicit override; while non-null, LogDir returns it unchanged and ignores Log and
        /// Server.
        /// </summary>
        private static string _LogDir = null;
        public static UserSettings.LogConfig Log { get; private set; }
        public static string LogDir
        {
            get
            {
                if (_LogDir != null)
                    return _LogDir;

                // Resolution order is override, then Log.Dir if non-empty, then a log subfolder of
                // Server.AppData, then a log subfolder of the base directory; with no override,
                // empty Log.Dir and Server.AppData of D:\data, the result is D:\data\log.
                var v = Log?.Dir;
                if (string.IsNullOrEmpty(v))
                {
                    // Server is null until InitFromUserCfg runs, so before that the log folder
                    // sits under the base directory.
                    if (Server != null)
                        v = Path.Combine(Server.AppData, "log");
                    else
                        v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                }
                return v;
            }
            set => _LogDir = value;
        }

        public static UserSettings.ServerConfig Server { get; private set; }

		/// <summary>
		/// Explicit override; while non-null, AppData returns it and the user settings are not
		/// consulted.
		/// </summary>
		private static string _AppData = null;
		public static string AppData
		{
			get
			{
				if (_AppData != null)
					return _AppData;

				// Server.AppData wins only when non-empty; the result also feeds CrtRoot, TmplDir
				// and InitCertStorage.
				string v = Server?.AppData;
				if (string.IsNullOrEmpty(v))
					v = AppDomain.CurrentDomain.BaseDirectory;
				return v;
			}
			set => _AppData = value;
		}

        public static UserSettings.WebProxyConfig WebProxy { get; private set; }
		public static UserSettings.SDOConfig SDO { get; private set; }
		public static CryptConfig Crypt { get; private set; }
		public static DFSConfig DFS { get; private set; }
        public static DFSRKConfig DFSRK { get; private set; }
		public static EDIDocTypeConfig EDIDocTypes { get; private set; }
		public static FolderXchgConfig FolderXchg { get; private set; }
		public static UserSettings.LicenseConfig License { get; private set; }
        public static UserSettings.ExternalApiConfig ExternalApi { get; private set; }
        public static TorvitoConfig Torvito { get; private set; }
        public static UnitDataConfig UnitData { get; private set; }

        /// <summary>
        /// Set only in InitSystemDefault, from the process bitness; InitFromFile leaves it as it
        /// was.
        /// </summary>
        public static string CryptDir { get; private set; }
        public static int CryptLibNmr
        {
            get
            {
                const int nmr = 14;
                return nmr;
            }
        }
        /// <summary>
        /// CrtRoot and TmplDir are recomputed on every read, so they follow later changes to
        /// AppData or to the loaded Server settings.
        /// </summary>
        public static string CrtRoot => Path.Combine(AppData, @"CRT\ROOT");
		public static string TmplDir => Path.Combine(AppData, @"tmpl\");
		/// <summary>
		/// Set only through InitCertStorage, which only InitSystemDefault calls, so it stays null
		/// after InitFromFile alone.
		/// </summary>
		public static string CertStorage { get; private set; }

		public static TelleTor.FdCfg FdCfg => _FdCfg;
		private static TelleTor.FdCfg _FdCfg = null;
		
		/// <summary>
		/// Public static fields computed once from the base directory when the type initializes;
		/// callers may reassign them.
		/// </summary>
		public static string EdiExeCfgFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "edi.exe.config");

        /// <summary>
        /// Only SaveUserSetings reads this; InitFromUserCfg takes its own file name, so loading and
        /// saving can target different files.
        /// </summary>
        public static string UserCfgFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "UserSettings.cfg");
		/// <summary>
		/// Both loading and saving iterate this list; its order is the order of the concatenated
		/// comment and of appended elements in a newly created file.
		/// </summary>
		private static List<UserSettingsBase> _lstUserSettings = new List<UserSettingsBase>();

		/// <summary>
		/// GB_TMPL - метод GetTmplContent (бінарна форма)
		/// </summary>
		public static string GbTmplAddr
		{
			get
			{
				// Reads SDO, which is null until InitFromUserCfg runs; the test endpoint is chosen
				// whenever the SDO address contains the test host as a substring, otherwise the
				// production one.
				if (SDO.Addr.Contains("test.docflow.example"))
					return "http://test.docflow.example/gb_tmpl/Template.asmx";
				return "https://docflow.example/gb_tmpl/Template.asmx";
			}
		}
		
		/// <summary>
		/// Runs once before Cfg is first used and makes sure the config folder that holds
		/// UserSettings.cfg exists, so SaveUserSetings can create the file there.
		/// </summary>
		static Cfg()
		{
			if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config")))
				Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"));
		}

		/// <summary>
		/// Reads sections from the running application's own configuration. GetSection gives null
		/// for an absent section and the as-cast gives null for a section of another type, so any
		/// property here may stay null except UnitData.
		/// </summary>
		public static void InitSystemDefault()
		{
			Crypt = ConfigurationManager.GetSection("crypt") as CryptConfig;
			DFS = ConfigurationManager.GetSection("dfs") as DFSConfig;
			DFSRK = ConfigurationManager.GetSection("dfsrk") as DFSRKConfig;
			EDIDocTypes = ConfigurationManager.GetSection("ediDocTypes") as EDIDocTypeConfig;
			FolderXchg = ConfigurationManager.GetSection("folderXchg") as FolderXchgConfig;
            Torvito = ConfigurationManager.GetSection("torvito") as TorvitoConfig;
            UnitData = ConfigurationManager.GetSection("unitdata") as UnitDataConfig;
            // A new, unattached section supplies the attribute defaults, so readers of UnitData
            // never see null.
            if (UnitData == null)
                UnitData = new UnitDataConfig();

            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so CryptDir points at
            // the x86 or x64 subfolder matching the process.
            if (IntPtr.Size == 4)
				CryptDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x86");
			else
				CryptDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");

			// InitCertStorage uses AppData, which depends on Server; if InitFromUserCfg has not
			// run yet, the CRT folder is created under the base directory instead of under the
			// user-configured AppData.
			_FdCfg = TelleTor.FdCfg.Get(null);
			InitCertStorage();
		}

		/// <summary>
		/// Reads the same sections as InitSystemDefault, but from any file through an exe file map,
		/// and keeps the opened Configuration so Save can write edits back to it.
		/// </summary>
		public static void InitFromFile(string fileName, string fdCfgDir)
		{
			var map = new ExeConfigurationFileMap {ExeConfigFilename = fileName};
			_CgfFromFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

			Crypt = _CgfFromFile.GetSection("crypt") as CryptConfig;
			DFS = _CgfFromFile.GetSection("dfs") as DFSConfig;
            DFSRK = _CgfFromFile.GetSection("dfsrk") as DFSRKConfig;
			EDIDocTypes = _CgfFromFile.GetSection("ediDocTypes") as EDIDocTypeConfig;
			FolderXchg = _CgfFromFile.GetSection("folderXchg") as FolderXchgConfig;
            Torvito = _CgfFromFile.GetSection("torvito") as TorvitoConfig;
            UnitData = _CgfFromFile.GetSection("unitdata") as UnitDataConfig;
            if (UnitData == null)
                UnitData = new UnitDataConfig();

            // With no fdCfgDir, FdCfg is looked up in the folder of the config file: for
            // C:\app\edi.exe.config that is C:\app.
            if (fdCfgDir == null)
				fdCfgDir = Path.GetDirectoryName(fileName);
			_FdCfg = TelleTor.FdCfg.Get(fdCfgDir);
		}

		/// <summary>
		/// Fresh settings objects are assigned and registered before the file is read, so these
		/// properties are non-null after the call even if the file lacks their elements; if Load
		/// then throws on a missing or malformed file, the objects stay assigned with their
		/// defaults.
		/// </summary>
		public static void InitFromUserCfg(string fileName)
		{
            _lstUserSettings.Add(SDO = new UserSettings.SDOConfig());
			_lstUserSettings.Add(License = new UserSettings.LicenseConfig());
            _lstUserSettings.Add(ExternalApi = new UserSettings.ExternalApiConfig());
            _lstUserSettings.Add(WebProxy = new UserSettings.WebProxyConfig());
            _lstUserSettings.Add(Server = new UserSettings.ServerConfig());
            _lstUserSettings.Add(Log = new UserSettings.LogConfig());

            var doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement rootsElm = doc.DocumentElement;
            // Only element children directly under the root are matched, by exact name against
            // each NodeName; comments and text are skipped, an unmatched name is ignored, and two
            // elements with the same name are both loaded into one object in document order.
            if (rootsElm != null)
                foreach (XmlNode settingsNode in rootsElm.ChildNodes)
                    if (settingsNode.NodeType == XmlNodeType.Element)
                        foreach (UserSettingsBase setting in _lstUserSettings)
                            if (setting.NodeName == settingsNode.Name)
                                setting.LoadNode(settingsNode as XmlElement);
		}

		public static void Save(string fdCfgDir = null)
		{
			// Writes the file opened by InitFromFile, then the user settings, then FdCfg. In full:
			// Mono's writer leaves out the items of a list it saw no change in.
			_CgfFromFile.Save(ConfigurationSaveMode.Full);
			SaveUserSetings();
            // Without fdCfgDir, FdCfg is written to this library's folder and to its EDICLIENT
            // subfolder, each only when an EDICLIENT.exe.config exists there; errors are swallowed
            // per attempt so a failure in the first does not stop the second.
            if (string.IsNullOrEmpty(fdCfgDir))
            {
                string exeLoc = Path.GetDirectoryName(typeof(Cfg).Assembly.Location);
                try
                {
                    if (File.Exists(Path.Combine(exeLoc, "EDICLIENT.exe.config")))
                        _FdCfg.Save(exeLoc);
                }
                catch
                {
                }

                try
                {
                    exeLoc = Path.Combine(exeLoc, "EDICLIENT");
                    if (File.Exists(Path.Combine(exeLoc, "EDICLIENT.exe.config")))
                        _FdCfg.Save(exeLoc);
                }
                catch
                {
                }
            }
            else
                _FdCfg.Save(fdCfgDir);
		}

        /// <summary>
        /// A missing file is built from scratch; an existing file is loaded first, so elements that
        /// no settings object owns are kept when it is rewritten.
        /// </summary>
        public static void SaveUserSetings()
        {
            string fileName = UserCfgFileName;

            var doc = new XmlDocument();
            XmlNode rootElem;
            if (!File.Exists(fileName))
            {
                rootElem = doc.CreateElement("configuration");
                doc.AppendChild(rootElem);

                XmlDeclaration xdecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.InsertBefore(xdecl, rootElem);

                // Each Comment is followed by a newline, so the text is non-empty whenever the
                // list has items; only an empty list, when InitFromUserCfg never ran, leaves the
                // file without this comment.
                string cmnt = string.Empty;
                foreach (UserSettingsBase setting in _lstUserSettings)
                    cmnt += setting.Comment + Environment.NewLine;
                if (!string.IsNullOrEmpty(cmnt))
                {
                    XmlComment blankComment = doc.CreateComment(cmnt);
                    rootElem.AppendChild(blankComment);
                }
            }
            else
            {
                doc.Load(fileName);
                rootElem = doc.DocumentElement;
            }

            // An element already present is replaced in place, keeping its position, otherwise the
            // new one is appended; SelectSingleNode treats NodeName as a path relative to the root
            // and returns only the first match.
            foreach (UserSettingsBase stg in _lstUserSettings)
            {
                var node = rootElem.SelectSingleNode(stg.NodeName);
                if (node == null)
                    rootElem.AppendChild(stg.GetNode(doc));
                else
                    rootElem.ReplaceChild(stg.GetNode(doc), node);
            }

            doc.Save(fileName);
        }

		/// <summary>
		/// Creates AppData\CRT if absent and records it; the ROOT folder below it used by CrtRoot
		/// is not created here.
		/// </summary>
		private static void InitCertStorage()
		{
			var path = Path.Combine(AppData, "CRT");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			CertStorage = path;
		}
	}

	/// <summary>
	/// _Cert is static, so the cached bytes are shared by every DFSConfig instance; setting
	/// Certificate clears it so the next Cert read loads the new file.
	/// </summary>
	public class DFSConfig : ConfigurationSection
	{
		private static byte[] _Cert = null;

		[ConfigurationProperty("addr", IsRequired = false, DefaultValue = "")]
		public string Addr
		{
			get => (string)this["addr"];
			set { this["addr"] = value; }
		}

		[ConfigurationProperty("certificate", IsRequired = false, DefaultValue = "")]
		public string Certificate
		{
			get
			{
                var v = (string) this["certificate"];
                // Relative paths resolve against the application base directory, not the current
                // directory: cert\a.cer becomes base\cert\a.cer; an empty value stays empty.
                if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
                    v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
                return v;
			}
			set
			{
				this["certificate"] = value;
				_Cert = null;
			}
		}

		[ConfigurationProperty("email", IsRequired = false, DefaultValue = "")]
		public string EMail
		{
			get => (string)this["email"];
			set { this["email"] = value; }
		}

		[ConfigurationProperty("timeout", IsRequired = false, DefaultValue = 10)]
		public int Timeout
		{
			get => (int)this["timeout"];
			set { this["timeout"] = value; }
		}

		/// <summary>
		/// Returning false lets the setters change values on a section obtained through
		/// ConfigurationManager, which would otherwise treat it as read-only.
		/// </summary>
		public override bool IsReadOnly()
		{
			return false;
		}

		public byte[] Cert
		{
			get
			{
				// Double-checked under a lock so concurrent first readers load the file once; if
				// Certificate is empty or the file is missing, ReadAllBytes throws, nothing is
				// cached, and the next read tries again.
				if (_Cert == null)
					lock (typeof(DFSConfig))
						if (_Cert == null)
							_Cert = File.ReadAllBytes(Certificate);
				return _Cert;
			}
		}
	}  
    
    /// <summary>
    /// Two endpoint addresses whose defaults apply when the section or an attribute is absent.
    /// </summary>
    public class TorvitoConfig : ConfigurationSection
    {
        [ConfigurationProperty("torvito_api", IsRequired = false, DefaultValue = "https://apiext.torvito.ua/")]
        public string TORVITO_API
        {
			get => (string)this["torvito_api"];
			set { this["torvito_api"] = value; }
        }

        [ConfigurationProperty("auth_torvito_api", IsRequired = false, DefaultValue = "https://accounting.example/Api/Service/GetTorvitoJWT")]
        public string AUTH_TORVITO_API
        {
            get => (string)this["auth_torvito_api"];
            set { this["auth_torvito_api"] = value; }
        }

    }


    /// <summary>
    /// The Init methods substitute a new instance when this section is missing, so these defaults
    /// are what readers then get.
    /// </summary>
    public class UnitDataConfig : ConfigurationSection
    {
        [ConfigurationProperty("ProdUnitData", IsRequired = false, DefaultValue = 1)]
        public int ProdUnitData
        {
            get => (int)this["ProdUnitData"];
            set { this["ProdUnitData"] = value; }
        }

        [ConfigurationProperty("URL_UNITDATA", IsRequired = false, DefaultValue = "https://api-unitdata.example")]
        public string URL_UNITDATA
        {
            get => (string)this["URL_UNITDATA"];
            set { this["URL_UNITDATA"] = value; }
        }

        [ConfigurationProperty("KeyUnitData", IsRequired = false, DefaultValue = "")]
        public string KeyUnitData
        {
            get => (string)this["KeyUnitData"];
            set { this["KeyUnitData"] = value; }
        }
     }

    /// <summary>
    /// Same pattern as DFSConfig, with its own static certificate cache and its own lock object,
    /// and no email attribute.
    /// </summary>
    public class DFSRKConfig : ConfigurationSection
    {
        private static byte[] _Cert = null;

        [ConfigurationProperty("addr", IsRequired = false, DefaultValue = "")]
        public string Addr
        {
            get => (string)this["addr"];
            set { this["addr"] = value; }
        }

        [ConfigurationProperty("certificate", IsRequired = false, DefaultValue = "")]
        public string Certificate
        {
            get
            {
                var v = (string)this["certificate"];
                if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
                    v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
                return v;
            }
            set
            {
                this["certificate"] = value;
                _Cert = null;
            }
        }

        [ConfigurationProperty("timeout", IsRequired = false, DefaultValue = 10)]
        public int Timeout
        {
            get => (int)this["timeout"];
            set { this["timeout"] = value; }
        }

        public override bool IsReadOnly()
        {
            return false;
        }

        public byte[] Cert
        {
            get
            {
                if (_Cert == null)
                    lock (typeof(DFSRKConfig))
                        if (_Cert == null)
                            _Cert = File.ReadAllBytes(Certificate);
                return _Cert;
            }
        }
    }

	/// <summary>
	/// One CA entry; Id is required and serves as the collection key, and Num reads -1 when the
	/// attribute is absent.
	/// </summary>
	public class CryptCA : ConfigurationElement
	{
		[ConfigurationProperty("id", IsRequired = true, DefaultValue = "")]
		public string Id
		{
			get => (string) this["id"];
			set { this["id"] = value; }
		}

		[ConfigurationProperty("num", IsRequired = false, DefaultValue = -1)]
		public int Num
		{
			get => (int) this["num"];
			set { this["num"] = value; }
		}

		[ConfigurationProperty("name", IsRequired = false, DefaultValue = "")]
		public string Name
		{
			get => (string) this["name"];
			set { this["name"] = value; }
		}

		[ConfigurationProperty("cmp", IsRequired = false, DefaultValue = "")]
		public string CMP
		{
			get => (string)this["cmp"];
			set { this["cmp"] = value; }
		}

		[ConfigurationProperty("ocsp", IsRequired = false, DefaultValue = "")]
		public string OCSP
		{
			get => (string)this["ocsp"];
			set { this["ocsp"] = value; }
		}

		[ConfigurationProperty("tsp", IsRequired = false, DefaultValue = "")]
		public string TSP
		{
			get => (string)this["tsp"];
			set { this["tsp"] = value; }
		}
	}

	public class CryptCACollection : ConfigurationElementCollection
	{
		/// <summary>
		/// Linear scan returning the first entry whose Id equals the argument exactly,
		/// case-sensitive, or null when none does.
		/// </summary>
		public CryptCA GetCA(string id)
		{
			foreach (CryptCA item in this)
			{
				if (item.Id == id)
					return item;
			}
			return null;
		}

		protected override ConfigurationElement CreateNewElement() => new CryptCA();

		protected override object GetElementKey(ConfigurationElement element) => ((CryptCA)element).Id;
	}


    public class CryptConfig : ConfigurationSection
	{
		[ConfigurationProperty("rootCrtTtl", IsRequired = false, DefaultValue = 180)]
		public int RootCrtTtl
		{
			get => (int)this["rootCrtTtl"];
			set { this["rootCrtTtl"] = value; }
		}

		[ConfigurationProperty("govIgnoreTspError", IsRequired = false, DefaultValue = true)]
		public bool GovIgnoreTspError
		{
			get => (bool) this["govIgnoreTspError"];
			set { this["govIgnoreTspError"] = value; }
		}

		[ConfigurationProperty("smartIdUrl", IsRequired = false, DefaultValue = "https://sid.uakey.com.ua/smartid")]
		public string SmartIdUrl
		{
			get => (string)this["smartIdUrl"];
			set { this["smartIdUrl"] = value; }
		}

		[ConfigurationProperty("valrerelOfficeApiUrl", IsRequired = false, DefaultValue = "http://admin.uakey.com.ua")]
        public string VALRERELOfficeApiUrl
		{
			get => (string)this["valrerelOfficeApiUrl"];
			set { this["valrerelOfficeApiUrl"] = value; }
		}

		/// <summary>
		/// Authority key identifier (hex, upper case) of the CA whose signatures /ptn/checkcskdoc
		/// flags after its cut-off; empty names none.
		/// </summary>
		[ConfigurationProperty("authorityKeyIdentifier", IsRequired = false, DefaultValue = "")]
		public string AuthorityKeyIdentifier
		{
			get => (string)this["authorityKeyIdentifier"];
			set { this["authorityKeyIdentifier"] = value; }
		}

        [ConfigurationProperty("CA")]
        [ConfigurationCollection(typeof(CryptCACollection), AddItemName = "add")]
		public CryptCACollection CA => (CryptCACollection) this["CA"];
	}

	public class EDIDocTypeCfg : ConfigurationElement
	{
		[ConfigurationProperty("type", IsRequired = true, DefaultValue = "")]
		public string DocType
		{
			get => (string)this["type"];
			set { this["type"] = value; }
		}
	}

	public class EDIDocTypeCfgCollection : ConfigurationElementCollection
	{
		/// <summary>
		/// An attribute on the list element itself, alongside its add items.
		/// </summary>
		[ConfigurationProperty("all", IsRequired = false, DefaultValue = false)]
		public bool All
		{
			get => (bool)this["all"];
			set { this["all"] = value; }
		}

		protected override ConfigurationElement CreateNewElement() => new EDIDocTypeCfg();

		protected override object GetElementKey(ConfigurationElement element) => ((EDIDocTypeCfg)element).DocType;

		/// <summary>
		/// BaseAdd identifies the new entry by DocType, the key given by GetElementKey.
		/// </summary>
		public void Add(string docType)
		{
			var elm = new EDIDocTypeCfg { DocType = docType };
			BaseAdd(elm);
		}

		public void Clear()
		{
			BaseClear();
		}

		/// <summary>
		/// Mono writes a list's items but not the list's own attribute, and its copy for writing
		/// lacks it: the copy takes it here and it is written before the items.
		/// </summary>
		protected override void Unmerge(ConfigurationElement sourceElement, ConfigurationElement parentElement, ConfigurationSaveMode saveMode)
		{
			base.Unmerge(sourceElement, parentElement, saveMode);
			All = ((EDIDocTypeCfgCollection)sourceElement).All;
		}

		protected override bool SerializeElement(XmlWriter writer, bool serializeCollectionKey)
		{
			// Writes the attribute only on Mono, only for a real writer and not when serializing
			// the collection key; with a null writer the base call only reports whether there is
			// content to write.
			if (writer != null && !serializeCollectionKey && All && Type.GetType("Mono.Runtime") != null)
				writer.WriteAttributeString("all", "true");
			// Reporting true whenever All is set keeps the element from being treated as empty on
			// save, even when the list has no items.
			return base.SerializeElement(writer, serializeCollectionKey) || All;
		}
	}

	/// <summary>
	/// Three separate lists of document types, each with its own All flag.
	/// </summary>
	public class EDIDocTypeConfig : ConfigurationSection
	{
		[ConfigurationProperty("ECOM")]
		[ConfigurationCollection(typeof(EDIDocTypeCfgCollection), AddItemName = "add")]
		public EDIDocTypeCfgCollection ECOM => (EDIDocTypeCfgCollection) this["ECOM"];

		[ConfigurationProperty("COMDOC")]
		[ConfigurationCollection(typeof(EDIDocTypeCfgCollection), AddItemName = "add")]
		public EDIDocTypeCfgCollection COMDOC => (EDIDocTypeCfgCollection) this["COMDOC"];

		[ConfigurationProperty("MEDOC")]
		[ConfigurationCollection(typeof(EDIDocTypeCfgCollection), AddItemName = "add")]
		public EDIDocTypeCfgCollection MEDOC => (EDIDocTypeCfgCollection) this["MEDOC"];
	}

	public class FolderXchgConfig : ConfigurationSection
	{
		[ConfigurationProperty("numInThreads", IsRequired = false, DefaultValue = 8)]
		public int NumInThreads
		{
			// Clamped to 1..64 on read only; the stored value is left as is, so 0 reads as 1 and
			// 100 reads as 64.
			get
			{
				var v = (int)this["numInThreads"];
				if (v < 1) return 1;
				if (v > 64) return 64;
				return v;
			}
			set { this["numInThreads"] = value; }
		}

		[ConfigurationProperty("numOutThreads", IsRequired = false, DefaultValue = 8)]
		public int NumOutThreads
		{
			get
			{
				var v = (int)this["numOutThreads"];
				if (v < 1) return 1;
				if (v > 64) return 64;
				return v;
			}
			set { this["numOutThreads"] = value; }
		}

		[ConfigurationProperty("incoming", IsRequired = false, DefaultValue = "incoming")]
		public string Incoming
		{
			get
			{
				// The default incoming is relative, so it reads as the incoming folder under the
				// base directory.
				var v = (string) this["incoming"];
				if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
					v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
				return v;
			}
			set { this["incoming"] = value; }
		}

		[ConfigurationProperty("outgoing", IsRequired = false, DefaultValue = "outgoing")]
		public string Outgoing
		{
			get
			{
				// Resolved the same way as Incoming; the default reads as the outgoing folder
				// under the base directory.
				var v = (string) this["outgoing"];
				if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
					v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
				return v;
			}
			set { this["outgoing"] = value; }
		}

		[ConfigurationProperty("storeSigned", IsRequired = false, DefaultValue = false)]
		public bool StoreSigned
		{
			get => (bool) this["storeSigned"];
			set { this["storeSigned"] = value; }
		}

		/// <summary>
		/// Per-firm entries, each with its own list of certificate and key pairs.
		/// </summary>
		[ConfigurationProperty("firms")]
		[ConfigurationCollection(typeof(AutoRcvFirmCfgCollection), AddItemName = "add")]
		public AutoRcvFirmCfgCollection Firms => (AutoRcvFirmCfgCollection) this["firms"];
	}

	public class AutoRcvFirmConfig : ConfigurationElement
	{
		[ConfigurationProperty("edrpou", IsRequired = true, DefaultValue = "")]
		public string EDRPOU
		{
			get => (string)this["edrpou"];
			set { this["edrpou"] = value; }
		}

		[ConfigurationProperty("dept", IsRequired = false, DefaultValue = "")]
		public string Dept
		{
			get => (string)this["dept"];
			set { this["dept"] = value; }
		}

		[ConfigurationProperty("autoSign", IsRequired = false, DefaultValue = false)]
		public bool AutoSign
		{
			get => (bool)this["autoSign"];
			set { this["autoSign"] = value; }
		}

		[ConfigurationProperty("keys")]
		[ConfigurationCollection(typeof(CertKeyCfgCollection), AddItemName = "add")]
		public CertKeyCfgCollection Keys => (CertKeyCfgCollection) this["keys"];
	}

	public class AutoRcvFirmCfgCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement() => new AutoRcvFirmConfig();
		/// <summary>
		/// The key joins EDRPOU and Dept with @, so one EDRPOU may appear once per Dept: 123 with
		/// dept A gives 123@A, and an empty Dept gives 123@.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element) => ((AutoRcvFirmConfig) element).EDRPOU + "@" + ((AutoRcvFirmConfig) element).Dept;
	}

	/// <summary>
	/// Unlike the section classes, the certificate and key caches here belong to each instance, and
	/// each instance locks on itself.
	/// </summary>
	public class CertKeyConfig : ConfigurationElement
	{
		byte[] _Cert = null;
		byte[] _Sk = null;

		[ConfigurationProperty("certificate", IsRequired = false, DefaultValue = "")]
		public string Certificate
		{
			get
			{
				var v = (string)this["certificate"];
				if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
					v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
				return v;
			}
			set { this["certificate"] = value; }
		}

		[ConfigurationProperty("key", IsRequired = false, DefaultValue = "")]
		public string Key
		{
			get {
				var v = (string)this["key"];
				if (!string.IsNullOrEmpty(v) && !Path.IsPathRooted(v))
					v = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, v);
				return v;
			}
			set { this["key"] = value; }
		}

		[ConfigurationProperty("password", IsRequired = false, DefaultValue = "")]
		public string Password
		{
			get => (string)this["password"];
			set { this["password"] = value; }
		}

		public byte[] Cert
		{
			get
			{
				// Loaded once per instance under the lock; a failed read caches nothing, so a
				// later read tries again.
				if (_Cert == null)
					lock (this)
						if (_Cert == null)
							_Cert = File.ReadAllBytes(Certificate);
				return _Cert;
			}
		}

		public byte[] Sk
		{
			get
			{
				// Same lazy load as Cert, for the file named by Key.
				if (_Sk == null)
					lock (this)
						if (_Sk == null)
							_Sk = File.ReadAllBytes(Key);
				return _Sk;
			}
		}
	}

	public class CertKeyCfgCollection : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement() => new CertKeyConfig();
		/// <summary>
		/// Entries are keyed by the resolved certificate path, so a relative and an absolute path
		/// to the same file give the same key.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element) => ((CertKeyConfig)element).Certificate;
	}

}
