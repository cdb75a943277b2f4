/*
 * Wraps native UniCrypt proxy calls for detecting buffer types, timestamping signatures,
 * generating certificate requests, handling keys, reading CRLs, tracing errors, and checking,
 * parsing and decrypting CAdES data. Most native calls use two steps. The first call passes a null
 * output buffer to learn the needed length. The code then allocates that many bytes, calls again,
 * and trims the array if fewer bytes were written. Several methods pin a scratch byte array and
 * give it to the native layer as a container's common buffer, and pointers in the returned
 * structures are read only while that array is pinned. Results are integer codes, and callers
 * treat zero as success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LibEdi
{
    // Реализация методов для работы с библиотекой UniCryptProxy
    public static partial class UniCryptWrapper
    {
        #region Buffer functions

        /// <summary>
        /// Detects a buffer's kind in two stages and reports it only through buffType; the returned
        /// value is always 0. It first reads the ASCII text up to the first zero byte and looks it
        /// up in the signature table. If that fails, it asks the native layer for a CMS envelope
        /// type.
        /// </summary>
        public static int Buffer_GetTypeEx(byte[] pBuf, out VALRERELBuffType buffType)
        {
            int result = 0;
            buffType = VALRERELBuffType.BUF_UNKNOWN;

            int i = 0;
            // Finds the first zero byte. If the buffer has none, i ends at Length, the text lookup
            // is skipped and BUF_UNKNOWN is left for the envelope probe.
            while (i < pBuf.Length && pBuf[i] != 0) { i++; }
            if (i < pBuf.Length)
            {
                string s = Encoding.ASCII.GetString(pBuf, 0, i);
                // TryGetValue writes the enum's default value on a miss, so each failing path
                // below sets BUF_UNKNOWN explicitly instead of relying on that default.
                if (!_BufTypeSignatures.TryGetValue(s, out buffType))
                {
                    int index;
                    // A header whose text has a variable prefix is retried from its first
                    // underscore onward, keeping the underscore: for a header text "AB_CD" the
                    // second lookup uses "_CD". An underscore at index 0, or none at all, goes
                    // straight to unknown.
                    index = s.IndexOf('_');
                    if (index > 0)
                    {
                        // try remove attr value
                        string s1 = s.Substring(index);
                        if (!_BufTypeSignatures.TryGetValue(s1, out buffType))
                        {
                            buffType = VALRERELBuffType.BUF_UNKNOWN;
                        }
                    }
                    else
                    {
                        buffType = VALRERELBuffType.BUF_UNKNOWN;
                    }
                }
            }
            // Only buffers still unknown reach the native envelope probe, and a probe error leaves
            // the type unknown.
            if (buffType == VALRERELBuffType.BUF_UNKNOWN)
            {
                int envType;
                int code;
                code = UCLCTX_GetEnvelopeType(pBuf, pBuf.Length, out envType);
                if (code == 0)
                {
                    // Envelope type 1 maps to a CAdES signature and 2 to a CAdES encrypted
                    // envelope; any other value leaves BUF_UNKNOWN.
                    switch (envType)
                    {
                        case 1: buffType = VALRERELBuffType.BUF_CADES_SIGN; break;
                        case 2: buffType = VALRERELBuffType.BUF_CADES_CRYPT; break;
                    }
                }

            }
            return result;
        }

        #endregion

        #region Timestamp functions
        /// <summary>
        /// Создание TS-буфера
        /// </summary>
        unsafe public static int Timestamp_MakeP(int Nmr, byte[] pInBuf, out byte[] pOutBuf, out TTSSrvErrCdBits pSrvResp,
            out int pWSAResp, string pHost, ushort pPort, uint pTimeout, bool cadesSign, int cadesSignNmr, byte[] userCert)
        {
            // Timestamps one signature and embeds the token. It reads the signature value from a
            // CAdES signer or from a UA1 signed buffer, sends those bytes to the timestamp server
            // at pHost:pPort, and asks the native layer to add the returned token. pSrvResp is set
            // to success here and not changed afterwards, and pWSAResp comes from the network
            // request.
            int result;
            int size = 0;
            pOutBuf = null;
            pWSAResp = 0;
            pSrvResp = TTSSrvErrCdBits.enTTSSrvErr_Succ;
            byte[] tsBuf;
            UACADESInfo container;
            container = new UACADESInfo();
            byte[] sig;
            // A scratch array the size of the input is pinned and given to the native layer as the
            // container's common buffer, so the pointers written into container may refer into it.
            // For that reason the signature is copied out before the pinning ends.
            fixed (byte* preBuf = new byte[pInBuf.Length], pIn = pInBuf)
            {
                container.commonBuffer.data = (IntPtr)preBuf;
                container.commonBuffer.datalen = pInBuf.Length;
                if (cadesSign)
                {
                    // For CAdES input, cadesSignNmr selects which signer's container is read.
                    result = UCLCTX_GetContainerInfo(pInBuf, pInBuf.Length, cadesSignNmr, ref container);
                }
                else if (Buffer_GetType(pInBuf) != VALRERELBuffType.BUF_UNI_SIGN)
                {
                    // Without cadesSign, only a UA1 signed buffer is accepted, and anything else
                    // fails with inappropriate content.
                    result = (int)CryptErrors.UCL_FILE_INAPPROPRIATE_CONTENT;
                }
                else
                {
                    fixed (byte* p = pInBuf)
                    {
                        // The UA1 wrapper starts with the cUA1_SIGN tag followed by four more
                        // bytes. The native parser is pointed past them at the inner container,
                        // and the length shrinks by the same amount.
                        int skip = cUA1_SIGN.Length + 4;
                        result = UCLCTX_GetContainerInfoPtr((IntPtr)(p + skip), pInBuf.Length - skip, cadesSignNmr, ref container);
                    }
                }
                if (result != 0)
                    return result;
                // A container without signature bytes has nothing to timestamp, so the method
                // returns 1 before any network call.
                if (container.signature.datalen == 0 || container.signature.data == IntPtr.Zero)
                {
                    return 1;
                }
                sig = new byte[container.signature.datalen];
                Marshal.Copy(container.signature.data, sig, 0, sig.Length);
            }
            // The timestamp is requested over the copied signature bytes, not the whole input;
            // pTimeout is narrowed to int for the call.
            result = RequestTimestamp(null, sig, userCert, out tsBuf, out pWSAResp, pHost, pPort, (int)pTimeout);
            // добавляем TS к подписи
            if (result == 0)
            {
                if (cadesSign)
                {
                    // The first call passes a null output to learn the size of the buffer with the
                    // timestamp added, and the second call fills an array of that size.
                    result = UCLCTX_AddTimestampExt(pInBuf, pInBuf.Length, cadesSignNmr, tsBuf, tsBuf.Length, null, ref size);
                    if (result == 0)
                    {
                        pOutBuf = new byte[size];
                        result = UCLCTX_AddTimestampExt(pInBuf, pInBuf.Length, cadesSignNmr, tsBuf, tsBuf.Length, pOutBuf, ref size);
                    }
                }
                else
                {
                    // Uses the same two-step size query for the UA1 format, which takes no signer
                    // index.
                    result = UCLUA1_AddTimestampExt(pInBuf, pInBuf.Length, tsBuf, tsBuf.Length, null, ref size);
                    if (result == 0)
                    {
                        pOutBuf = new byte[size];
                        result = UCLUA1_AddTimestampExt(pInBuf, pInBuf.Length, tsBuf, tsBuf.Length, pOutBuf, ref size);
                    }
                }
            }
            // The second call may report fewer bytes than the first, so the array is trimmed to
            // the reported size. On any failure pOutBuf is set to null.
            if (result == 0 && pOutBuf.Length != size)
            {
                Array.Resize<byte>(ref pOutBuf, size);
                return result;
            }
            if (result != 0)
            {
                pOutBuf = null;
            }
            return result;
        }
        #endregion

        #region CreateRequestAndPrivateKey functions

        /// <summary>
        /// Reads the name for library number nmr into an 80-character buffer whose capacity is
        /// passed as the limit. The native return code is ignored and whatever text the buffer
        /// holds is returned.
        /// </summary>
        public static string GetLibCSKName(uint nmr)
        {
            StringBuilder resultName = new StringBuilder(80);
            _UCLD.UCLD_GetLibCSKName(_UniLib, (int)nmr, resultName, resultName.Capacity);
            return resultName.ToString();
        }

        /// <summary>
        /// Overload for a file-based key. It forwards with no token tag, so the generated private
        /// key comes back in privateKey.
        /// </summary>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, string password,
            out byte[] privateKey, out byte[] request1, out string privateKeyId1,
            out byte[] request2, out string privateKeyId2, bool genBoth, bool genSignOnly)
        {
            return CreateSimpleCertRequest(Nmr, requestInfo, null, password, out privateKey,
                out request1, out privateKeyId1, out request2, out privateKeyId2, genBoth, genSignOnly);
        }

        /// <summary>
        /// Overload for a token. It connects to the dongle with the password and runs generation
        /// with the returned tag, so the key is made on the token. It disconnects in finally even
        /// if generation throws. The core overload returns a null privateKey when given a tag, and
        /// that value is discarded here.
        /// </summary>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, string password, UADongleId token,
            out byte[] request1, out string privateKeyId1,
            out byte[] request2, out string privateKeyId2, bool genBoth, bool genSignOnly)
        {
            request1 = null;
            privateKeyId1 = null;
            request2 = null;
            privateKeyId2 = null;
            byte[] privateKey;
            int err;
            int tag;
            err = Dongles_ConnectKey(token, password, out tag);
            if (err != 0)
                return err;
            try
            {
                err = CreateSimpleCertRequest(Nmr, requestInfo, tag, password, out privateKey, out request1, out privateKeyId1,
                    out request2, out privateKeyId2, genBoth, genSignOnly);
            }
            finally
            {
                Dongles_DisconnectKey(tag);
            }

            return err;
        }

        /// <summary>
        /// Fixes the signing scheme and the qualified-certificate fields, and can prepare a second
        /// request info in unmanaged memory. It then calls the native generator twice: first for
        /// the sizes of the key and requests, then to fill them. The subject key identifiers that
        /// the native side writes back become the returned key ids.
        /// </summary>
        public static int CreateSimpleCertRequest(int Nmr, UAReqInfo requestInfo, int? tokenTag, string password,
            out byte[] privateKey, out byte[] request1, out string privateKeyId1,
            out byte[] request2, out string privateKeyId2, bool genBoth, bool genSignOnly)
        {
            int err;
            int privateKeyLen = 0;
            int request1Len = 0;
            int request2Len = 0;

            // genSignOnly picks scheme PB6 and otherwise PB9. With genBoth, the first request is
            // forced to PB6 below regardless of this choice.
            if (genSignOnly)
                requestInfo.paramsId = TenSigningScheme.enDSTU4145_KUPINA_PB6;
            else
                requestInfo.paramsId = TenSigningScheme.enDSTU4145_KUPINA_PB9;

            // These limit, currency and qualification fields are always overwritten here, whatever
            // the caller set.
            requestInfo.HasLimitValue = 0;
            requestInfo.CurrencyCode = "UAH";
            requestInfo.Exponent = 6;
            requestInfo.Amount = 1;
            requestInfo.IsQualified = 1;
            UAReqInfo requestInfo1 = requestInfo;
            UAReqInfo requestInfo2 = requestInfo;
            // With genBoth, two requests are built. The first gets KeyUsage 192 and scheme PB6.
            // The second gets KeyUsage 8 and the scheme chosen above.
            if (genBoth)
            {
                requestInfo1.KeyUsage = 192;
                requestInfo1.paramsId = TenSigningScheme.enDSTU4145_KUPINA_PB6;
                requestInfo2.KeyUsage = 8;
            }
            privateKey = null;
            request1 = null;
            privateKeyId1 = null;
            request2 = null;
            privateKeyId2 = null;
            IntPtr pRequestInfo2;
            // The second request info is passed as an unmanaged copy so the native side can fill
            // it and the code can read it back with PtrToStructure. Without genBoth, a zero
            // pointer tells the native call there is no second request. The block is freed on both
            // the error exit and the normal exit.
            if (genBoth)
            {
                pRequestInfo2 = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UAReqInfo)));
                Marshal.StructureToPtr(requestInfo2, pRequestInfo2, false);
            }
            else
            {
                pRequestInfo2 = IntPtr.Zero;
            }
            // With a token, the length argument carries the token tag instead of a size. That same
            // parameter tells the native layer which connected key to use.
            if (tokenTag != null)
                privateKeyLen = (int)tokenTag;
            // Sizing pass: all output buffers are null, and the native call writes the required
            // lengths into the ref counters.
            err = TranslateError(UCLCTX_CreateSimpleCertRequest(ref requestInfo1, pRequestInfo2, password, null, ref privateKeyLen, null, ref request1Len, null, ref request2Len));
            if (err != 0)
            {
                if (pRequestInfo2 != IntPtr.Zero)
                    Marshal.FreeHGlobal(pRequestInfo2);
                return err;
            }
            // The tag is loaded again because the sizing pass may have overwritten the counter.
            // With a token, no key array is allocated.
            if (tokenTag != null)
            {
                privateKey = null;
                privateKeyLen = (int)tokenTag;
            }
            else
                privateKey = new byte[privateKeyLen];
            request1 = new byte[request1Len];
            // request2 stays null when the sizing pass reported no second request.
            if (request2Len > 0)
                request2 = new byte[request2Len];

            err = TranslateError(UCLCTX_CreateSimpleCertRequest(ref requestInfo1, pRequestInfo2, password,
                privateKey, ref privateKeyLen,
                request1, ref request1Len, request2, ref request2Len));
            if (err == 0)
            {
                if (tokenTag == null)
                {
                    if (privateKey.Length != privateKeyLen)
                        Array.Resize(ref privateKey, privateKeyLen);
                }
                if (request1.Length != request1Len)
                    Array.Resize(ref request1, request1Len);
                if (request2 != null && request2.Length != request2Len)
                    Array.Resize(ref request2, request2Len);
                // The key identifier is a zero-padded byte field, so trailing zeros are counted
                // off before decoding. For example, a 40-byte field ending in 8 zero bytes gives
                // strlen 32.
                int strlen = requestInfo1.subjectKeyIdentifier.Length;
                for (int i = requestInfo1.subjectKeyIdentifier.Length - 1; i >= 0 && requestInfo1.subjectKeyIdentifier[i] == 0; i--)
                    strlen--;
                privateKeyId1 = Encoding.ASCII.GetString(requestInfo1.subjectKeyIdentifier, 0, strlen);
                if (pRequestInfo2 != IntPtr.Zero)
                {
                    // The native call wrote the second identifier into unmanaged memory, so the
                    // struct is read back first and then trimmed and decoded the same way.
                    requestInfo2 = (UAReqInfo)Marshal.PtrToStructure(pRequestInfo2, typeof(UAReqInfo));
                    privateKeyId2 = Encoding.ASCII.GetString(requestInfo2.subjectKeyIdentifier);
                    strlen = requestInfo2.subjectKeyIdentifier.Length;
                    for (int i = requestInfo2.subjectKeyIdentifier.Length - 1; i >= 0 && requestInfo2.subjectKeyIdentifier[i] == 0; i--)
                        strlen--;
                    privateKeyId2 = Encoding.ASCII.GetString(requestInfo2.subjectKeyIdentifier, 0, strlen);
                }
            }
            if (pRequestInfo2 != IntPtr.Zero)
                Marshal.FreeHGlobal(pRequestInfo2);
            return err;
        }

        /// <summary>
        /// Returns the certificate ids for a private key. It asks the native layer first. If that
        /// fails, it parses a key container that starts with the two-byte label BZ or QL itself,
        /// and that path fills only cert1Id.
        /// </summary>
        unsafe public static int GetCertIdByKey(byte[] privateKey, string password, out string cert1Id, out string cert2Id)
        {
            cert1Id = null;
            cert2Id = null;
            int err;
            byte[] buf1 = new byte[64];
            byte[] buf2 = new byte[64];
            // Both buffers are 64 bytes and are decoded in full, so any zero padding left by the
            // native side stays in the strings.
            err = UCLCTX_GetSubjectKeyIdentifier(privateKey, privateKey.Length, password, buf1, buf2);
            if (err == 0)
            {
                cert1Id = Encoding.ASCII.GetString(buf1);
                cert2Id = Encoding.ASCII.GetString(buf2);
                return err;
            }
            // Fallback parsing needs at least a two-byte label. An empty key returns 1 and a
            // one-byte key returns 7.
            if (privateKey == null || privateKey.Length == 0)
            {
                return 1;
            }
            int keyLen = privateKey.Length;
            if (keyLen < 2)
            {
                return 7;
            }
            byte[] keyId;
            // Layout read here: two label bytes, a 4-byte native-endian length firstLen, firstLen
            // bytes that are skipped, a 4-byte length keyIdLen, then the identifier. The checks
            // keep every read inside the array. For keyLen 50 and firstLen 20, keyLen - 10 is 40,
            // so firstLen passes, and keyIdLen may be at most 50 - 10 - 20 = 20.
            if (privateKey[0] == (byte)'B' && privateKey[1] == (byte)'Z')
            {
                fixed (byte* p = privateKey)
                {
                    byte* ptr = p;
                    if (keyLen < 6) // BZ label
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    ptr += 2;
                    int firstLen = *(int*)ptr;
                    ptr += 4;
                    if (firstLen < 0 || keyLen - 10 < firstLen)
                    {
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    }
                    ptr += firstLen;
                    int keyIdLen = *(int*)ptr;
                    ptr += 4;
                    if (keyIdLen < 0 || keyLen - 10 - firstLen < keyIdLen)
                    {
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    }
                    // The identifier is capped at 255 bytes before ASCII decoding.
                    keyId = new byte[Math.Min(keyIdLen, 255)];
                    Marshal.Copy((IntPtr)ptr, keyId, 0, keyId.Length);
                    cert1Id = Encoding.ASCII.GetString(keyId);
                }
            }
            else if (privateKey[0] == (byte)'Q' && privateKey[1] == (byte)'L')
            {
                // Uses the same layout and bounds checks as the BZ branch; only the label differs.
                fixed (byte* p = privateKey)
                {
                    byte* ptr = p;
                    if (keyLen < 6) // QL label
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    ptr += 2;
                    int firstLen = *(int*)ptr;
                    ptr += 4;
                    if (firstLen < 0 || keyLen - 10 < firstLen)
                    {
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    }
                    ptr += firstLen;
                    int keyIdLen = *(int*)ptr;
                    ptr += 4;
                    if (keyIdLen < 0 || keyLen - 10 - firstLen < keyIdLen)
                    {
                        return (int)CryptErrors.UCL_FILE_REAL_LEN_TOO_SHORT;
                    }
                    keyId = new byte[Math.Min(keyIdLen, 255)];
                    Marshal.Copy((IntPtr)ptr, keyId, 0, keyId.Length);
                    cert1Id = Encoding.ASCII.GetString(keyId);
                }
            }
            else
            {
                // Any other label is rejected as inappropriate content.
                return (int)CryptErrors.UCL_FILE_INAPPROPRIATE_CONTENT;
            }
            return 0;
        }

        /// <summary>
        /// Re-encrypts a private key under a new password through the library chosen by Nmr. The
        /// first pass reports newLen, the second fills newPK, and newPK is trimmed if fewer bytes
        /// were written. If the first pass fails, newPK stays null.
        /// </summary>
        public static int ChangeKeyPassword(int Nmr, string oldPwd, byte[] oldPK, string newPwd, out byte[] newPK)
        {
            int err;
            int newLen = 0;
            newPK = null;
            err = _UCLD.UCLD_ChangeKeyPassword(
                _UniLib,
                Nmr,
                oldPwd,
                oldPK,
                oldPK.Length,
                newPwd,
                null,
                ref newLen);
            if (err != 0)
            {
                return err;
            }
            newPK = new byte[newLen];
            err = _UCLD.UCLD_ChangeKeyPassword(
                _UniLib,
                Nmr,
                oldPwd,
                oldPK,
                oldPK.Length,
                newPwd,
                newPK,
                ref newLen);
            if (err == 0 && newPK.Length != newLen)
            {
                Array.Resize(ref newPK, newLen);
            }
            return err;
        }

        #endregion

        #region Etc

        /// <summary>
        /// Removes the transport wrapper from a buffer recognised as transportable by parsing its
        /// MIME-style header block, and a parse failure reports a user data error. Any other buffer
        /// is returned as the same array object, not a copy.
        /// </summary>
        public static int SkipTransportable(byte[] bufIn, out byte[] bufOut)
        {
            int result = 0;
            if (Buffer_GetType(bufIn) == VALRERELBuffType.BUF_TRANSPORTABLE)
            {
                var mimeParser = new MailHeader();
                if (!mimeParser.ParseBlock(bufIn, out bufOut))
                {
                    result = (int)CryptErrors.UCL_USER_DATA_ERROR;
                }
            }
            else
            {
                bufOut = bufIn;
            }
            return result;
        }

        /// <summary>
        /// Reads a CRL in two passes. The first pass returns the header in CRLinfo and the count of
        /// revoked entries in num, and the second fills an array of exactly that size. The native
        /// call receives CrlBuf.Length as the length. After a first-pass error the caller gets an
        /// empty array, not null.
        /// </summary>
        public static int CRL_GetInfo(int nmr, byte[] CrlBuf, int CrlSize, out UACRLinfo CRLinfo, out UARevCert[] revokedCertArray)
        {
            int err;
            int num = 0;
            CRLinfo = new UACRLinfo();
            revokedCertArray = new UARevCert[0];
            err = _UCLD.UCLD_CRL_GetInfo(_UniLib, nmr, CrlBuf, CrlBuf.Length, ref CRLinfo, null, ref num);
            if (err != 0)
                return err;
            revokedCertArray = new UARevCert[num];
            err = _UCLD.UCLD_CRL_GetInfo(_UniLib, nmr, CrlBuf, CrlBuf.Length, ref CRLinfo, revokedCertArray, ref num);
            return err;
        }

        // Extract sender certificate from envelope to open it
        private static int GetCertForDecrypt(byte[] pInBuf, out byte[] pOutBuf, out byte[] pCertBuf)
        {
            // Accepts a UA1 signed buffer only if its signature checks and its content is a UA1
            // encrypted buffer. A cert-plus-crypt buffer has its certificate split off in place by
            // GetCryptCert. Any other type returns 0 with both outputs null.
            pOutBuf = null;
            pCertBuf = null;
            if (pInBuf == null || pInBuf.Length == 0)
                return 1;
            byte[] tmpCert;
            int err = 0;
            VALRERELBuffType type = UniCryptWrapper.Buffer_GetType(pInBuf);
            if (type == VALRERELBuffType.BUF_UNI_SIGN)
            {
                err = SignCheckValid(pInBuf, out pOutBuf, out pCertBuf);
                // An inner buffer of the wrong type clears both outputs but keeps err, so a valid
                // signature over content that is not encrypted returns 0 with null outputs.
                if (err != 0 || (UniCryptWrapper.Buffer_GetType(pOutBuf) != VALRERELBuffType.BUF_UNI_CRYPT))
                {
                    pOutBuf = null;
                    pCertBuf = null;
                }
            }
            else if (type == VALRERELBuffType.BUF_VALREREL_CERTCRYPT)
            {
                err = GetCryptCert(ref pInBuf, out tmpCert);
                if (err == 0 && (UniCryptWrapper.Buffer_GetType(pInBuf) == VALRERELBuffType.BUF_UNI_CRYPT))
                {
                    pOutBuf = pInBuf;
                    pCertBuf = tmpCert;
                }
            }
            return err;
        }

        public static string GetRegErrMessage(int code)
        {
            return string.Empty;
        }

        public static void SetProxy(string proxyUrl)
        {
        }

        /// <summary>
        /// Only values defined in CryptErrors are turned into their enum name; any other code gives
        /// an empty string.
        /// </summary>
        public static string GetCryptErrorString(int errorNum)
        {
            string s = string.Empty;
            if (Enum.IsDefined(typeof(CryptErrors), errorNum))
            {
                return GetCryptErrorString((CryptErrors)Enum.ToObject(typeof(CryptErrors), errorNum));
            }
            return s;
        }

        /// <summary>
        /// Returns the enum member's name. The try block turns any exception from ToString into an
        /// empty result.
        /// </summary>
        public static string GetCryptErrorString(CryptErrors cryptError)
        {
            string s = string.Empty;

            try
            {
                s = cryptError.ToString();
            }
            catch { }
            return s;
        }

        /// <summary>
        /// NoInlining keeps this method in its own stack frame, so StackFrame(1) below names the
        /// real caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void TraceErrorMessage(int err_code, byte[] cert_body)
        {
            // DontTrace guards against re-entry. It is set while the message is built, so a nested
            // call made during certificate parsing or logging returns at once. Zero codes are not
            // traced.
            if (DontTrace > 0) return;
            if (err_code == 0) return;
            try
            {
                DontTrace = 1;
                var info = new UACertInfo();
                var st = new StackFrame(1, true);
                // This overload starts the message with a marker line; the overload below adds the
                // library number instead.
                StringBuilder buf = new StringBuilder("#TraceErrorMessage#2#");
                buf.AppendLine();
                buf.AppendLine("[UniCrypt.error] (" + DateTime.Now.ToString() + ")" + ((CryptErrors)err_code).ToString());
                buf.AppendLine("Caller method: " + st.GetMethod().Name);
                if (cert_body != null)
                {
                    // Certificate details are added only if the native parser accepts the buffer.
                    // A parse failure adds nothing, while a null buffer is noted explicitly.
                    if (UCL_Cert_GetStructB(cert_body, out info) == 0)
                    {
                        buf.AppendLine("CertSerial: " + info.SN);
                        buf.AppendLine("PubKeyId: " + info.SerialVALREREL);
                        buf.AppendLine("IssuerName: " + info.Issuer);
                    }
                }
                else
                    buf.AppendLine("Certificate buffer is empty");
                EdiLogger.LogError("UniCryptWrapper.TraceErrorMessage", buf.ToString());
            }
            finally
            {
                // DontTrace is reset in finally so tracing resumes even if building or logging the
                // message throws.
                DontTrace = 0;
            }
        }

        /// <summary>
        /// Same as the overload above, with the library number added and without the marker line.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void TraceErrorMessage(int err_code, byte[] cert_body, int Nmr)
        {
            if (DontTrace > 0) return;
            if (err_code == 0) return;
            try
            {
                DontTrace = 1;
                var info = new UACertInfo();
                var st = new StackFrame(1, true);
                StringBuilder buf = new StringBuilder();
                buf.AppendLine("[UniCrypt.error] (" + DateTime.Now.ToString() + ")" + ((CryptErrors)err_code).ToString());
                buf.AppendLine("Caller method: " + st.GetMethod().Name);
                buf.AppendLine("Library #: " + Nmr.ToString());
                if (cert_body != null)
                {
                    if (UCL_Cert_GetStructB(cert_body, out info) == 0)
                    {
                        buf.AppendLine("CertSerial: " + info.SN);
                        buf.AppendLine("PubKeyId: " + info.SerialVALREREL);
                        buf.AppendLine("IssuerName: " + info.Issuer);
                    }
                }
                else
                    buf.AppendLine("Certificate buffer is empty");
                EdiLogger.LogError("UniCryptWrapper.TraceErrorMessage", buf.ToString());
            }
            finally
            {
                DontTrace = 0;
            }
        }

        #endregion

        #region Cades functions

        /// <summary>
        /// Verifies a CAdES buffer. For each signer it collects the certificate, the signature
        /// timestamp info and the matching OCSP entry, plus the content timestamp and the signed
        /// content. Every native verification result must map to UCL_OK before anything is parsed.
        /// validateSigners makes timestamp or OCSP errors and failed chain checks fatal. Without
        /// it, those problems leave status -1 or the default OCSP status.
        /// </summary>
        unsafe public static int CadesCheckSign(
            byte[] inBuf,
            bool validateSigners,
            out List<byte[]> signersCert,
            out UATSInfo contentTimestamp,
            out List<UATSInfo> signersTimestamp,
            out List<UAOCSPCertInfo> signersOCSP,
            out byte[] outBuf)
        {
            int err;
            // Room for up to 256 verification results. cnt is an in/out count, so the native call
            // reports how many slots it filled.
            int cnt = 256;
            int[] contentVR = new int[256];

            signersCert = null;
            contentTimestamp = new UATSInfo() { status = -1 };
            signersTimestamp = null;
            signersOCSP = null;
            outBuf = null;

            // Each result is mapped to a CryptErrors value and the first non-OK one is returned,
            // so a single failing result rejects the whole buffer.
            err = TranslateError(UCLCTX_Verify(inBuf, inBuf.Length, contentVR, ref cnt));
            if (err != 0)
                return err;
            if (cnt > 0)
            {
                for (int i = 0; i < cnt; i++)
                {
                    CryptErrors checkVR = UACADESConst.VrToCryptError(contentVR[i]);
                    if (checkVR != CryptErrors.UCL_OK)
                    {
                        return (int)checkVR;
                    }
                }

                signersCert = new List<byte[]>(cnt);
                signersTimestamp = new List<UATSInfo>(cnt);
                signersOCSP = new List<UAOCSPCertInfo>(cnt);

                UARecordP container = new UARecordP();
                // Scratch space for the native parser, sized at twice the input length. It stays
                // pinned for the whole signer loop because the container pointers read below may
                // point into it.
                container.datalen = inBuf.Length * 2;
                fixed (byte* valBuf = new byte[container.datalen])
                {
                    container.data = (IntPtr)valBuf;
                    // Two steps again: a null array first reports the signer count in cnt, then an
                    // array of that size is filled.
                    err = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, null, ref cnt, container);
                    if (err != 0)
                        return err;
                    var containers = new UACADESInfo[cnt];
                    err = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, containers, ref cnt, container);
                    if (err != 0)
                        return err;
                    foreach (var ci in containers)
                    {
                        UACADESInfo container1 = ci;
                        var infoTs = new UATSInfo();
                        var infoOCSP = new UAOCSPCertInfo();
                        // Each signer may carry a content timestamp. Every successful parse
                        // overwrites contentTimestamp, so the last one that parses wins.
                        if (container1.contentTS.data != IntPtr.Zero)
                        {
                            var infoCntTs = new UATSInfo();
                            err = UCLCTX_GetTimestampInfoPtr(container1.contentTS.data, container1.contentTS.datalen, ref infoCntTs);
                            if (err == 0)
                            {
                                contentTimestamp = infoCntTs;
                            }
                            else if (validateSigners)
                                return err;
                        }
                        // Status -1 marks a signer with no usable signature timestamp, whether it
                        // is absent or could not be parsed.
                        if (container1.signatureTS.data != IntPtr.Zero && container1.signatureTS.datalen != 0)
                        {
                            err = UCLCTX_GetTimestampInfoPtr(container1.signatureTS.data, container1.signatureTS.datalen, ref infoTs);
                            if (err != 0)
                            {
                                infoTs.status = -1;
                                if (validateSigners)
                                    return err;
                            }
                        }
                        else
                        {
                            infoTs.status = -1;
                        }     // no signature timestamp 
                        // A signer without certificate bytes fails the whole call, even when
                        // validateSigners is false.
                        if (container1.signerCert.data == IntPtr.Zero || container1.signerCert.datalen == 0)
                        {
                            return (int)CryptErrors.UCL_CMS_ERROR_WRONG_ATTRIBUTES;
                        }

                        byte[] cert = new byte[container1.signerCert.datalen];
                        Marshal.Copy(container1.signerCert.data, cert, 0, cert.Length);

                        // The OCSP status defaults to won until an entry whose certID equals the
                        // certificate's serial number replaces it. Each OCSP blob is read in two
                        // passes, count first and then entries, and a match in a later blob
                        // replaces an earlier one.
                        infoOCSP.certStatus = (int)TCertStatus.won;
                        foreach (var t in container1.ocsps)
                        {
                            if (t.data != IntPtr.Zero && t.datalen != 0)
                            {
                                UAOCSPBasicResponseInfo baseInfo = new UAOCSPBasicResponseInfo();
                                int certsCount = 0;
                                err = UCLCTX_GetOCSPResponseInfo(t.data, t.datalen, ref baseInfo, null, ref certsCount);
                                if (err != 0 & validateSigners)
                                    return err;
                                if (err == 0 && certsCount > 0)
                                {
                                    UAOCSPCertInfo[] certResp = new UAOCSPCertInfo[certsCount];
                                    err = UCLCTX_GetOCSPResponseInfo(t.data, t.datalen, ref baseInfo, certResp, ref certsCount);
                                    if (err != 0 & validateSigners)
                                        return err;
                                    if (err == 0 && certsCount > 0)
                                    {
                                        UAExtCertInfo cInfo;
                                        err = UCL_Cert_GetExtStructB(cert, out cInfo);
                                        if (err == 0)
                                        {
                                            foreach (var resp in certResp)
                                            {
                                                if (resp.certID == cInfo.serialNumber)
                                                {
                                                    infoOCSP = resp;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (validateSigners)
                        {
                            // check cert. Is root found & cert not revoked
                            err = LibEdi.Service.Models.CertsRootCache.Verify(cert);
                            if (err != 0) return err;
                        }

                        // The three lists stay index-aligned, so entry i of each belongs to the
                        // same signer.
                        signersCert.Add(cert);
                        signersTimestamp.Add(infoTs);
                        signersOCSP.Add(infoOCSP);
                        // Signed content is copied once, from the first signer that carries it;
                        // later signers do not replace it.
                        if (outBuf == null && container1.content.data != IntPtr.Zero && container1.content.datalen != 0)
                        {
                            outBuf = new byte[container1.content.datalen];
                            Marshal.Copy(container1.content.data, outBuf, 0, outBuf.Length);
                        }
                    }
                }
            }

            // If native verification reported no results (cnt 0), nothing is parsed and the call
            // still returns OK with null lists.
            return (int)CryptErrors.UCL_OK;
        }

        /// <summary>
        /// Does the same per-signer extraction as CadesCheckSign but without verification.
        /// Timestamp and OCSP errors are never fatal, and each signer's timestamp record starts
        /// with the signing time. A missing signer certificate still fails the call.
        /// </summary>
        unsafe public static int CadesParseSign(
            byte[] inBuf,
            out List<byte[]> signersCert,
            out UATSInfo contentTimestamp,
            out List<UATSInfo> signersTimestamp,
            out List<UAOCSPCertInfo> signersOCSP,
            out byte[] outBuf)
        {
            int err;
            // cnt starts at 256, but the sizing call below replaces it with the real signer count.
            int cnt = 256;

            signersCert = null;
            contentTimestamp = new UATSInfo() { status = -1 };
            signersTimestamp = null;
            signersOCSP = null;
            outBuf = null;

            if (cnt > 0)
            {
                signersCert = new List<byte[]>(cnt);
                signersTimestamp = new List<UATSInfo>(cnt);
                signersOCSP = new List<UAOCSPCertInfo>(cnt);

                UARecordP container = new UARecordP();
                container.datalen = inBuf.Length * 2;
                fixed (byte* valBuf = new byte[container.datalen])
                {
                    container.data = (IntPtr)valBuf;
                    err = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, null, ref cnt, container);
                    if (err != 0)
                        return err;
                    UACADESInfo[] containers = new UACADESInfo[cnt];
                    err = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, containers, ref cnt, container);
                    if (err != 0)
                        return err;
                    signersCert = new List<byte[]>(cnt);
                    signersTimestamp = new List<UATSInfo>(cnt);
                    signersOCSP = new List<UAOCSPCertInfo>(cnt);
                    foreach (var ci in containers)
                    {
                        UACADESInfo container1 = ci;
                        var infoTs = new UATSInfo();
                        var infoOCSP = new UAOCSPCertInfo();
                        // SigningTime is set before the timestamp parse, which then fills the same
                        // record.
                        infoTs.SigningTime = container1.GetSigningTime;
                        if (container1.contentTS.data != IntPtr.Zero)
                        {
                            var infoCntTs = new UATSInfo();
                            err = UCLCTX_GetTimestampInfoPtr(container1.contentTS.data, container1.contentTS.datalen, ref infoCntTs);
                            if (err == 0)
                            {
                                contentTimestamp = infoCntTs;
                            }
                        }
                        if (container1.signatureTS.data != IntPtr.Zero && container1.signatureTS.datalen != 0)
                        {
                            err = UCLCTX_GetTimestampInfoPtr(container1.signatureTS.data, container1.signatureTS.datalen, ref infoTs);
                            if (err != 0)
                            {
                                infoTs.status = -1;
                            }
                        }
                        else
                        {
                            infoTs.status = -1;
                        }     // no signature timestamp 
                        if (container1.signerCert.data == IntPtr.Zero || container1.signerCert.datalen == 0)
                        {
                            return (int)CryptErrors.UCL_CMS_ERROR_WRONG_ATTRIBUTES;
                        }

                        byte[] cert = new byte[container1.signerCert.datalen];
                        Marshal.Copy(container1.signerCert.data, cert, 0, cert.Length);

                        infoOCSP.certStatus = (int)TCertStatus.won;
                        foreach (var t in container1.ocsps)
                        {
                            if (t.data != IntPtr.Zero && t.datalen != 0)
                            {
                                UAOCSPBasicResponseInfo baseInfo = new UAOCSPBasicResponseInfo();
                                int certsCount = 0;
                                err = UCLCTX_GetOCSPResponseInfo(t.data, t.datalen, ref baseInfo, null, ref certsCount);
                                if (err == 0 && certsCount > 0)
                                {
                                    UAOCSPCertInfo[] certResp = new UAOCSPCertInfo[certsCount];
                                    err = UCLCTX_GetOCSPResponseInfo(t.data, t.datalen, ref baseInfo, certResp, ref certsCount);
                                    if (err == 0 && certsCount > 0)
                                    {
                                        UAExtCertInfo cInfo;
                                        err = UCL_Cert_GetExtStructB(cert, out cInfo);
                                        if (err == 0)
                                        {
                                            foreach (var resp in certResp)
                                            {
                                                if (resp.certID == cInfo.serialNumber)
                                                {
                                                    infoOCSP = resp;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        signersCert.Add(cert);
                        signersTimestamp.Add(infoTs);
                        signersOCSP.Add(infoOCSP);
                        if (outBuf == null && container1.content.data != IntPtr.Zero && container1.content.datalen != 0)
                        {
                            outBuf = new byte[container1.content.datalen];
                            Marshal.Copy(container1.content.data, outBuf, 0, outBuf.Length);
                        }
                    }
                }
            }

            return (int)CryptErrors.UCL_OK;
        }

        /// <summary>
        /// Extracts signer 0's content from a CAdES signed envelope. If the envelope type cannot be
        /// read or is not 1, the input array itself is returned as the content with OK.
        /// </summary>
        public unsafe static int CadesParseSign(byte[] inBuf, out byte[] outBuf)
        {
            outBuf = null;
            int envType;
            if (UCLCTX_GetEnvelopeType(inBuf, inBuf.Length, out envType) != 0 || envType != 1)
            {
                outBuf = inBuf;
                return (int)CryptErrors.UCL_OK;
            }
            // A pinned scratch array of the input's size serves as the common buffer, and the
            // content is copied before it is unpinned. If the container has no content, outBuf
            // stays null and the result is still OK.
            fixed (byte* basePtr = new byte[inBuf.Length])
            {
                UACADESInfo container = new UACADESInfo();
                container.commonBuffer.data = (IntPtr)basePtr;
                container.commonBuffer.datalen = inBuf.Length;
                int err = UCLCTX_GetContainerInfo(inBuf, inBuf.Length, 0, ref container);
                if (err != 0)
                    return err;
                if (container.content.data != IntPtr.Zero && container.content.datalen != 0)
                {
                    outBuf = new byte[container.content.datalen];
                    Marshal.Copy(container.content.data, outBuf, 0, outBuf.Length);
                }
            }
            return (int)CryptErrors.UCL_OK;
        }

        /// <summary>
        /// Passes straight through to the native timestamp parser, for callers that hold an
        /// unmanaged pointer.
        /// </summary>
        public static int CadesGetTimestampInfoPtr(IntPtr timestamp, int timestampLen, ref UATSInfo info)
        {
            return UCLCTX_GetTimestampInfoPtr(timestamp, timestampLen, ref info);
        }

        /// <summary>
        /// Chooses how to decrypt by key location, checked in order: a TORVITO smart-sign token, a
        /// remote slot when ServerToken is set, a depository token, then a local dongle. With no
        /// token, the key bytes in SKBuf are used.
        /// </summary>
        public static int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] CertBuf)
        {
            CheckSkDonglePair(SKBuf, token);
            int err;
            if (token != null)
            {
                if (token.TORVITOSmartSign)
                {
                    SenderCertBuf = null;
                    // SenderCertBuf is set to null before this call so it can be passed on as the
                    // sender-certificate argument.
                    return (Edi.Models.TORVITO.Decrypt(-1L, InBuf, out OutBuf, CertBuf, Pwd, SenderCertBuf));
                }
                else if (token.RemoteSlot && ServerToken != null)
                {
                    return (ServerToken.CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, token, Pwd, CertBuf));
                }
                else if (token.IsDepository)
                    return (CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, 0, Pwd, CertBuf, true));
                else
                {
                    // For a local dongle the key is referenced by tag and SKBuf is not passed on.
                    // The same Dongles_UseConnectKey check decides both connecting and
                    // disconnecting in finally; when it says no, tag stays 0.
                    int tag = 0;
                    if (Dongles_UseConnectKey(token))
                    {
                        err = Dongles_ConnectKey(token, Pwd, out tag);
                        if (err != 0)
                        {
                            OutBuf = null;
                            SenderCertBuf = null;
                            return err;
                        }
                    }
                    try
                    {
                        err = CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, null, tag, Pwd, CertBuf, false);
                    }
                    finally
                    {
                        if (Dongles_UseConnectKey(token))
                            Dongles_DisconnectKey(tag);
                    }
                    return err;
                }
            }
            else
            {
                err = CadesDecrypt(InBuf, out OutBuf, out SenderCertBuf, SKBuf, 0, Pwd, CertBuf, false);
            }
            return err;
        }

        /// <summary>
        /// Reads the originator certificate from the envelope first, since both the depository path
        /// and the native decrypt need it. Then it decrypts with the two-step size pattern. When
        /// SKBuf is null, keyTag goes in the length slot so the native call uses the connected key
        /// with that tag.
        /// </summary>
        private static int CadesDecrypt(byte[] InBuf, out byte[] OutBuf, out byte[] SenderCertBuf, byte[] SKBuf, int keyTag, string Pwd, byte[] CertBuf, bool isDepository)
        {
            int err;
            int len = 0;
            int certLen = 0;
            OutBuf = null;
            SenderCertBuf = null;

            // get sender cert
            err = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, null, ref certLen);
            if (err != 0)
                return err;
            SenderCertBuf = new byte[certLen];
            err = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, SenderCertBuf, ref certLen);
            if (err != 0)
                return err;
            // Trimmed because the second pass can report fewer bytes than the sizing pass.
            if (SenderCertBuf.Length != certLen)
                Array.Resize<byte>(ref SenderCertBuf, certLen);
            if (isDepository)
                return UniCryptDepository.Decrypt(-1, InBuf, Pwd, SenderCertBuf, CertBuf, out OutBuf, true);
            // CertBuf.Length is read here, so this path requires a non-null recipient certificate.
            err = TranslateError(UCLCTX_DecryptData(InBuf, InBuf.Length,
                SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd,
                SenderCertBuf, SenderCertBuf.Length, CertBuf, CertBuf.Length,
                null, ref len));
            if (err != 0)
                return err;

            OutBuf = new byte[len];
            err = TranslateError(UCLCTX_DecryptData(InBuf, InBuf.Length,
                SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd,
                SenderCertBuf, SenderCertBuf.Length, CertBuf, CertBuf.Length,
                OutBuf, ref len));
            if (err != 0)
                return err;
            if (OutBuf.Length != len)
                Array.Resize<byte>(ref OutBuf, len);
            return err;
        }
        #endregion
    }

}
