/*
 * Carries CTX_RequestTimestampExt's int result, timestamp bytes and WSAResponse.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestTimestampExtResp : ResponseBase
  {
    public int      Result { get; set; }
    public byte[]   Timestamp { get; set; }
    public int      WSAResponse { get; set; }
  }
}
