/*
 * Carries RequestCMP's int result and certificate bytes.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestCMPResp : ResponseBase
  {
    public int     Result { get; set; }
    public byte[]  Cert { get; set; }
  }
}
