/*
 * Token-backed signing and encryption contract. Methods report an int result and put their outputs
 * in out parameters. A key is given either as an SKBuf buffer or as a UADongleId token plus
 * password. The enumeration calls list tokens and their keys, so a caller can pick a UADongleId
 * before signing or decrypting.
 */
namespace LibEdi
{
  public interface IServerToken
  {
    int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens);
    int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys);
    /// <summary>
    /// The flags choose OCSP/TSP use and whether it is required, CAdES format, certificate-request
    /// mode, interop mode and error logging.
    /// </summary>
    int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP);
    int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password);
    int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, UADongleId token, string SenderPwd, bool cadesCrypt);
    int Crypt_MULTI_EncryptStream(byte[] InBuf, System.Collections.Generic.List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf, UADongleId token, string Pwd, out byte[] OutBuf, bool cadesCrypt);
    int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] senderCertBuf);
    int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd);
    int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] CertBuf);
    int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo);
    bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId);
  }
}
