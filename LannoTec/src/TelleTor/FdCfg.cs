/*
 * Reads and writes the client settings file EDICLIENT.exe.config. Get parses it once into a static
 * cached instance; Reset drops that cache so the next Get reads the file again. Save writes the
 * instance's values back into the file, creating missing sections as needed. Both look first in
 * the given directory and then in its EDICLIENT subfolder. LocalHttpPath is a separate static
 * value set by the caller and not stored in the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

using LannoTec;

namespace TelleTor
{
  /// <summary>
  /// Настройки клиенских приложений
  /// </summary>
  public class FdCfg
  {
    private static FdCfg _Cfg;
    /// <summary>
    /// Get|Set
    /// </summary>
    public static string LocalHttpPath { get; set; }

    public static void Reset()
    {
      _Cfg = null;
    }
    /// <summary>
    /// Открыть/получить уже открытые настройки приложения (EDICLIENT.exe.config)
    /// </summary>
    /// <param name="appPath">Путь к директории запуска клиента</param>
    public static FdCfg Get(string appPath = null)
    {
      // Only the first call reads the file; later calls return the cached instance and ignore
      // appPath.
      if (_Cfg == null)
      {
        _Cfg = new FdCfg();

        XmlDocument cfg = new XmlDocument();
        if(appPath == null)
        {
          appPath = AppDomain.CurrentDomain.BaseDirectory;
        }
        string fileName = Path.Combine(appPath, "EDICLIENT.exe.config");
        if (!File.Exists(fileName))
        {
          // Falls back to the EDICLIENT subfolder of appPath when the file is not directly in it;
          // Load then throws if neither file exists.
          fileName = Path.Combine(appPath, "EDICLIENT\\EDICLIENT.exe.config");
        }
        cfg.Load(fileName);

        XmlNode setDef = cfg.SelectSingleNode("/configuration/applicationSettings/EdiClient.Properties.Settings"), param;
        // Each setting's text is the first child of its value element; a missing section, setting
        // or empty value leaves the property's default.
        param = setDef?.SelectSingleNode("setting[@name=\"mainService\"]/value"); 
        if (!string.IsNullOrEmpty(param?.FirstChild?.Value))
        {
          _Cfg.MainService = param.FirstChild.Value;
        }
        param = setDef?.SelectSingleNode("setting[@name=\"localPort\"]/value");
        int iValue;
        // Text that does not parse as an integer keeps the default, 20000 for LocalPort and 30 for
        // MainTimeout.
        if (!string.IsNullOrEmpty(param?.FirstChild?.Value) && int.TryParse(param.FirstChild.Value, out iValue))
        {
          _Cfg.LocalPort = iValue;
        }
        param = setDef?.SelectSingleNode("setting[@name=\"mainTimeout\"]/value");
        if (!string.IsNullOrEmpty(param?.FirstChild?.Value) && int.TryParse(param.FirstChild.Value, out iValue))
        {
          _Cfg.MainTimeout = iValue;
        }
        param = setDef?.SelectSingleNode("setting[@name=\"appendUserName\"]/value");
        bool bValue;
        if (!string.IsNullOrEmpty(param?.FirstChild?.Value) && bool.TryParse(param.FirstChild.Value, out bValue))
        {
          _Cfg.AppendUserName = bValue;
        }
      }
      return _Cfg;
    }

    /// <summary>
    /// Сохранить настройки приложения (EDICLIENT.exe.config)
    /// </summary>
    /// <param name="fdCfgDir">Путь к директории с фалом EDICLIENT.exe.config. Если не задан, то путь к сборке с этим классом</param>
    public void Save(string fdCfgDir = null)
    {
      if (fdCfgDir == null)
      {
        // Without an argument the file is looked for beside the assembly that holds FdCfg.
        fdCfgDir = Path.GetDirectoryName(typeof(FdCfg).Assembly.Location);
      }
      string fileName = Path.Combine(fdCfgDir, "EDICLIENT.exe.config");
      if (!File.Exists(fileName))
      {
        fileName = Path.Combine(fdCfgDir, "EDICLIENT\\EDICLIENT.exe.config");
      }
      XmlDocument cfg = new XmlDocument();

      cfg.Load(fileName);

      XmlNode root = cfg.SelectSingleNode("/configuration");
      // A file without a configuration root is left unwritten.
      if (root == null)
      {
        //неправильный конфигурационный файл
        return;
      }
      XmlNode appSettings = root.SelectSingleNode("applicationSettings");
      if (appSettings == null)
      {
        appSettings = cfg.CreateElement("applicationSettings");
        root.AppendChild(appSettings);
      }
      root = appSettings.SelectSingleNode("EdiClient.Properties.Settings");
      if(root == null)
      {
        root = cfg.CreateElement("EdiClient.Properties.Settings");
        appSettings.AppendChild(root);
      }
      // Only mainService, localPort and appendUserName are written.
      SetSettings(root, "mainService", this.MainService);
      SetSettings(root, "localPort", this.LocalPort.ToString());
      SetSettings(root, "appendUserName", this.AppendUserName.ToString());

      cfg.Save(fileName);
    }

    private static XmlNode SetSettings(XmlNode parNode, string name, string value)
    {
      XmlNode node = parNode.SelectSingleNode($"setting[@name=\"{name}\"]");
      if (node == null)
      {
        node = parNode.OwnerDocument.CreateElement("setting");
        parNode.AppendChild(node);
      }
      // RemoveAll clears both attributes and children, so an existing setting is rebuilt from
      // scratch with name, serializeAs="String" and one value element.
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

    #region Properties

    private string _MainService = "localhost";

    public string MainService
    {
      get { return _MainService; }
      set
      {
        // A single trailing slash is trimmed: "host/" becomes "host", while "host//" becomes
        // "host/".
        if (!string.IsNullOrEmpty(value) && value.EndsWith("/"))
        {
          value = value.Remove(value.Length - 1);
        }
        _MainService = value;
      }
    }

    public int LocalPort { get; set; } = 20000;

    public int MainTimeout { get; set; } = 30;

    public bool AppendUserName { get; set; } = false;



    #endregion

  }
}
