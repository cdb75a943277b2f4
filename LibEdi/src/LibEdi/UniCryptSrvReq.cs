using System.Collections.Generic;

namespace LibEdi
{
  /// <summary>
  /// The CA servers named in the crypt section of the config (crypt/CA entries).
  /// </summary>
  public static class UniCryptSrvReq
  {
    public class TSPHost
    {
      public string Host;
      public ushort Port;
    }

    /// <summary>
    /// The timestamp server of the CA with library number nmr as host (with path) and port.
    /// Returns 0, or 1 when no such CA names one; host and port then stay as they were.
    /// </summary>
    public static int GetTSPSERVERData(int nmr, ref string host, ref ushort port)
    {
      foreach (CryptCA ca in Cfg.Crypt.CA)
      {
        if (ca.Num == nmr && !string.IsNullOrEmpty(ca.TSP))
        {
          UniCryptWrapper.HostByUrl(ca.TSP, out host, out var p);
          port = (ushort)p;
          return 0;
        }
      }
      return 1;
    }

    /// <summary>
    /// The timestamp servers of all CAs, in config order, each once.
    /// </summary>
    public static List<TSPHost> GetTSHosts()
    {
      var res = new List<TSPHost>();
      foreach (CryptCA ca in Cfg.Crypt.CA)
      {
        if (string.IsNullOrEmpty(ca.TSP))
          continue;
        UniCryptWrapper.HostByUrl(ca.TSP, out var host, out var port);
        if (!res.Exists(h => h.Host == host && h.Port == port))
          res.Add(new TSPHost { Host = host, Port = (ushort)port });
      }
      return res;
    }
  }
}
