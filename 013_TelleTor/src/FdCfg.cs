/*
 * Reads the main service address and local port from the lannotec.exe.config file beside the
 * assembly, and writes them back into that file. Get builds a single shared instance on its first
 * call and returns that cached instance afterwards, so later edits to the file are not picked up
 * by Get. Values missing from the file keep the defaults "localhost" and 20000. Save reloads the
 * file from disk, creates any missing sections and replaces both settings.
 */
using System;
using System.IO;
using System.Xml;

namespace TelleTor
{
    /// <summary>
    /// Настрйоки для lannotec
    /// </summary>
    public class FdCfg
    {
        /// <summary>
        /// Shared instance filled by the first Get call and returned by every later call.
        /// </summary>
        private static FdCfg _Cfg;

        /// <summary>
        /// Текущие настройки
        /// </summary>
        public static FdCfg Get(string appPath = null)
        {
            if (_Cfg == null)
            {
                _Cfg = new FdCfg();
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(Path.GetDirectoryName(typeof(FdCfg).Assembly.Location), "lannotec.exe.config"));
                XmlNode settings = doc.SelectSingleNode("/configuration/applicationSettings/LannoTec.Properties.Settings");
                XmlNode val = settings?.SelectSingleNode("setting[@name=\"mainService\"]/value");
                // An empty or missing value leaves MainService at its default of "localhost".
                if (!string.IsNullOrEmpty(val?.FirstChild?.Value))
                {
                    _Cfg.MainService = val.FirstChild.Value;
                }
                val = settings?.SelectSingleNode("setting[@name=\"localPort\"]/value");
                // A value that does not parse as an integer, such as "abc", leaves LocalPort at
                // 20000.
                if (!string.IsNullOrEmpty(val?.FirstChild?.Value) && int.TryParse(val.FirstChild.Value, out var port))
                {
                    _Cfg.LocalPort = port;
                }
            }
            return _Cfg;
        }

        /// <summary>
        /// Сохранить настройки
        /// </summary>
        public void Save()
        {
            // Finds the setting with the given name, or appends a new one, then clears all of its
            // attributes and children and rebuilds it with name, serializeAs="String" and a single
            // value text node.
            XmlNode SetSettings(XmlNode parNode, string name, string value)
            {
                XmlNode node = parNode.SelectSingleNode("setting[@name=\"" + name + "\"]");
                if (node == null)
                {
                    node = parNode.OwnerDocument.CreateElement("setting");
                    parNode.AppendChild(node);
                }
                // RemoveAll drops the old name attribute and value, so both are added again below.
                node.RemoveAll();
                XmlAttribute attr = parNode.OwnerDocument.CreateAttribute("name");
                attr.Value = name;
                node.Attributes.Append(attr);
                attr = parNode.OwnerDocument.CreateAttribute("serializeAs");
                attr.Value = "String";
                node.Attributes.Append(attr);
                XmlElement val = parNode.OwnerDocument.CreateElement("value");
                node.AppendChild(val);
                val.AppendChild(parNode.OwnerDocument.CreateTextNode(value));
                return node;
            }

            string path = Path.Combine(Path.GetDirectoryName(typeof(FdCfg).Assembly.Location), "lannotec.exe.config");
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode root = doc.SelectSingleNode("/configuration");
            // A file with no configuration root is left untouched and nothing is saved.
            if (root == null)
            {
                return;
            }
            XmlNode appSettings = root.SelectSingleNode("applicationSettings");
            if (appSettings == null)
            {
                appSettings = doc.CreateElement("applicationSettings");
                root.AppendChild(appSettings);
            }
            root = appSettings.SelectSingleNode("LannoTec.Properties.Settings");
            if (root == null)
            {
                root = doc.CreateElement("LannoTec.Properties.Settings");
                appSettings.AppendChild(root);
            }
            SetSettings(root, "mainService", MainService);
            SetSettings(root, "localPort", LocalPort.ToString());
            // Writes back to the same path Get reads from, so the next process to call Get sees
            // these values.
            doc.Save(path);
        }

        private string _MainService = "localhost";

        /// <summary>
        /// Основной сервер
        /// </summary>
        public string MainService 
        { 
            get => _MainService;
            set
            {
                if (!string.IsNullOrEmpty(value) && value.EndsWith("/"))
                {
                    value = value.Remove(value.Length - 1);
                }
                _MainService = value;
            }
        }

        /// <summary>
        /// Локальный порт
        /// </summary>
        public int LocalPort { get; set; } = 20000;

    }
}
