using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;

using System.Runtime.InteropServices;

namespace LannoTec
{
  internal class UpdaterServerConfigs
  {
    public string Host { get; set; }
    public int Port { get; set; }
    public bool Ssl { get; set; }

    public string Url
    {
      get
      {
        string proto = this.Ssl ? "https://" : "http://", 
          server = this.Host,
          port = ((this.Ssl && this.Port == 443) || (!this.Ssl && this.Port == 80)) ? "" : ":" + this.Port;
        return proto + server + port;
      }
    }
  }


  internal static class UpdaterConfig
  {
    /// <summary>
    /// Gets connected to a remote resource name.
    /// </summary>
    /// <param name="localName">The device name of the local device.</param>
    /// <param name="remoteName">The remote name of the network resource being connected to.</param>
    /// <param name="length">The length, in characters, of the buffer <paramref name="remoteName"/>. If the function fails because the buffer is too small, this variable receives the required buffer size.</param>
    /// <returns>Zero if the function succeeds, otherwise an error code.</returns>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName, [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder remoteName, ref int length);

    public static UpdaterServerConfigs LoadServer(string path)
    {
      UpdaterServerConfigs cfg = new UpdaterServerConfigs();

      string fname = Path.Combine(path, "edi.exe.config");
      ParseServerConfig(fname, cfg);

      if (string.IsNullOrEmpty(cfg.Host))
      {
        cfg.Host = GetServerFromDrive(path);
      }

      if (string.IsNullOrEmpty(cfg.Host))
      {
        cfg.Host = "localhost";
      }

      return cfg;
    }


    private static void ParseServerConfig(string fname, UpdaterServerConfigs cfg)
    {
      XmlDocument doc = new XmlDocument();
      doc.Load(fname);

      XmlNode node = doc.SelectSingleNode("/configuration/server");

      if (node == null)
      {
        string modifiedFile = Path.Combine(Path.GetDirectoryName(fname), "config\\UserSettings.cfg");
        if (File.Exists(modifiedFile))
        {
          doc.Load(modifiedFile);
          node = doc.SelectSingleNode("/configuration/server");
        }
      }

      //host
      XmlNode attr = node?.Attributes?.GetNamedItem("host");
      cfg.Host = attr?.Value;
      if (cfg.Host == "*" || cfg.Host == "+")
      {
        cfg.Host = null;
      }
      //port
      attr = node?.Attributes?.GetNamedItem("port");
      int port;
      if (int.TryParse(attr?.Value, out port) && port != 0)
      {
        cfg.Port = port;
      }
      else
      {
        cfg.Port = 9080;
      }
      //certificate
      attr = node?.Attributes?.GetNamedItem("certificate");
      cfg.Ssl = !string.IsNullOrEmpty(attr?.Value);
    }

    private static string GetServerFromDrive(string path)
    {
      if (path.IndexOf(':') != 1)
      {
        return null;
      }
      StringBuilder sb = new StringBuilder(512);
      int size = sb.Capacity;
      int r = WNetGetConnection(path.Substring(0, 2), sb, ref size);
      if (r != 0)
      {
        return null;
      }
      return new string(sb.ToString().SkipWhile(c => c == '\\').TakeWhile(c => c != '\\').ToArray());
    }

  }
}
