/*
 * Implements IUniCryptSrvReq by forwarding OCSP and timestamp requests to FdMainApi, with null as
 * the first argument. Host, port and timeout travel in the request. The response data and
 * WSAResponse come back through out parameters, and Result is the return value.
 * ServiceMain.InitCrypt installs an instance as UniCryptWrapper.CryptSrvReq.
 */
using Edi.Models;
using LibEdi;
using LibEdi.Service.Models.CryptSrv;

namespace TelleTor
{
  internal class UniCryptSrvReqImpl : IUniCryptSrvReq
  {
    public int CTX_RequestOCSP(byte[] targetCert, out byte[] response, out CtxUaOcspBasicResponseInfo responseInfo, out CtxUaOcspCertInfo certInfo, out int WSAResponse, string host, int port, int timeout)
    {
      var res = FdMainApi.CTX_RequestOCSP(null, new CSRequestOCSPReq()
      {
        TargetCert=targetCert,
        Host=host,
        Port=port,
        Timeout=timeout
      });
      response = res.Response;
      responseInfo = res.ResponseInfo;
      certInfo = res.CertInfo;
      WSAResponse = res.WSAResponse;
      return res.Result;
    }

    public int CTX_RequestTimestampExt(byte[] request, out byte[] timestamp, out int WSAResponse, string host, ushort port, int timeout)
    {
      var res = FdMainApi.CTX_RequestTimestampExt(null, new CSRequestTimestampExtReq()
      {
        Request=request,
        Host=host,
        Port=port,
        Timeout=timeout,
      });
      timestamp = res.Timestamp;
      WSAResponse = res.WSAResponse;
      return res.Result;
    }
  }
}
