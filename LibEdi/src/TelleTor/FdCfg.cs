/*
 * Reads and writes the client's connection settings in EDICLIENT.exe.config, under
 * configuration/applicationSettings/EdiClient.Properties.Settings. Get builds one shared instance
 * on its first call and fills it from the file. Any setting that is absent, empty or unparsable
 * keeps its default. Later calls return the cached instance until Reset clears it. Save reopens
 * the file, adds the settings sections if missing, rewrites three settings and saves. Both look
 * for the file in the given directory first, then in its EDICLIENT subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace TelleTor {
    public class FdCfg {
        public static String LocalHttpPath {
            get; set;
        }

        /// <summary>
        /// Drops the cached instance so the next Get reads the file again; an instance a caller
        /// already holds keeps its values.
        /// </summary>
        public static void Reset() {
            _Cfg = null;
        }

        /// <summary>
        /// appPath is used only on the call that builds the instance; once it is cached, later
        /// arguments are ignored.
        /// </summary>
        public static FdCfg Get(String appPath = null) {
            if (_Cfg == null) {
                _Cfg = new FdCfg();
                XmlDocument xd = new XmlDocument();

                if (appPath == null) {
                    appPath = System.AppDomain.CurrentDomain.BaseDirectory;
                }
                // The file beside the program is preferred, otherwise the EDICLIENT subfolder is
                // tried; if neither exists, Load fails for the missing file.
                String fName = Path.Combine(appPath, "EDICLIENT.exe.config");
                if (!File.Exists(fName)) {
                    fName = Path.Combine(appPath, "EDICLIENT", "EDICLIENT.exe.config");
                }
                xd.Load(fName);
                // <EdiClient.Properties.Settings>
                XmlNode ecpsNode = xd.SelectSingleNode(@"/configuration/applicationSettings/EdiClient.Properties.Settings");

                // When the settings section is missing, ecpsNode is null, every lookup below
                // yields null and all defaults stay.
                XmlNode node = ecpsNode?.SelectSingleNode(@"setting[@name=""mainService""]/value");
                if (!string.IsNullOrEmpty(node?.FirstChild?.Value)) {
                    _Cfg.MainService = node.FirstChild.Value;
                }
                node = ecpsNode?.SelectSingleNode(@"setting[@name=""localPort""]/value");
                // A value that is not an integer, such as "20k", is skipped and LocalPort stays
                // 20000.
                if (!string.IsNullOrEmpty(node?.FirstChild?.Value) &&
                    Int32.TryParse(node.FirstChild.Value, out Int32 localPort)) {
                    _Cfg.LocalPort = localPort;
                }
                node = ecpsNode?.SelectSingleNode(@"setting[@name=""mainTimeout""]/value");
                if (!string.IsNullOrEmpty(node?.FirstChild?.Value) &&
                Int32.TryParse(node.FirstChild.Value, out Int32 timeout)) {
                    _Cfg.MainTimeout = timeout;
                }
                node = ecpsNode?.SelectSingleNode(@"setting[@name=""appendUserName""]/value");
                // Boolean.TryParse accepts "true" or "false" in any letter case, so "True" written
                // by Save reads back.
                if (!string.IsNullOrEmpty(node?.FirstChild?.Value) &&
                    Boolean.TryParse(node.FirstChild.Value, out Boolean appendUserName)) {
                    _Cfg.AppendUserName = appendUserName;
                }
            }

            return _Cfg;
        }

        /// <summary>
        /// Without a directory, the folder of the assembly holding FdCfg is used, which can differ
        /// from the AppDomain base directory that Get uses.
        /// </summary>
        public void Save(String fdCfgDir = null) {
            if (fdCfgDir == null) {
                fdCfgDir = Path.GetDirectoryName(typeof(FdCfg).Assembly.Location);
            }
            String fName = Path.Combine(fdCfgDir, "EDICLIENT.exe.config");
            if (!File.Exists(fName)) {
                fName = Path.Combine(fdCfgDir, "EDICLIENT", "EDICLIENT.exe.config");
            }
            XmlDocument xd = new XmlDocument();
            xd.Load(fName);
            // <configuration>
            XmlNode confNode = xd.SelectSingleNode(@"/configuration");
            // A file without a configuration root is left unchanged and not saved.
            if (confNode == null) {
                return;
            }
            // <applicationSettings>
            XmlNode appSetsNode = confNode.SelectSingleNode(@"applicationSettings");
            if (appSetsNode == null) {
                appSetsNode = xd.CreateElement("applicationSettings");
                confNode.AppendChild(appSetsNode);
            }
            // <EdiClient.Properties.Settings>
            confNode = appSetsNode.SelectSingleNode(@"EdiClient.Properties.Settings");
            if (confNode == null) {
                confNode = xd.CreateElement("EdiClient.Properties.Settings");
                appSetsNode.AppendChild(confNode);
            }
            // Only these three settings are written; the numbers and flags go out through
            // ToString, e.g. "20000" and "True", which Get parses back.
            SetSettings(confNode, "mainService", MainService);
            SetSettings(confNode, "localPort", LocalPort.ToString());
            SetSettings(confNode, "appendUserName", AppendUserName.ToString());
            xd.Save(fName);

            // Finds the setting by its name attribute or appends a new one. RemoveAll then clears
            // its old attributes and children, so it ends up with exactly name,
            // serializeAs="String" and one value child holding the text.
            XmlNode SetSettings(XmlNode parNode, String name, String value) {
                XmlNode res = parNode.SelectSingleNode($"setting[@name=\"{name}\"]");
                if (res == null) {
                    res = parNode.OwnerDocument.CreateElement("setting");
                    parNode.AppendChild(res);
                }
                res.RemoveAll();
                XmlAttribute attr = parNode.OwnerDocument.CreateAttribute("name");
                attr.Value = name;
                res.Attributes.Append(attr);
                attr = parNode.OwnerDocument.CreateAttribute("serializeAs");
                attr.Value = "String";
                res.Attributes.Append(attr);
                XmlElement val = parNode.OwnerDocument.CreateElement("value");
                res.AppendChild(val);
                val.AppendChild(parNode.OwnerDocument.CreateTextNode(value));

                return res;
            }
        }

        private static FdCfg _Cfg;
        private String _MainService = "localhost";
        public String MainService {
            get => _MainService;
            set {
                if (!String.IsNullOrEmpty(value) && value.EndsWith("/")) {
                    value = value.Remove(value.Length - 1);
                }
                _MainService = value;
            }
        }
        /// <summary>
        /// Defaults stay in effect when the file lacks the setting.
        /// </summary>
        public Int32 LocalPort { get; set; } = 20000;
        public Int32 MainTimeout { get; set; } = 30;
        public Boolean AppendUserName { get; set; }
    }
}
