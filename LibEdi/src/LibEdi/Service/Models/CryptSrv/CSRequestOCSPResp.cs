/*
 * Carries CTX_RequestOCSP's outputs: the int result, the raw response bytes, the response and
 * certificate info, and WSAResponse.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.CryptSrv
{
  public class CSRequestOCSPResp : ResponseBase
  {
    public int                        Result { get; set; }
    public byte[]                     Response { get; set; }
    public CtxUaOcspBasicResponseInfo ResponseInfo { get; set; }
    public CtxUaOcspCertInfo          CertInfo { get; set; }
    public int                        WSAResponse { get; set; }
  }
}
