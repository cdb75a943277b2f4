/*
 * Request with an Edrpou code that always passes validation, and a response carrying a string
 * array Items.
 */
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
  public class CallPtnCertsApiReq : ModelBase
  {
    public string Edrpou { get; set; }

    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

  public class CallPtnCertsApiResp : ResponseBase
  {
    public string[] Items { get; set; }
  }
}
