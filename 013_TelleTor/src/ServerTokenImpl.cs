/*
 * Implements IServerToken by delegating each token and crypto operation to the FdMainApi method of
 * the same name, so signing, encryption and key enumeration run outside this class. All methods
 * but Dongles_EnumTokens copy their inputs into an ST-prefixed request object, pass null as the
 * first argument and write the response buffers into the out parameters. Every method returns the
 * integer Result code. ServiceMain.InitCrypt installs an instance as UniCryptWrapper.ServerToken,
 * so calls made through that wrapper end up here.
 */
using System.Collections.Generic;
using Edi.Models;
using LibEdi;
using LibEdi.Service.Models.ServerToken;

namespace TelleTor
{
  internal class ServerTokenImpl : IServerToken
  {
    public int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] CertBuf)
    {
      // OutBuf and SenderCertBuf are not sent; they are filled from the response only after the
      // call.
      var res = FdMainApi.CadesDecrypt(null, new STCadesDecryptReq()
      {
        InBuf = InBuf,
        SKBuf = SKBuf,
        Token = token,
        Pwd = Pwd,
        CertBuf = CertBuf
      });
      OutBuf = res.OutBuf;
      SenderCertBuf = res.SenderCertBuf;
      return res.Result;
    }

    public int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd)
    {
      return FdMainApi.CheckSKMatchCert(null, new STCheckSKMatchCertReq()
      {
        Token = token,
        CertBuf = CertBuf,
        Pwd = pwd
      }).Result;
    }

    public int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] senderCertBuf)
    {
      // The parameter order differs from CadesDecrypt. Here certBuf comes before SKBuf, and
      // senderCertBuf is an input rather than an output.
      var res = FdMainApi.CryptDecrypt(null, new STCryptDecryptReq()
      {
        InBuf = InBuf,
        CertBuf = certBuf,
        SKBuf = SKBuf,
        Token = token,
        Pwd = Pwd,
        SenderCertBuf = senderCertBuf
      });
      OutBuf = res.OutBuf;
      return res.Result;
    }

    public int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, UADongleId token, string SenderPwd, bool cadesCrypt)
    {
      var res = FdMainApi.CryptEncrypt(null, new STCryptEncryptReq()
      {
        InBuf = InBuf,
        RcvCertBuf = RcvCertBuf,
        SenderCertBuf = SenderCertBuf,
        SenderSKBuf = SenderSKBuf,
        Token = token,
        SenderPwd = SenderPwd,
        CadesCrypt = cadesCrypt
      });
      OutBuf = res.OutBuf;
      return res.Result;
    }
    /// <summary>
    /// Takes the RcpCerts list instead of a single RcvCertBuf, and places OutBuf after the inputs
    /// rather than second.
    /// </summary>
    public int Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf, UADongleId token, string Pwd, out byte[] OutBuf, bool cadesCrypt)
    {
      var res = FdMainApi.Crypt_MULTI_EncryptStream(null, new STCrypt_MULTI_EncryptStreamReq()
      { 
        InBuf = InBuf,
        RcpCerts = RcpCerts,
        CertSignerBuf = CertSignerBuf,
        SKBuf = SKBuf,
        Token = token,
        Pwd = Pwd,
        CadesCrypt = cadesCrypt
      });
      OutBuf = res.OutBuf;
      return res.Result;
    }

    public int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys)
    {
      var res = FdMainApi.Dongles_EnumTokenKeys(null, new STDongles_EnumTokenKeysReq() { Id = id });
      keys = res.Keys;
      return res.Result;
    }

    public int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
    {
      // There are no arguments to send, so null is passed in place of a request.
      var res = FdMainApi.Dongles_EnumTokens(null, null);
      tokens = res.Tokens;
      return res.Result;
    }

    public int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo)
    {
      var res = FdMainApi.Dongles_GetTokenInfo(null, new STDongles_GetTokenInfoReq() { Id = id });
      tokenInfo = res.TokenInfo;
      return res.Result;
    }

    public int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password, bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
    {
      // Every one of the thirteen inputs is copied into the request, including the nullable
      // allowOtherCSK, which is passed through as it is.
      var res = FdMainApi.MakeSign(null, new STMakeSignReq()
      {
        InBuf = InBuf,
        SKBuf=SKBuf,
        Token=token,
        CertBuf=CertBuf,
        Password=password,
        UseOCSP_TSP=useOCSP_TSP,
        UserId=userId,
        AllowOtherCSK=allowOtherCSK,
        IsCertReq=isCertReq,
        CadesSign=cadesSign,
        InteropMode=interopMode,
        LogErrors=logErrors,
        RequiredOCSPTSP=requiredOCSPTSP,
      });
      OutBuf = res.OutBuf;
      return res.Result; 
    }

    public int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password)
    {
      var res = FdMainApi.MakeSignExt(null, new STMakeSignExtReq()
      {
        InBuf = InBuf,
        SKBuf = SKBuf,
        Token = token,
        CertBuf = CertBuf,
        Password = password
      });
      SignBuf = res.SignBuf;
      return res.Result; 
    }
  }
}
