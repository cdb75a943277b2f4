/*
 * Carries RequestCMP's inputs; Validate accepts every instance, returning true with a null errStr.
 */
using Edi.Models;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestCMPReq : ModelBase
  {
    public long UserId { get; set; }
    public string KeyId { get; set; }
    public string CmpHost { get; set; }
    public int CmpPort { get; set; }

    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

}
