/*
 * Carries CTX_RequestTimestampExt's inputs, with Port kept as ushort to match it; Validate always
 * returns true.
 */
using Edi.Models;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestTimestampExtReq : ModelBase
  {
    public byte[]   Request { get; set; }
    public string   Host { get; set; }
    public ushort   Port { get; set; }
    public int      Timeout { get; set; }

    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

}
