/*
 * Exposes UniCryptWrapper signing, encryption, decryption and token (dongle) operations as
 * request/response handlers. Each method unpacks a request DTO, passes its fields by position to
 * the matching static UniCryptWrapper method and stores the returned code, together with any out
 * buffers, in a new response DTO. No method depends on another and none keeps state between calls.
 */
using System.Net;
using LibEdi;
using LibEdi.Service.Models.ServerToken;
using Edi.Models;

namespace Edi
{
  internal static class ServerTokenImpl
  {
    /// <summary>
    /// Passes every signing option through unchanged; OutBuf is copied whatever Result is, so
    /// callers must check Result first.
    /// </summary>
    public static STMakeSignResp MakeSign(MeCallCtx mc, STMakeSignReq req)
    {
      var res = new STMakeSignResp();
      res.Result = UniCryptWrapper.MakeSign(req.InBuf,
                                            out var outBuf,
                                            req.SKBuf,
                                            req.Token,
                                            req.CertBuf,
                                            req.Password,
                                            req.UseOCSP_TSP,
                                            req.UserId,
                                            req.AllowOtherCSK,
                                            req.IsCertReq,
                                            req.CadesSign,
                                            req.InteropMode,
                                            req.LogErrors,
                                            req.RequiredOCSPTSP);
      res.OutBuf = outBuf;
      return res;
    }

    /// <summary>
    /// Signs InBuf with the given key, token, certificate and password, returning the code and
    /// SignBuf.
    /// </summary>
    public static STMakeSignExtResp MakeSignExt(MeCallCtx mc, STMakeSignExtReq req)
    {
      var res = new STMakeSignExtResp();
      res.Result = UniCryptWrapper.MakeSignExt(req.InBuf,
                                               out var signBuf,
                                               req.SKBuf,
                                               req.Token,
                                               req.CertBuf,
                                               req.Password);
      res.SignBuf = signBuf;
      return res;
    }

    /// <summary>
    /// Encrypts for the recipient certificate using the sender's certificate, key, token and
    /// password; CadesCrypt is forwarded as-is.
    /// </summary>
    public static STCryptEncryptResp CryptEncrypt(MeCallCtx mc, STCryptEncryptReq req)
    {
      var res = new STCryptEncryptResp();
      res.Result = UniCryptWrapper.CryptEncrypt(req.InBuf,
                                                out var outBuf,
                                                req.RcvCertBuf,
                                                req.SenderCertBuf,
                                                req.SenderSKBuf,
                                                req.Token,
                                                req.SenderPwd,
                                                req.CadesCrypt);
      res.OutBuf = outBuf;
      return res;
    }

    /// <summary>
    /// Decrypts with the recipient's certificate, key, token and password; the sender certificate
    /// is passed in, not returned.
    /// </summary>
    public static STCryptDecryptResp CryptDecrypt(MeCallCtx mc, STCryptDecryptReq req)
    {
      var res = new STCryptDecryptResp();
      res.Result = UniCryptWrapper.CryptDecrypt(req.InBuf,
                                                out var outBuf,
                                                req.CertBuf,
                                                req.SKBuf,
                                                req.Token,
                                                req.Pwd,
                                                req.SenderCertBuf);
      res.OutBuf = outBuf;
      return res;
    }

    /// <summary>
    /// Unlike CryptDecrypt, the sender certificate is an output here and is copied into the
    /// response next to the decrypted data.
    /// </summary>
    public static STCadesDecryptResp CadesDecrypt(MeCallCtx mc, STCadesDecryptReq req)
    {
      var res = new STCadesDecryptResp();
      res.Result = UniCryptWrapper.CadesDecrypt(req.InBuf,
                                                out var outBuf,
                                                out var senderCertBuf,
                                                req.SKBuf,
                                                req.Token,
                                                req.Pwd,
                                                req.CertBuf);
      res.OutBuf = outBuf;
      res.SenderCertBuf = senderCertBuf;
      return res;
    }

    /// <summary>
    /// Encrypts for several recipient certificates; in this wrapper call the out buffer comes
    /// before CadesCrypt, unlike CryptEncrypt.
    /// </summary>
    public static STCrypt_MULTI_EncryptStreamResp Crypt_MULTI_EncryptStream(MeCallCtx mc, STCrypt_MULTI_EncryptStreamReq req)
    {
      var res = new STCrypt_MULTI_EncryptStreamResp();
      res.Result = UniCryptWrapper.Crypt_MULTI_EncryptStream(req.InBuf,
                                                             req.RcpCerts,
                                                             req.CertSignerBuf,
                                                             req.SKBuf,
                                                             req.Token,
                                                             req.Pwd,
                                                             out var outBuf,
                                                             req.CadesCrypt);
      res.OutBuf = outBuf;
      return res;
    }

    /// <summary>
    /// Checks that the key on the token matches the certificate; only Result is set.
    /// </summary>
    public static STCheckSKMatchCertResp CheckSKMatchCert(MeCallCtx mc, STCheckSKMatchCertReq req)
    {
      var res = new STCheckSKMatchCertResp();
      res.Result = UniCryptWrapper.CheckSKMatchCert(req.Token,
                                                    req.CertBuf,
                                                    req.Pwd);
      return res;
    }

    /// <summary>
    /// Turns the boolean check into a code: true gives NoError, false gives
    /// BASE_IIT_DONGLE_NAMED_KEY_NOT_EXISTS.
    /// </summary>
    public static STResponseBase CallNamedKeyExists(MeCallCtx mc, STNamedKeyExistsReq req)
    {
      var res = new STResponseBase
      {
        Code = UniCryptWrapper.Dongles_NamedKeyExists(req.Token, req.KeyId) ? Errors.NoError : Errors.BASE_IIT_DONGLE_NAMED_KEY_NOT_EXISTS
      };
      return res;
    }

    /// <summary>
    /// Enumerates tokens and ORs a fixed bit into each token's SlotFlags; a null array is returned
    /// untouched, and |= keeps the existing flags, so repeating it changes nothing.
    /// </summary>
    public static STDongles_EnumTokensResp Dongles_EnumTokens(MeCallCtx mc, HttpListenerContext ctx)
    {
      var res = new STDongles_EnumTokensResp();
      res.Result = UniCryptWrapper.Dongles_EnumTokens(out var tokens);
      // Модификация ответа - добавили такой флаг
      if (tokens != null)
        for (int i = 0; i < tokens.Length; i++)
          tokens[i].SlotFlags |= (UADonglesSlotFlags)0x40000000;
      res.Tokens = tokens;
      return res;
    }

    public static STDongles_GetTokenInfoResp Dongles_GetTokenInfo(MeCallCtx mc, STDongles_GetTokenInfoReq req)
    {
      // This instance is replaced by the out argument of Dongles_GetTokenInfo, so its initial
      // value is never returned.
      var tok = new UADonglesTokenInfo();
      var res = new STDongles_GetTokenInfoResp();
      res.Result = UniCryptWrapper.Dongles_GetTokenInfo(req.Id, out tok);
      res.TokenInfo = tok;
      return res;
    }

    /// <summary>
    /// Returns the code and the key list of the token with the given id.
    /// </summary>
    public static STDongles_EnumTokenKeysResp Dongles_EnumTokenKeys(MeCallCtx mc, STDongles_EnumTokenKeysReq req)
    {
      var res = new STDongles_EnumTokenKeysResp();
      res.Result = UniCryptWrapper.Dongles_EnumTokenKeys(req.Id, out var keys);
      res.Keys = keys;
      return res;
    }
  }
}
