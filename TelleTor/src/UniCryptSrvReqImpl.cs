/*
 * Implements IUniCryptSrvReq by sending OCSP, timestamp and CMP certificate requests to FdMainApi
 * as CryptSrv request models, always with a null first argument. The response fields are copied to
 * the out parameters and the int Result is returned unchanged, so success and failure are judged
 * by the caller.
 */
using LibEdi;

namespace TelleTor
{
    class UniCryptSrvReqImpl: IUniCryptSrvReq
    {
        public int CTX_RequestOCSP(byte[] targetCert, out byte[] response, out CtxUaOcspBasicResponseInfo responseInfo, out CtxUaOcspCertInfo certInfo, out int WSAResponse, string host, int port, int timeout)
        {
            // Host, port and timeout are forwarded as given, so any default for them must be set
            // by the caller.
            var resp = FdMainApi.CTX_RequestOCSP(null, new LibEdi.Service.Models.CryptSrv.CSRequestOCSPReq { TargetCert = targetCert, Host = host, Port = port, Timeout = timeout });
            response = resp.Response;
            responseInfo = resp.ResponseInfo;
            certInfo = resp.CertInfo;
            // WSAResponse is copied straight from the response, so it is exactly what the far side
            // reported.
            WSAResponse = resp.WSAResponse;
            return resp.Result;
        }

        public int CTX_RequestTimestampExt(byte[] request, out byte[] timestamp, out int WSAResponse, string host, ushort port, int timeout)
        {
            LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtResp resp =
                FdMainApi.CTX_RequestTimestampExt(null,
                    new LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtReq() { Request = request, Host = host, Port = port, Timeout = timeout});
            timestamp = resp.Timestamp;
            WSAResponse = resp.WSAResponse;
            return resp.Result;
        }

        public int RequestCMP(long userId, string keyId, string cmpHost, int cmpPort, out byte[] cert)
        {
            var resp = FdMainApi.RequestCMP(null, new LibEdi.Service.Models.CryptSrv.CSRequestCMPReq {UserId = userId, KeyId = keyId, CmpHost = cmpHost, CmpPort = cmpPort });
            // cert is assigned even when Result shows a failure.
            cert = resp.Cert;
            return resp.Result;
        }
    }
}
