/*
 * Implements LibEdi.IServerToken by sending each token and crypto operation to FdMainApi as an ST
 * request model, always with a null first argument. Output buffers and token details come back as
 * out parameters copied from the response. The integer Result is returned unchanged, so its
 * meaning is set by the receiving side, not here. Dongles_NamedKeyExists is the one method that
 * returns a bool, which it takes from the response Code instead of a Result.
 */
using System.Collections.Generic;
using LibEdi;

namespace TelleTor
{
    class ServerTokenImpl: LibEdi.IServerToken
    {
        public int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf,
            UADongleId token, string Pwd, byte[] CertBuf)
        {
            var resp = FdMainApi.CadesDecrypt(null, new LibEdi.Service.Models.ServerToken.STCadesDecryptReq
            {
                InBuf = InBuf,
                SKBuf = SKBuf,
                Token = token,
                Pwd = Pwd,
                CertBuf = CertBuf
            });
            // Both out buffers are assigned whatever the response holds, even when Result reports
            // a failure, so callers must check the return value first.
            OutBuf = resp.OutBuf;
            SenderCertBuf = resp.SenderCertBuf;
            return resp.Result;
        }

        public int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd)
        {
            // Only the token, certificate and password are sent, and the int Result is the sole
            // answer about whether the key matches.
            var resp = FdMainApi.CheckSKMatchCert(null, new LibEdi.Service.Models.ServerToken.STCheckSKMatchCertReq
            {
                Token = token,
                CertBuf = CertBuf,
                Pwd = pwd
            });
            return resp.Result;
        }

        public int CryptDecrypt(byte[] InBuf, out byte[] OutBuf, byte[] certBuf, byte[] SKBuf, UADongleId token,
            string Pwd, byte[] senderCertBuf)
        {
            var resp = FdMainApi.CryptDecrypt(null, new LibEdi.Service.Models.ServerToken.STCryptDecryptReq
            {
                InBuf = InBuf,
                CertBuf = certBuf,
                SKBuf = SKBuf,
                Token = token,
                Pwd = Pwd,
                SenderCertBuf = senderCertBuf
            });
            OutBuf = resp.OutBuf;
            return resp.Result;
        }

        public int CryptEncrypt(byte[] InBuf, out byte[] OutBuf, byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf,
            UADongleId token, string SenderPwd, bool cadesCrypt)
        {
            var resp = FdMainApi.CryptEncrypt(null, new LibEdi.Service.Models.ServerToken.STCryptEncryptReq
            {
                InBuf = InBuf,
                RcvCertBuf = RcvCertBuf,
                SenderCertBuf = SenderCertBuf,
                SenderSKBuf = SenderSKBuf,
                Token = token,
                SenderPwd = SenderPwd,
                CadesCrypt = cadesCrypt
            });
            OutBuf = resp.OutBuf;
            return resp.Result;
        }

        public int Crypt_MULTI_EncryptStream(byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf,
            UADongleId token, string Pwd, out byte[] OutBuf, bool cadesCrypt)
        {
            // The recipient certificate list is placed into the request as given, so an empty or
            // null list reaches the remote call unchanged.
            var resp = FdMainApi.Crypt_MULTI_EncryptStream(null, new LibEdi.Service.Models.ServerToken.STCrypt_MULTI_EncryptStreamReq
            {
                InBuf = InBuf,
                RcpCerts = RcpCerts,
                CertSignerBuf = CertSignerBuf,
                SKBuf = SKBuf,
                Token = token,
                Pwd = Pwd,
                CadesCrypt = cadesCrypt
            });
            OutBuf = resp.OutBuf;
            return resp.Result;
        }

        public int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys)
        {
            var resp = FdMainApi.Dongles_EnumTokenKeys(null, new LibEdi.Service.Models.ServerToken.STDongles_EnumTokenKeysReq
            {
                Id = id
            });
            keys = resp.Keys;
            return resp.Result;
        }

        public int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
        {
            // A null request is passed because listing tokens needs no input parameters.
            var resp = FdMainApi.Dongles_EnumTokens(null, null);
            tokens = resp.Tokens;
            return resp.Result;
        }

        public int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo)
        {
            var resp = FdMainApi.Dongles_GetTokenInfo(null, new LibEdi.Service.Models.ServerToken.STDongles_GetTokenInfoReq
            {
                Id = id
            });
            tokenInfo = resp.TokenInfo;
            return resp.Result;
        }

        public int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password,
            bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode,
            bool logErrors, bool requiredOCSPTSP)
        {
            var resp = FdMainApi.MakeSign(null, new LibEdi.Service.Models.ServerToken.STMakeSignReq
            {
                InBuf = InBuf,
                SKBuf = SKBuf,
                Token = token,
                CertBuf = CertBuf,
                Password = password,
                UseOCSP_TSP = useOCSP_TSP,
                UserId = userId,
                AllowOtherCSK = allowOtherCSK,
                IsCertReq = isCertReq,
                CadesSign = cadesSign,
                InteropMode = interopMode,
                LogErrors = logErrors,
                RequiredOCSPTSP = requiredOCSPTSP
            });
            OutBuf = resp.OutBuf;
            return resp.Result;
        }

        /// <summary>
        /// Unlike MakeSign, this one returns the result in SignBuf and sends no OCSP, interop or
        /// logging flags.
        /// </summary>
        public int MakeSignExt(byte[] InBuf, out byte[] SignBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string password)
        {
            var resp = FdMainApi.MakeSignExt(null, new LibEdi.Service.Models.ServerToken.STMakeSignExtReq
            {
                InBuf = InBuf,
                SKBuf = SKBuf,
                Token = token,
                CertBuf = CertBuf,
                Password = password
            });
            SignBuf = resp.SignBuf;
            return resp.Result;
        }

        public bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId)
        {
            var resp = FdMainApi.CallNamedKeyExists(null, new LibEdi.Service.Models.ServerToken.STNamedKeyExistsReq
            {
                Token = id,
                KeyId = subjectKeyId
            });
            // Any non-OK code counts as the key being absent, so a failed call cannot be told
            // apart from a missing key.
            return resp.Code == Edi.Models.Errors.OK;
        }
    }
}
