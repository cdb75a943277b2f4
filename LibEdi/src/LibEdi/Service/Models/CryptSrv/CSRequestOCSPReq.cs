/*
 * Carries CTX_RequestOCSP's inputs: target certificate, host, port and timeout. Validate accepts
 * every instance with a null errStr.
 */
using Edi.Models;
using LibEdi;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestOCSPReq : ModelBase
  {
    public byte[]   TargetCert { get; set; }
    public string   Host { get; set; }
    public int      Port { get; set; }
    public int      Timeout { get; set; }

    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

}
