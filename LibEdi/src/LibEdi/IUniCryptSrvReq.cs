/*
 * Network requests for OCSP status, timestamps and CMP certificates, each returning an int with
 * results in out parameters; the CryptSrv models mirror these parameters.
 */
namespace LibEdi
{
  public interface IUniCryptSrvReq
  {
    int CTX_RequestOCSP(byte[] targetCert, out byte[] response, out CtxUaOcspBasicResponseInfo responseInfo, out CtxUaOcspCertInfo certInfo, out int WSAResponse, string host, int port, int timeout);
    int CTX_RequestTimestampExt(byte[] request, out byte[] timestamp, out int WSAResponse, string host, ushort port, int timeout);
    int RequestCMP(long userId, string keyId, string cmpHost, int cmpPort, out byte[] cert);
  }
}
