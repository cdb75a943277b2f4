/*
 * Runs signing, encryption, decryption and key-password changes against a remote key service, and
 * builds or parses key-generation and phone-validation messages for a second endpoint. The native
 * UniCryptWrapper library turns each local operation into an opaque request blob. The blob is
 * wrapped in JSON, encrypted for the cached server certificate with a locally generated
 * self-signed key pair, gzipped and posted; the reply is decrypted and loaded back into the same
 * native context to extract the result. CheckServerCert must succeed before CallDoOperations or
 * ChangePassword run, because they read the static certificate and key fields it fills. Results
 * are int codes: 0 for success, native codes passed through, service codes mapped by
 * TranslateError, and 0xffff for transport failures or missing reply entries.
 */
using Edi.Models;
using LibEdi.Depository;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace LibEdi
{
    public static class UniCryptDepository
    {
        /// <summary>
        /// Certificate returned by the GetEncryptCert command. It is the only recipient of every
        /// encrypted request this class posts to PostSmartIdData, and it is used to check replies
        /// in DecryptDataSSC. A null value makes CheckServerCert fetch it again. Each path that
        /// fails to decrypt a reply resets it to null.
        /// </summary>
        private static byte[] _ServerCert;
        /// <summary>
        /// Expiry date read from _ServerCert. CheckServerCert reuses the cached certificate only
        /// while at least 7 whole days remain before this date.
        /// </summary>
        private static DateTime _ServerCertDateEnd;
        /// <summary>
        /// Self-signed certificate of the local key pair. It is sent in every envelope Request so
        /// the service can encrypt its reply to it. It is created only when null, so it survives a
        /// refresh of the server certificate and is regenerated only after a decrypt failure clears
        /// it.
        /// </summary>
        private static byte[] _EncryptCert;
        /// <summary>
        /// Private key paired with _EncryptCert. It is used to encrypt requests and decrypt
        /// replies, and is cleared and regenerated together with _EncryptCert.
        /// </summary>
        private static byte[] _EncryptKey;
        /// <summary>
        /// Key password passed to CreateSelfSignedCertificate when the pair is made, and to every
        /// later call that uses _EncryptKey.
        /// </summary>
        private static readonly string _EncryptPass;

        /// <summary>
        /// Human-readable text for the most recent failure, set alongside a nonzero result code.
        /// ThreadStatic gives each thread its own value. No success path resets it, so a caller
        /// should read it only right after a failed call on the same thread.
        /// </summary>
        [ThreadStatic]
        public static string LastErrorStr;

        /// <summary>
        ///     Сопоставление кодов ошибки сервиса и кодов ошибки данной dll.
        /// </summary>
        /// <param name="depError"></param>
        /// <returns></returns>
        private static int TranslateError(Depository.ErrorCode depError)
        {
            if (depError == Depository.ErrorCode.Success)
            {
                return 0;
            }

            return (int) depError | 0x2000;
        }
        /// <summary>
        /// Reads the native library's last CSP token error with bit 0x10000 cleared and casts it to
        /// CryptTokenErrors. For example, a raw 0x10003 becomes 0x3. When the native export is not
        /// bound (the delegate is null), it reports CKR_UNKNOWN instead.
        /// </summary>
        private static CryptTokenErrors GetCspTokenError()
        {
            if (UniCryptWrapper.UCErrors_GetLastCSPError != null)
            {
                return (CryptTokenErrors) (UniCryptWrapper.UCErrors_GetLastCSPError() & ~0x10000);
            }
            return CryptTokenErrors.CKR_UNKNOWN;
        }

        /// <summary>
        /// One job in an AddSignature batch. The caller fills Data, ContentTS, AddSign and
        /// CadesSign. AddSignature writes Container with the produced signature and sets Result to
        /// 0 or an error code for that job alone.
        /// </summary>
        public class AddSignatureParams
        {
            public byte[] Data { get; set; }
            /// <summary>
            /// Output only. It holds the signature container, trimmed to the size the native
            /// library reported.
            /// </summary>
            public byte[] Container { get; set; }
            /// <summary>
            /// Optional data for the CAdES path. When present, it is pinned and passed to the
            /// native call through UACADESInfo, and two writeFields bits are set.
            /// </summary>
            public byte[] ContentTS { get; set; }
            public bool AddSign { get; set; }
            public bool CadesSign { get; set; }
            /// <summary>
            /// Per-job result code. A batch-wide failure (certificate parse, CheckServerCert,
            /// CallDoOperations, or a missing or failed server entry) overwrites it for every job
            /// in the batch.
            /// </summary>
            public int Result { get; set; }
        }

        /// <summary>
        /// Native state for one job in flight. The native context must be used for the whole
        /// create, request, load-response and get-result sequence, and it is deleted in
        /// AddSignature's finally block.
        /// </summary>
        public class AddSignReqData
        {
            /// <summary>
            /// Key of this job's entry in the RemoteRequestData dictionary sent to the server and
            /// in the dictionary of the reply.
            /// </summary>
            public int Index { get; set; }
            public IntPtr Context { get; set; }
            public byte[] Data { get; set; }
            public AddSignatureParams Param { get; set; }
            /// <summary>
            /// 65-byte request-id buffer passed to the native create call. The same buffer is
            /// passed again to GetRemoteCADES to retrieve this job's result from the context.
            /// </summary>
            public byte[] ReqId { get; set; } = new byte[65];
        }

        /// <summary>
        /// Signs a batch with one remote round trip. Each job gets its own native context and
        /// request blob. All successful blobs are sent in a single CallDoOperations call under the
        /// certificate's subject key identifier. Each reply is loaded back into its own context to
        /// read the signature. Failures are reported per job through Result rather than by return
        /// value or exception.
        /// </summary>
        public static unsafe void AddSignature(long userId, byte[] cert, string password, IEnumerable<AddSignatureParams> sParams)
        {
            // The parsed certificate supplies subjectKeyIdentifier, which keys both the outgoing
            // RemoteRequests map and the lookup in the reply. A parse failure marks every job.
            var icerr = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo certInfoB);

            if (icerr != 0)
            {
                sParams.ToList().ForEach(p => p.Result = icerr);
                return;
            }

            // This must run before CallDoOperations, which encrypts with _ServerCert, _EncryptCert
            // and _EncryptKey, and those are filled here.
            icerr = CheckServerCert(userId);
            if (icerr != 0)
            {
                sParams.ToList().ForEach(p => p.Result = icerr);
                return;
            }

            var sRemoteData = new List<AddSignReqData>();
            // j counts only jobs whose context was created, so the indices of the requests sent
            // are dense. For example, with three jobs where the second fails context creation, the
            // first and third get indices 0 and 1.
            var j = 0;

            // The finally block deletes every context added to sRemoteData, whether the method
            // returns early, fails for one job or throws.
            try
            {
                foreach (var p in sParams)
                {
                    // If context creation fails, the job is skipped before it is added to
                    // sRemoteData, so it has no index and nothing to delete.
                    icerr = UniCryptWrapper.UCLRMT_CreateRemoteContext(cert, cert.Length, out var context);
                    if (icerr != 0)
                    {
                        p.Result = icerr;
                        EdiLogger.LogError("UCLRMT_CreateRemoteContext", icerr.ToString());
                        continue;
                    }

                    var remoteData = new AddSignReqData
                    {
                        Index = j++,
                        Context = context,
                        Param = p
                    };
                    // The job is added before the build steps below, so a context is still deleted
                    // in finally if a later step fails and the job is skipped.
                    sRemoteData.Add(remoteData);

                    // CadesSign selects the UCLRMT CAdES functions with a UACADESInfo structure.
                    // Otherwise the UCLUA1 create function is called with no extra info.
                    if (p.CadesSign)
                    {
                        var cadesInfo = new UACADESInfo();

                        // fixed pins ContentTS so the raw pointer stored in cadesInfo stays valid
                        // for the duration of the native call. A null array yields a null pointer,
                        // hence the null check inside.
                        fixed (byte* contentTSPointer = p.ContentTS)
                        {
                            if (p.ContentTS != null)
                            {
                                // Sets bits 0x1 and 0x10 (0x11 together) in writeFields when
                                // ContentTS is supplied; without them only the zero-initialised
                                // structure is passed.
                                cadesInfo.writeFields |= 0x00000001 + 0x0000010;
                                cadesInfo.contentTS.data = (IntPtr)contentTSPointer;
                                cadesInfo.contentTS.datalen = p.ContentTS.Length;
                            }

                            // AddSign adds a signature to the existing signed Data. Otherwise a
                            // new CAdES structure is created from Data.
                            if (p.AddSign)
                            {
                                icerr = UniCryptWrapper.UCLRMT_CADESAddSignatureRemote(remoteData.Context, remoteData.ReqId, p.Data, p.Data.Length, null, 0, ref cadesInfo);
                            }
                            else
                            {
                                icerr = UniCryptWrapper.UCLRMT_CreateCADESRemote(remoteData.Context, remoteData.ReqId, p.Data, p.Data.Length, ref cadesInfo, true);
                            }
                        }
                    }
                    else
                    {
                        icerr = UniCryptWrapper.UCLUA1_CreateCADESRemote(remoteData.Context, remoteData.ReqId, p.Data, p.Data.Length, IntPtr.Zero);
                    }
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_CreateCADESRemote", icerr.ToString());
                        p.Result = icerr;
                        continue;
                    }

                    // The request blob is fetched with a two-call pattern. The first call with a
                    // null buffer reports the needed size in dataSize, and the second fills a
                    // buffer of that size.
                    var dataSize = 0;
                    var reqSize = 0;
                    icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(remoteData.Context, null, ref dataSize, ref reqSize);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_GetRemoteRequest 1", icerr.ToString());
                        p.Result = icerr;
                        continue;
                    }

                    var node = new byte[dataSize];
                    icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(remoteData.Context, node, ref dataSize, ref reqSize);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_GetRemoteRequest 2", icerr.ToString());
                        p.Result = icerr;
                        continue;
                    }

                    // The native library may report a smaller final size than the first estimate,
                    // so the buffer is trimmed to the exact blob length.
                    if (node.Length != dataSize)
                    {
                        Array.Resize(ref node, dataSize);
                    }
                    remoteData.Data = node;
                }

                // If no job produced a request blob, the network call is skipped. An empty sParams
                // also returns here, because All is true for an empty list.
                if (sRemoteData.All(s => s.Param.Result != 0))
                {
                    return;
                }
                            
                // Only jobs still at Result 0 are sent, each under its Index, and the reply is
                // matched back by the same Index.
                var remoteRequestData = new Dictionary<int, OperRemoteRequestData>();
                sRemoteData.ForEach(s =>
                {
                    if (s.Param.Result == 0)
                    {
                        remoteRequestData.Add(s.Index, new OperRemoteRequestData {Data = Convert.ToBase64String(s.Data)});
                    }
                });

                // One DoOperations call covers the whole batch: the certificate, one
                // RemoteRequests entry keyed by subjectKeyIdentifier, the key password and all
                // request blobs.
                icerr = CallDoOperations(userId, cert, new RequestDoOperations
                {
                    Cert = Convert.ToBase64String(cert),
                    RemoteRequests = new Dictionary<string, OperRemoteRequest>
                    {
                        {
                            certInfoB.subjectKeyIdentifier, new OperRemoteRequest
                            {
                                Password = password,
                                RemoteRequestData = remoteRequestData
                            }
                        }
                    }
                },
                    out var resp);

                // A transport or service failure overwrites Result for every job, including jobs
                // that had already failed locally with their own code.
                if (icerr != 0)
                {
                    sParams.ToList().ForEach(p => p.Result = icerr);
                    return;
                }

                // A reply without an entry for this key identifier marks every job with 0xffff.
                if (!resp.RemoteRequest.TryGetValue(certInfoB.subjectKeyIdentifier, out var reqRes))
                {
                    sParams.ToList().ForEach(p => p.Result = 0xffff);
                    return;
                }

                // A service error for this key applies to the whole batch. Its message is kept in
                // LastErrorStr and its translated code is set on every job.
                if (reqRes.ErrorCode != Depository.ErrorCode.Success)
                {
                    EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgServerRespError, (int)reqRes.ErrorCode, reqRes.ErrorMessage));
                    LastErrorStr = reqRes.ErrorMessage;
                    sParams.ToList().ForEach(p => p.Result = TranslateError(reqRes.ErrorCode));
                    return;
                }

                foreach (var s in sRemoteData)
                {
                    // Jobs that failed before the request was sent have no reply entry and keep
                    // their local error code.
                    if (s.Param.Result != 0) continue; 
                    // A job whose Index is missing from the reply gets 0xffff. The other jobs are
                    // still processed.
                    if (!reqRes.RemoteRequestData.TryGetValue(s.Index, out var cloudRemote))
                    {
                        s.Param.Result = 0xffff;
                        continue;
                    }

                    // The server's per-request CryptResult becomes the job's result, and a nonzero
                    // value stops processing of that job.
                    s.Param.Result = cloudRemote.CryptResult;
                    if (s.Param.Result != 0)
                    {
                        EdiLogger.LogError("SmatrId.CreateContainer", string.Format(Msg.MsgCommonError, cloudRemote.CryptResult, cloudRemote.CryptMessage));
                        continue;
                    }
                    
                    var node = Convert.FromBase64String(cloudRemote.RemoteRequestResponse);
                    // The response must be loaded into the same context that produced the request,
                    // otherwise the context cannot return the signature.
                    s.Param.Result = UniCryptWrapper.UCLRMT_LoadRemoteResponse(s.Context, node, node.Length);
                    if (s.Param.Result != 0)
                    {
                        // For native results 106 and 16 only, the CSP token error and CSP message
                        // are added to LastErrorStr. Every nonzero result is still logged as a
                        // bare number.
                        if (s.Param.Result == 106 || s.Param.Result == 16)
                        {
                            LastErrorStr = Msg.MsgKeystoreError + GetCspTokenError() + ", " + UniCryptWrapper.GetLastCSPMessage();
                            EdiLogger.LogError("UCLRMT_LoadRemoteResponse", LastErrorStr);
                        }
                        EdiLogger.LogError("UCLRMT_LoadRemoteResponse", s.Param.Result.ToString());
                        continue;
                    }

                    // The signature container is read with the same two-call size pattern as the
                    // request blob: size query with null, then fill, then trim.
                    var containerSize = 0;
                    if (s.Param.CadesSign)
                    {
                        // CAdES jobs read the container through UCLRMT_GetRemoteCADES using the
                        // job's ReqId.
                        s.Param.Result = UniCryptWrapper.UCLRMT_GetRemoteCADES(s.Context, s.ReqId, null, ref containerSize);
                        if (s.Param.Result != 0)
                        {
                            if (s.Param.Result == 106 || s.Param.Result == 16)
                            {
                                LastErrorStr = Msg.MsgKeystoreError + GetCspTokenError() + ", " + UniCryptWrapper.GetLastCSPMessage();
                                EdiLogger.LogError("UCLRMT_GetRemoteCADES 1", LastErrorStr);
                            }

                            EdiLogger.LogError("UCLUA1_GetRemoteCADES 1", s.Param.Result.ToString());
                            continue;
                        }

                        var container = new byte[containerSize];
                        s.Param.Result = UniCryptWrapper.UCLRMT_GetRemoteCADES(s.Context, s.ReqId, container, ref containerSize);
                        if (s.Param.Result != 0)
                        {
                            if (s.Param.Result == 106 || s.Param.Result == 16)
                            {
                                LastErrorStr = Msg.MsgKeystoreError + GetCspTokenError() + ", " + UniCryptWrapper.GetLastCSPMessage();
                                EdiLogger.LogError("UCLRMT_GetRemoteCADES 2", LastErrorStr);
                            }

                            EdiLogger.LogError("UCLUA1_GetRemoteCADES 2", s.Param.Result.ToString());
                            continue;
                        }
                        if (container.Length != containerSize)
                        {
                            Array.Resize(ref container, containerSize);
                        }
                        s.Param.Container = container;
                    }
                    else
                    {
                        // Non-CAdES jobs use the UCLUA1 getter, with the same size-query, fill and
                        // error handling.
                        s.Param.Result = UniCryptWrapper.UCLUA1_GetRemoteCADES(s.Context, s.ReqId, null, ref containerSize);
                        if (s.Param.Result != 0)
                        {
                            if (s.Param.Result == 106 || s.Param.Result == 16)
                            {
                                LastErrorStr = Msg.MsgKeystoreError + GetCspTokenError() + ", " + UniCryptWrapper.GetLastCSPMessage();
                                EdiLogger.LogError("UCLUA1_GetRemoteCADES 1", LastErrorStr);
                            }

                            EdiLogger.LogError("UCLUA1_GetRemoteCADES 1", s.Param.Result.ToString());
                            continue;
                        }

                        var container = new byte[containerSize];
                        s.Param.Result = UniCryptWrapper.UCLUA1_GetRemoteCADES(s.Context, s.ReqId, container, ref containerSize);
                        if (s.Param.Result != 0)
                        {
                            if (s.Param.Result == 106 || s.Param.Result == 16)
                            {
                                LastErrorStr = Msg.MsgKeystoreError + GetCspTokenError() + ", " + UniCryptWrapper.GetLastCSPMessage();
                                EdiLogger.LogError("UCLUA1_GetRemoteCADES 2", LastErrorStr);
                            }

                            EdiLogger.LogError("UCLUA1_GetRemoteCADES 2", s.Param.Result.ToString());
                            continue;
                        }
                        if (container.Length != containerSize)
                        {
                            Array.Resize(ref container, containerSize);
                        }
                        s.Param.Container = container;
                    }
                }
            } finally
            {
                // Only contexts that were created and recorded are freed, and each is freed
                // exactly once, after all reply processing has finished.
                foreach (var s in sRemoteData)
                {
                    if (s.Context != IntPtr.Zero) UniCryptWrapper.UCLRMT_DeleteRemoteContext(s.Context);
                }
            }
        }

        /// <summary>
        ///     Шифруем данные
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="data"></param>
        /// <param name="cert"></param>
        /// <param name="password"></param>
        /// <param name="recipientCerts"></param>
        /// <param name="envelope"></param>
        /// <param name="cadesEncrypt"></param>
        /// <returns></returns>
        public static int Encrypt(long userId, byte[] data, byte[] cert, string password, List<byte[]> recipientCerts, out byte[] envelope, bool cadesEncrypt)
        {
            // envelope stays null on every failure before the final result is read.
            envelope = null;

            var icerr = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo certInfoB);
            if (icerr != 0)
            {
                return icerr;
            }

            icerr = CheckServerCert(userId);
            if (icerr != 0)
            {
                return icerr;
            }

            // One context serves the whole operation, and the finally block deletes it on every
            // path after this point.
            icerr = UniCryptWrapper.UCLRMT_CreateRemoteContext(cert, cert.Length, out var context);
            if (icerr != 0)
            {
                EdiLogger.LogError("UCLRMT_CreateRemoteContext", icerr.ToString());
                return icerr;
            }

            try
            {
                // Request-id buffer filled by the native encrypt call and passed again to
                // GetRemoteEncrypted to select this request's result.
                var reqId = new byte[65];
                // The native encrypt functions take recipient certificates as pointer and length
                // records. Each certificate is therefore copied into unmanaged memory allocated
                // with AllocHGlobal.
                var recipientsPtrs = new UARecord[recipientCerts.Count];
                
                for (var i = 0; i < recipientCerts.Count; i++)
                {
                    recipientsPtrs[i].data = Marshal.AllocHGlobal(recipientCerts[i].Length);
                    Marshal.Copy(recipientCerts[i], 0, recipientsPtrs[i].data, recipientCerts[i].Length);
                    recipientsPtrs[i].datalen = recipientCerts[i].Length;
                }

                // cadesEncrypt selects the UCLRMT encrypt function; otherwise the UCLUA1 variant
                // is used. The same flag selects the matching getter later.
                if (cadesEncrypt)
                {                
                    icerr = UniCryptWrapper.UCLRMT_EncryptDataRemote(context, reqId, recipientsPtrs, recipientsPtrs.Length, data, data.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_EncryptDataRemote", icerr.ToString());
                    }
                }
                else
                {
                    icerr = UniCryptWrapper.UCLUA1_EncryptDataRemote(context, reqId, recipientsPtrs, recipientsPtrs.Length, data, data.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLUA1_EncryptDataRemote", icerr.ToString());
                    }
                }
                // The unmanaged copies are freed before icerr is checked, so they are released
                // after a failed encrypt call as well as a successful one.
                for (var i = 0; i < recipientCerts.Count; i++)
                {
                    Marshal.FreeHGlobal(recipientsPtrs[i].data);
                }
                if (icerr != 0)
                {
                    return icerr;
                }

                var dataSize = 0;
                var reqSize = 0;
                // Two-call size query for the request blob, then the buffer is trimmed to the
                // reported length.
                icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(context, null, ref dataSize, ref reqSize);
                if (icerr != 0)
                {
                    EdiLogger.LogError("UCLRMT_GetRemoteRequest 1", icerr.ToString());
                    return icerr;
                }

                var req = new byte[dataSize];
                icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(context, req, ref dataSize, ref reqSize);
                if (icerr != 0)
                {
                    EdiLogger.LogError("UCLRMT_GetRemoteRequest 2", icerr.ToString());
                    return icerr;
                }
                if (req.Length != dataSize)
                {
                    Array.Resize(ref req, dataSize);
                }

                // The request is sent as index 0 under the certificate's subject key identifier,
                // and the reply is looked up by that same key and index.
                icerr = CallDoOperations(userId, cert, new RequestDoOperations
                {
                    Cert = Convert.ToBase64String(cert),
                    RemoteRequests = new Dictionary<string, OperRemoteRequest>
                    {
                        {
                            certInfoB.subjectKeyIdentifier, new OperRemoteRequest
                            {
                                Password = password,
                                RemoteRequestData = new Dictionary<int, OperRemoteRequestData>
                                {
                                    {0, new OperRemoteRequestData {Data = Convert.ToBase64String(req)}}
                                }
                            }
                        }
                    }
                },
                    out var resp);

                if (icerr != 0)
                {
                    return icerr;
                }

                // A missing key entry or missing index 0 in the reply is reported as 0xffff.
                if (!resp.RemoteRequest.TryGetValue(certInfoB.subjectKeyIdentifier, out var reqRes))
                {
                    return 0xffff;
                }

                if (!reqRes.RemoteRequestData.TryGetValue(0, out var cloudRemote))
                {
                    return 0xffff;
                }

                // A nonzero CryptResult from the server is logged and returned unchanged, and
                // envelope stays null.
                icerr = cloudRemote.CryptResult;
                if (icerr == 0)
                {
                    var node = Convert.FromBase64String(cloudRemote.RemoteRequestResponse);
                    // Loading the response into the original context is what makes the encrypted
                    // envelope readable from it.
                    icerr = UniCryptWrapper.UCLRMT_LoadRemoteResponse(context, node, node.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_LoadRemoteResponse", icerr.ToString());
                        return icerr;
                    }

                    var envSize = 0;
                    if (cadesEncrypt)
                    {
                        icerr = UniCryptWrapper.UCLRMT_GetRemoteEncrypted(context, reqId, null, ref envSize);
                        if (icerr != 0)
                        {
                            EdiLogger.LogError("UCLRMT_GetRemoteEncrypted 1", icerr.ToString());
                            return icerr;
                        }

                        envelope = new byte[envSize];
                        icerr = UniCryptWrapper.UCLRMT_GetRemoteEncrypted(context, reqId, envelope, ref envSize);
                        if (icerr != 0)
                        {
                            EdiLogger.LogError("UCLRMT_GetRemoteEncrypted 2", icerr.ToString());
                            return icerr;
                        }
                    }
                    else
                    {
                        // The UCLUA1 getter takes the sender certificate again, unlike the UCLRMT
                        // getter. Both use the two-call size pattern.
                        icerr = UniCryptWrapper.UCLUA1_GetRemoteEncrypted(context, reqId, cert, cert.Length, null, ref envSize);
                        if (icerr != 0)
                        {
                            EdiLogger.LogError("UCLUA1_GetRemoteEncrypted 1", icerr.ToString());
                            return icerr;
                        }

                        envelope = new byte[envSize];
                        icerr = UniCryptWrapper.UCLUA1_GetRemoteEncrypted(context, reqId, cert, cert.Length, envelope, ref envSize);
                        if (icerr != 0)
                        {
                            EdiLogger.LogError("UCLUA1_GetRemoteEncrypted 2", icerr.ToString());
                            return icerr;
                        }
                    }

                    // Trims the envelope to the final size the native library reported.
                    if (envelope.Length != envSize)
                    {
                        Array.Resize(ref envelope, envSize);
                    }
                }
                else
                {
                    EdiLogger.LogError("SmatrId.Encrypt", string.Format(Msg.MsgCommonError, cloudRemote.CryptResult, cloudRemote.CryptMessage));
                }

                return icerr;
            }
            finally
            {
                UniCryptWrapper.UCLRMT_DeleteRemoteContext(context);
            }
        }

        /// <summary>
        /// Дешифруем данные
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="envelope"></param>
        /// <param name="password"></param>
        /// <param name="certOriginator"></param>
        /// <param name="certRecipient"></param>
        /// <param name="data"></param>
        /// <param name="cadesEncrypt"></param>
        /// <returns></returns>
        public static int Decrypt(long userId, byte[] envelope, string password, byte[] certOriginator, byte[] certRecipient, out byte[] data, bool cadesEncrypt)
        {
            data = null;

            // The recipient certificate, not the originator, determines the subjectKeyIdentifier
            // used to address the remote key.
            var icerr = UniCryptWrapper.UCL_Cert_GetExtStructB(certRecipient, out UAExtCertInfo certInfoB);
            if (icerr != 0)
            {
                return icerr;
            }

            icerr = CheckServerCert(userId);
            if (icerr != 0)
            {
                return icerr;
            }

            icerr = UniCryptWrapper.UCLRMT_CreateRemoteContext(certRecipient, certRecipient.Length, out var context);
            if (icerr != 0)
            {
                EdiLogger.LogError("UCLRMT_CreateRemoteContext", icerr.ToString());
                return icerr;
            }

            try
            {
                var reqId = new byte[65];

                // CAdES decryption gets the originator certificate. The UCLUA1 variant takes only
                // the envelope.
                if (cadesEncrypt)
                {                
                    icerr = UniCryptWrapper.UCLRMT_DecryptDataRemote(context, reqId, certOriginator, certOriginator.Length, envelope, envelope.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_DecryptDataRemote", icerr.ToString());
                    }
                } else {
                    icerr = UniCryptWrapper.UCLUA1_DecryptDataRemote(context, reqId, envelope, envelope.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLUA1_DecryptDataRemote", icerr.ToString());
                    }
                }
            
                if (icerr != 0)
                {
                    return icerr;
                }

                var dataSize = 0;
                var reqSize = 0;
                icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(context, null, ref dataSize, ref reqSize);
                if (icerr != 0)
                {
                    EdiLogger.LogError("UCLRMT_GetRemoteRequest 1", icerr.ToString());
                    return icerr;
                }

                var req = new byte[dataSize];
                icerr = UniCryptWrapper.UCLRMT_GetRemoteRequest(context, req, ref dataSize, ref reqSize);
                if (icerr != 0)
                {
                    EdiLogger.LogError("UCLRMT_GetRemoteRequest 2", icerr.ToString());
                    return icerr;
                }
                if (req.Length != dataSize)
                {
                    Array.Resize(ref req, dataSize);
                }

                // A single request is sent under index 0, authorised by the recipient key's
                // password.
                icerr = CallDoOperations(userId, certRecipient, new RequestDoOperations
                {
                    Cert = Convert.ToBase64String(certRecipient),
                    RemoteRequests = new Dictionary<string, OperRemoteRequest>
                    {
                        {
                            certInfoB.subjectKeyIdentifier, new OperRemoteRequest
                            {
                                Password = password,
                                RemoteRequestData = new Dictionary<int, OperRemoteRequestData>
                                {
                                    {0, new OperRemoteRequestData {Data = Convert.ToBase64String(req)}}
                                }
                            }
                        }
                    }
                },
                    out var resp);

                if (icerr != 0)
                {
                    return icerr;
                }

                if (!resp.RemoteRequest.TryGetValue(certInfoB.subjectKeyIdentifier, out var reqRes))
                {
                    return 0xffff;
                }

                if (!reqRes.RemoteRequestData.TryGetValue(0, out var cloudRemote))
                {
                    return 0xffff;
                }

                icerr = cloudRemote.CryptResult;
                if (icerr == 0)
                {
                    var node = Convert.FromBase64String(cloudRemote.RemoteRequestResponse);
                    icerr = UniCryptWrapper.UCLRMT_LoadRemoteResponse(context, node, node.Length);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_LoadRemoteResponse", icerr.ToString());
                        return icerr;
                    }

                    var dataSize1 = 0;
                    // Both decrypt variants read the plaintext through UCLRMT_GetRemoteDecrypted,
                    // using the same two-call size pattern.
                    icerr = UniCryptWrapper.UCLRMT_GetRemoteDecrypted(context, reqId, null, ref dataSize1);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_GetRemoteEncrypted 1", icerr.ToString());
                        return icerr;
                    }

                    data = new byte[dataSize1];
                    icerr = UniCryptWrapper.UCLRMT_GetRemoteDecrypted(context, reqId, data, ref dataSize1);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("UCLRMT_GetRemoteEncrypted 2", icerr.ToString());
                        return icerr;
                    }

                    // Trims data to the length reported by the second call.
                    if (icerr == 0 && data.Length != dataSize1)
                    {
                        Array.Resize(ref data, dataSize1);
                    }
                }
                else
                {
                    EdiLogger.LogError("SmatrId.Decrypt", string.Format(Msg.MsgCommonError, cloudRemote.CryptResult, cloudRemote.CryptMessage));
                }

                return icerr;
            }
            finally
            {
                UniCryptWrapper.UCLRMT_DeleteRemoteContext(context);
            }
        }

        /// <summary>
        /// Makes sure a usable server certificate and local key pair exist before any encrypted
        /// exchange. A cached certificate with 7 or more days left returns 0 at once. Otherwise the
        /// certificate is fetched with an unencrypted GetEncryptCert request. The local pair is
        /// created if absent, and the cache is updated only on service success.
        /// </summary>
        private static int CheckServerCert(long userId)
        {
            if (_ServerCert != null)
            {
                // The check counts from today's midnight. For example, an expiry 8 days away gives
                // 8 ≥ 7 and reuses the cache; 6.5 days forces a refetch on this call.
                if ((_ServerCertDateEnd - DateTime.Today).TotalDays >= 7)
                {
                    return 0;
                }
            }            
            
            var req = new Request
            {
                Command = Commands.GetEncryptCert
            };
            // This request is posted as plain JSON, unlike later commands, which are encrypted for
            // the certificate fetched here.
            var reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));

            byte[] respData;
            ResponseGetEncryptCert resp;
            try
            {
                // A WebException and any other exception both return 0xffff, with different
                // messages in LastErrorStr.
                respData = PostSmartIdData(reqData, userId);
            }
            catch (WebException exception)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", exception.ToString());
                LastErrorStr = string.Format(Msg.MsgUnableCloudKeyAccess, Environment.NewLine);
                return 0xffff;
            }
            catch (Exception ex)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", ex.ToString());
                LastErrorStr = Msg.MsgCloudKeyConnectionError + ex.Message;
                return 0xffff;
            }
            resp = JsonConvert.DeserializeObject<ResponseGetEncryptCert>(Encoding.UTF8.GetString(respData));
            if (resp.ErrorCode == Depository.ErrorCode.Success)
            {
                // The certificate arrives base64-encoded in Data, and its end date is taken from
                // the parsed extension info.
                var serverCert = Convert.FromBase64String(resp.Data);
                var icerr = UniCryptWrapper.UCL_Cert_GetExtStructB(serverCert, out UAExtCertInfo certInfo);
                // The local pair is generated only when none exists, so refreshing the server
                // certificate keeps the pair already in use.
                if (_EncryptCert == null)
                {
                    icerr = UniCryptWrapper.CreateSelfSignedCertificate(_EncryptPass, out var encryptKey, out var encryptCert);
                    if (icerr != 0)
                    {
                        return icerr;
                    }
                    _EncryptCert = encryptCert;
                    _EncryptKey = encryptKey;
                }

                // The cache is replaced only on service success. On a service error the previous
                // values stay in place, but the call still returns nonzero.
                _ServerCert = serverCert;
                _ServerCertDateEnd = certInfo.GetDateEnd;
            }
            else
            {
                EdiLogger.LogError("CloudKey.GetEncryptCert", string.Format("{0} {1}", (int) resp.ErrorCode, resp.ErrorMessage));
                LastErrorStr = resp.ErrorMessage;
            }
            // Success yields 0. Any other status is a translated code with LastErrorStr set from
            // the service message.
            return TranslateError(resp.ErrorCode);
        }

        /// <summary>
        /// Changes the password of the remote key identified by subjKeyId in three steps. First it
        /// posts the encrypted change request. Next it decrypts the reply to obtain a RequestId.
        /// Then it posts an encrypted result request for that RequestId until the status leaves
        /// WaitingForUserConfirmation and RequestProcessing. It returns 0 only when the final
        /// result is Success.
        /// </summary>
        public static int ChangePassword(long userId, string subjKeyId, string oldPas, string newPas)
        {
            var icerr = CheckServerCert(userId);
            if (icerr != 0)
            {
                return icerr;
            }

            var req = new RequestChangeKeysPassword
            {
                SubjectKeyIdentifier = subjKeyId,
                CurrentPassword = oldPas,
                NewPassword = newPas
            };
            var reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));

            byte[] encryptedPsChangeReq;
            // The cached server certificate is the only recipient, so only the service can read
            // the request.
            var recipients = new List<byte[]> {_ServerCert};
            // The JSON command is encrypted with the local pair for the server certificate. The
            // local certificate is sent beside it so the service can reply encrypted to this
            // client.
            icerr = UniCryptWrapper.EncryptDataSSCForRecipients(reqData, _EncryptCert, _EncryptKey, _EncryptPass, recipients,
                out encryptedPsChangeReq);
            if (icerr != 0)
            {
                return icerr;
            }

            reqData = encryptedPsChangeReq;

            byte[] respData;
            Response resp;
            try
            {
                var req1 = new Request
                {
                    Cert = Convert.ToBase64String(_EncryptCert),
                    Encrypted = Convert.ToBase64String(reqData)
                };
                reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req1));

                respData = PostSmartIdData(reqData, userId);
            }
            catch (WebException exception)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", exception.ToString());
                LastErrorStr = string.Format(Msg.MsgUnableCloudKeyAccess, Environment.NewLine);
                return 0xffff;
            }
            catch (Exception ex)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", ex.ToString());
                LastErrorStr = Msg.MsgCloudKeyConnectionError + ex.Message;
                return 0xffff;
            }
            resp = JsonConvert.DeserializeObject<Response>(Encoding.UTF8.GetString(respData));
            var errorCode = resp.ErrorCode;
            // The outer envelope status may be Success or either waiting state. Any other status
            // ends the call with the translated code.
            if (errorCode != Depository.ErrorCode.WaitingForUserConfirmation && errorCode != Depository.ErrorCode.RequestProcessing && errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgServerRespError, (int) errorCode, resp.ErrorMessage));
                LastErrorStr = resp.ErrorMessage;
                return TranslateError(errorCode);
            }

            // If decryption fails, the server certificate and the local pair are all cleared, so
            // the next CheckServerCert refetches the certificate and generates a new pair.
            icerr = UniCryptWrapper.DecryptDataSSC(Convert.FromBase64String(resp.Encrypted), _EncryptKey, _EncryptPass, _EncryptCert, _ServerCert, out var decryptedData);
            if (icerr != 0)
            {
                EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgDecodingServRespError, icerr));
                _ServerCert = null;
                _EncryptCert = null;
                _EncryptKey = null;
                return icerr;
            }

            var resp1 = JsonConvert.DeserializeObject<ResponseChangeKeysPassword>(Encoding.UTF8.GetString(decryptedData));
            errorCode = resp1.ErrorCode;
            // The decrypted inner status is checked against the same three accepted values as the
            // outer one.
            if (errorCode != Depository.ErrorCode.WaitingForUserConfirmation && errorCode != Depository.ErrorCode.RequestProcessing && errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgServerRespError, (int) errorCode, resp1.ErrorMessage));
                LastErrorStr = resp1.ErrorMessage;
                return TranslateError(errorCode);
            }

            // The result request carries only the RequestId. It is encrypted once, and the same
            // bytes are reposted on each pass of the loop below.
            var req2 = new RequestChangeKeysPasswordResult
            {
                RequestId = resp1.RequestId
            };
            reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req2));
            icerr = UniCryptWrapper.EncryptDataSSCForRecipients(reqData, _EncryptCert, _EncryptKey, _EncryptPass, recipients, out encryptedPsChangeReq);
            if (icerr != 0)
            {
                return icerr;
            }

            reqData = encryptedPsChangeReq;
            var req3 = new Request
            {
                Cert = Convert.ToBase64String(_EncryptCert),
                Encrypted = Convert.ToBase64String(reqData)
            };
                                    
            reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req3));

            // Success here only means the change request was accepted. Mapping it to
            // RequestProcessing forces at least one result request, which is what reports the
            // final outcome.
            if (errorCode == Depository.ErrorCode.Success)
            {
                errorCode = Depository.ErrorCode.RequestProcessing;
            }

            ResponseChangeKeysPasswordResult response1 = null;
            // Each pass posts the result request, requires the outer status to be Success,
            // decrypts the inner reply, and uses its status to decide whether to poll again.
            while (errorCode == Depository.ErrorCode.WaitingForUserConfirmation || errorCode == Depository.ErrorCode.RequestProcessing)
            {
                try
                {                   
                    respData = PostSmartIdData(reqData, userId);
                }
                catch (WebException exception1)
                {
                    EdiLogger.LogError("CloudKey.PostSmartIdData", exception1.ToString());
                    LastErrorStr = string.Format(Msg.MsgUnableCloudKeyAccess, Environment.NewLine);
                    return 0xffff;
                }
                catch (Exception ex)
                {
                    EdiLogger.LogError("CloudKey.PostSmartIdData", ex.ToString());
                    LastErrorStr = Msg.MsgCloudKeyConnectionError + ex.Message;
                    return 0xffff;
                }
                resp = JsonConvert.DeserializeObject<Response>(Encoding.UTF8.GetString(respData));
                errorCode = resp.ErrorCode;
                // Inside the loop the outer status must be exactly Success; a waiting status there
                // is treated as an error.
                if (errorCode != Depository.ErrorCode.Success)
                {
                    EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgServerRespError, (int) errorCode, resp.ErrorMessage));
                    LastErrorStr = resp.ErrorMessage;
                    return TranslateError(errorCode);
                }

                icerr = UniCryptWrapper.DecryptDataSSC(Convert.FromBase64String(resp.Encrypted), _EncryptKey, _EncryptPass, _EncryptCert, _ServerCert, out decryptedData);
                if (icerr != 0)
                {
                    EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgDecodingServRespError, icerr));
                    _ServerCert = null;
                    _EncryptCert = null;
                    _EncryptKey = null;
                    return icerr;
                }
                response1 = JsonConvert.DeserializeObject<ResponseChangeKeysPasswordResult>(Encoding.UTF8.GetString(decryptedData));
                // The status of the decrypted inner result decides whether to poll again.
                errorCode = response1.ErrorCode;
            }

            // A final inner status other than Success returns 0xffff rather than a translated
            // code. Its message, if any, goes to LastErrorStr.
            if (errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.ChangePassword", string.Format(Msg.MsgServerRespError, (int) errorCode, response1?.ErrorMessage));
                LastErrorStr = response1?.ErrorMessage;
                return 0xffff;
            }

            // response1 is assigned only inside the loop, so this reports an empty reply if no
            // result was ever parsed.
            if (response1 == null)
            {
                EdiLogger.LogError("CloudKey.ChangePassword", Msg.MsgServerRespEmpty);
                LastErrorStr = Msg.MsgServerRespEmpty;
                return 0xffff;
            }

            return TranslateError(errorCode);
        }

        /// <summary>
        /// Sends one encrypted DoOperations command and polls for its result, returning the
        /// decrypted ResponseDoOperationsResult through resp. Callers must have run CheckServerCert
        /// first. Unlike ChangePassword, the first reply may come unencrypted, each poll retries
        /// the post up to three times, and result requests are posted as plain JSON.
        /// </summary>
        private static int CallDoOperations(long userId, byte[] cert, RequestDoOperations req, out ResponseDoOperationsResult resp)
        {
            var reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req));

            byte[] respData;
            var recipients = new List<byte[]> {_ServerCert};
            
            resp = null;
            // The certificate's subject key identifier is sent in SubjectKeyIds of the result
            // request.
            var icerr = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo certInfo);
            if (icerr != 0)
            {
                return icerr;
            }

            // The command JSON, including key passwords, is encrypted for the server certificate
            // before posting.
            icerr = UniCryptWrapper.EncryptDataSSCForRecipients(reqData, _EncryptCert, _EncryptKey, _EncryptPass, recipients,
                out var encryptedPsChangeReq);
            if (icerr != 0)
            {
                return icerr;
            }

            reqData = encryptedPsChangeReq;

            ResponseDoOperations resp1;
            try
            {
                var req1 = new Request
                {
                    Cert = Convert.ToBase64String(_EncryptCert),
                    Encrypted = Convert.ToBase64String(reqData)
                };
                reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req1));

                respData = PostSmartIdData(reqData, userId);
            }
            catch (WebException exception)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", exception.ToString());
                LastErrorStr = string.Format(Msg.MsgUnableCloudKeyAccess, Environment.NewLine);
                return 0xffff;
            }
            catch (Exception ex)
            {
                EdiLogger.LogError("CloudKey.PostSmartIdData", ex.ToString());
                LastErrorStr = Msg.MsgCloudKeyConnectionError + ex.Message;
                return 0xffff;
            }
            resp1 = JsonConvert.DeserializeObject<ResponseDoOperations>(Encoding.UTF8.GetString(respData));
            var errorCode = resp1.ErrorCode;
            if (errorCode != Depository.ErrorCode.WaitingForUserConfirmation && errorCode != Depository.ErrorCode.RequestProcessing && errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgServerRespError, (int)errorCode, resp1.ErrorMessage));
                LastErrorStr = resp1.ErrorMessage;
                return TranslateError(errorCode);
            }

            ResponseDoOperations response1;
            // The first reply is decrypted only when it carries an Encrypted field. Otherwise the
            // outer object is used as it stands.
            if (resp1.Encrypted != null)
            {
                icerr = UniCryptWrapper.DecryptDataSSC(Convert.FromBase64String(resp1.Encrypted), _EncryptKey, _EncryptPass, _EncryptCert, _ServerCert,
                        out respData);
                if (icerr != 0)
                {
                    EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgDecodingServRespError, icerr));
                    _ServerCert = null;
                    _EncryptCert = null;
                    _EncryptKey = null;
                    return icerr;
                }
                response1 = JsonConvert.DeserializeObject<ResponseDoOperations>(Encoding.UTF8.GetString(respData));
                errorCode = response1.ErrorCode;
            }
            else
            {
                response1 = resp1;
            }

            if (errorCode != Depository.ErrorCode.WaitingForUserConfirmation && errorCode != Depository.ErrorCode.RequestProcessing && errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgServerRespError, (int)errorCode, response1.ErrorMessage));
                LastErrorStr = response1.ErrorMessage;
                return TranslateError(errorCode);
            }

            // The result request is not encrypted. It identifies the local certificate, the
            // RequestId from the first reply and the key identifier.
            var req3 = new RequestDoOperationsResult
            {
                Cert = Convert.ToBase64String(_EncryptCert),
                RequestId = response1.RequestId,
                SubjectKeyIds = new[] { certInfo.subjectKeyIdentifier }
            };
            reqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req3));

            // Success is turned into RequestProcessing so the loop always fetches at least one
            // result, because the operation results arrive only in the result reply.
            if (errorCode == Depository.ErrorCode.Success)
            {
                errorCode = Depository.ErrorCode.RequestProcessing;
            }

            while (errorCode == Depository.ErrorCode.WaitingForUserConfirmation || errorCode == Depository.ErrorCode.RequestProcessing)
            {
                // Each poll gets up to three posting attempts, and retryCnt is reset on every
                // pass. For example, two failures then a success leave exception2 null and use the
                // third reply. Three failures report only the last exception.
                var retryCnt = 0;
                Exception exception2;
                do
                {
                    try
                    {
                        respData = PostSmartIdData(reqData, userId);
                        exception2 = null;
                        break;
                    }
                    catch (Exception ex2)
                    {
                        exception2 = ex2;
                    }

                    retryCnt++;
                } while (retryCnt < 3);

                // After three failed attempts, a WebException gives the access message and any
                // other exception gives the connection message; both return 0xffff.
                if (exception2 is WebException exception)
                {
                    EdiLogger.LogError("CloudKey.PostSmartIdData", exception.ToString());
                    LastErrorStr = string.Format(Msg.MsgUnableCloudKeyAccess, Environment.NewLine);
                    return 0xffff;
                }

                if (exception2 != null)
                {
                    EdiLogger.LogError("CloudKey.PostSmartIdData", exception2.ToString());
                    LastErrorStr = Msg.MsgCloudKeyConnectionError + exception2.Message;
                    return 0xffff;
                }

                resp1 = JsonConvert.DeserializeObject<ResponseDoOperations>(Encoding.UTF8.GetString(respData));
                errorCode = resp1.ErrorCode;
                // Only RequestProcessing keeps polling at this point. WaitingForUserConfirmation,
                // like any other non-Success status, falls through to the error return below.
                if (errorCode == Depository.ErrorCode.RequestProcessing) continue;

                if (errorCode != Depository.ErrorCode.Success)
                {
                    EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgServerRespError, (int) errorCode, resp1.ErrorMessage));
                    LastErrorStr = resp1.ErrorMessage;
                    return TranslateError(errorCode);
                }

                // A present, non-empty Encrypted field is decrypted and parsed. Otherwise the raw
                // reply bytes are parsed directly as ResponseDoOperationsResult.
                if (resp1.Encrypted?.Any() == true)
                {
                    icerr = UniCryptWrapper.DecryptDataSSC(Convert.FromBase64String(resp1.Encrypted), _EncryptKey, _EncryptPass, _EncryptCert, _ServerCert,
                        out respData);
                    if (icerr != 0)
                    {
                        EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgDecodingServRespError, icerr));
                        _ServerCert = null;
                        _EncryptCert = null;
                        _EncryptKey = null;
                        return icerr;
                    }
                    resp = JsonConvert.DeserializeObject<ResponseDoOperationsResult>(Encoding.UTF8.GetString(respData));
                }
                else
                {
                    resp = JsonConvert.DeserializeObject<ResponseDoOperationsResult>(Encoding.UTF8.GetString(respData));
                }
                // The inner result status can itself be a waiting status, in which case the loop
                // polls again.
                errorCode = resp.ErrorCode;
            }

            // A final non-Success status returns 0xffff rather than a translated code. resp may
            // still hold the failed result for logging.
            if (errorCode != Depository.ErrorCode.Success)
            {
                EdiLogger.LogError("CloudKey.DoOperations", string.Format(Msg.MsgServerRespError, (int)errorCode, resp?.ErrorMessage));
                LastErrorStr = resp?.ErrorMessage;
                return 0xffff;
            }

            if (resp == null)
            {
                EdiLogger.LogError("CloudKey.DoOperations", Msg.MsgServerRespEmpty);
                return 0xffff;
            }

            return TranslateError(errorCode);
        }

        /// <summary>
        /// Builds the UTF-8 JSON body of a key-generation request. Each UAReqInfo is converted to a
        /// request record, or null when absent. ParamsId comes from req1 or falls back to
        /// enDSTU4145_KUPINA_PB6. OrgType is 1 when isJur is true. Period is certYears minus one,
        /// so a 2-year certificate sends 1.
        /// </summary>
        public static byte[] CreateGenKeysReq(string edrpou, bool isJur, int certYears, UAReqInfo? req1, UAReqInfo? req2, string password)
        {
            var req = new RequestGenerateKeys
            {
                Request1 = UAReqInfoToUaRequestInfo(req1),
                Request2 = UAReqInfoToUaRequestInfo(req2),
                Password = password, 
                ParamsId = req1.HasValue ? (TenSigningScheme) req1.Value.paramsId : TenSigningScheme.enDSTU4145_KUPINA_PB6
            };

            var meParams = new MeRequestGenerateKeys
            {
                Request = req,
                Edrpou = edrpou,
                OrgType = isJur ? 1 : 0,
                Period = certYears - 1
            };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(meParams));
        }

        /// <summary>
        /// Parses a key-generation reply of the form result element, code and message attributes,
        /// and a data child holding base64 JSON. A missing element, attribute or data returns 1. A
        /// nonzero code throws ApplicationException with the service message or the bare code. On
        /// success the first PKCS#10 request and key id are always filled; the second pair only
        /// when Request2P10 is present.
        /// </summary>
        public static int ParseGenKeysResp(byte[] reqData, out byte[] request1, out string privateKeyId1, out byte[] request2, out string privateKeyId2)
        {
            // A null XmlResolver keeps XmlDocument from resolving external entities or DTDs
            // referenced by the reply.
            var tmpDoc = new XmlDocument { XmlResolver = null };
            // Парсим ответ сервиса
            request1 = null;
            privateKeyId1 = null;
            request2 = null;
            privateKeyId2 = null;

            using (var br = new MemoryStream(reqData))
            {
                tmpDoc.Load(br);
            }

            var result = tmpDoc.SelectSingleNode("/result");

            if (result?.Attributes == null)
            {
                EdiLogger.LogError(Msg.MsgResponceParsingError);
                return 1;
            }

            // Проверяем код
            var errCodeAttr = result.Attributes.GetNamedItem("code") as XmlAttribute;
            if (string.IsNullOrEmpty(errCodeAttr?.Value))
            {
                EdiLogger.LogError(Msg.MsgResponceParsingError);
                return 1;
            }

            // A non-numeric code attribute makes Convert.ToInt32 throw FormatException instead of
            // returning 1.
            var errorCode = Convert.ToInt32(errCodeAttr.Value);

            if (errorCode != 0)
            {
                errCodeAttr = result.Attributes.GetNamedItem("message") as XmlAttribute;

                if (string.IsNullOrEmpty(errCodeAttr?.Value))
                {
                    EdiLogger.LogError(Msg.MsgResponceParsingError + errorCode);
                    throw new ApplicationException(Msg.MsgResponceParsingError + errorCode);
                }
                else
                {
                    EdiLogger.LogError(Msg.MsgResponceParsingError + errCodeAttr.Value);
                    throw new ApplicationException(Msg.MsgResponceParsingError + errCodeAttr.Value);
                }
            }

            // Получаем данные
            result = result.SelectSingleNode("data");

            if (string.IsNullOrEmpty(result?.FirstChild?.Value))
            {
                EdiLogger.LogError(Msg.MsgResponceParsingError);
                return 1;
            }

            // The data text is base64 of UTF-8 JSON, so it is decoded twice before deserialising.
            var resp = JsonConvert.DeserializeObject<ResponseGenerateKeysResult>(Encoding.UTF8.GetString(Convert.FromBase64String(result.FirstChild.Value)));
            request1 = Convert.FromBase64String(resp.Request1P10);
            privateKeyId1 = resp.SubjectKeyIdentifier1;
            // The second request is optional; when Request2P10 is empty, request2 and
            // privateKeyId2 stay null.
            if (!string.IsNullOrEmpty(resp.Request2P10))
            {
                request2 = Convert.FromBase64String(resp.Request2P10);
                privateKeyId2 = resp.SubjectKeyIdentifier2;
            }

            return 0;
        }

        /// <summary>
        /// Copies a native UAReqInfo into the JSON request model. A null input gives null, so an
        /// absent second request is omitted. The public-key algorithm and its OID string,
        /// IsKeyInDevice and the "UAH" default currency are fixed here, and nonzero native flags
        /// become true.
        /// </summary>
        private static UaRequestInfo UAReqInfoToUaRequestInfo(UAReqInfo? req)
        {
            if (req == null)
            {
                return null;
            }
            var reqV = req.Value;
            var res = new UaRequestInfo
            {
                Subject = new UaSubjectInfo
                {
                    Edrpou = reqV.EDRPOU,
                    Drfo = reqV.DRFO,
                    Name = reqV.Name,
                    Email = reqV.Email,
                    Title = reqV.Title,
                    PostalCode = reqV.PostalCode,
                    Obl = reqV.Obl,
                    Rayon = reqV.Rayon,
                    Address = reqV.Adres,
                    Tel = reqV.Tel,
                    Qualifier = reqV.Qualifier,
                    Surname = reqV.Surname,
                    GivenName = reqV.GivenName,
                    SerialNumber = reqV.SerialNumber,
                    OrganizationName = reqV.OrganizationName,
                    OrganizationalUnitName = reqV.OrganizationalUnitName,
                    Eddru = reqV.EDDRU
                },
                PkAlg = TenPublicKeyAlgorithm.enDSTU4145_ALG,
                PkAlgOid = "1.2.804.2.1.1.1.1.3.1.1",
                IsQualified = reqV.IsQualified!=0,
                HasLimitValue = reqV.HasLimitValue!=0,
                CurrencyCode = string.IsNullOrEmpty(reqV.CurrencyCode) ? "UAH" : reqV.CurrencyCode,
                Amount = reqV.Amount,
                Exponent = reqV.Exponent,
                KeyUsage = (TenKeyUsage)reqV.KeyUsage,
                ExtKeyUsage = (TenExtKeyUsage)reqV.ExtKeyUsage,
                IsKeyInDevice = true,
                ExtKeyUsageExt = null
            };
            
            // A nonzero length means the native struct points to an array of OIDs. Each TOID is
            // converted to a string by its explicit cast. A null parse result leaves
            // ExtKeyUsageExt null.
            if (reqV.ExtKeyUsageExtLen != 0)
            {
                var eKuArrPtr = TOID.ParseNativeArray(reqV.ExtKeyUsageExt, reqV.ExtKeyUsageExtLen);
                if (eKuArrPtr != null)
                {
                    var eKuList = new List<string>();
                    foreach (TOID kuOid in eKuArrPtr)
                    {
                        eKuList.Add((string) kuOid);
                    }
                    res.ExtKeyUsageExt = eKuList.ToArray();
                }
            }
            return res;
        }

        /// <summary>
        /// Serialises the phone number into the UTF-8 JSON body for the send-code call.
        /// </summary>
        public static byte[] CreatePhoneSendCodeReq(string phone)
        {
            var rec = new PhoneValidationSendCodeReq
            {
                Phone = phone
            };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rec));
        }

        /// <summary>
        /// Serialises the phone number and the one-time code into the UTF-8 JSON body for the
        /// check-code call.
        /// </summary>
        public static byte[] CreatePhoneCheckCodeReq(string phone, string code)
        {
            var rec = new PhoneValidationCheckCodeReq
            {
                Phone = phone,
                OTP = code
            };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rec));
        }

        /// <summary>
        /// Checks a phone-validation reply of the form result element with a code attribute. It
        /// returns 0 for code 0 and 1 when the element or code is missing, and throws
        /// ApplicationException for a nonzero code. message is left null here; the failure text
        /// reaches callers only through the exception.
        /// </summary>
        public static int ParsePhoneValidationResp(byte[] reqData, out string message)
        {
            var tmpDoc = new XmlDocument { XmlResolver = null };
            // Парсим ответ сервиса
            message = null;            

            using (var br = new MemoryStream(reqData))
            {
                tmpDoc.Load(br);
            }

            var result = tmpDoc.SelectSingleNode("/result");

            if (result?.Attributes == null)
            {
                EdiLogger.LogError(Msg.MsgResponceParsingError);
                return 1;
            }

            // Проверяем код
            var errCodeAttr = result.Attributes.GetNamedItem("code") as XmlAttribute;
            if (string.IsNullOrEmpty(errCodeAttr?.Value))
            {
                EdiLogger.LogError(Msg.MsgResponceParsingError);
                return 1;
            }

            var errorCode = Convert.ToInt32(errCodeAttr.Value);

            if (errorCode != 0)
            {
                errCodeAttr = result.Attributes.GetNamedItem("message") as XmlAttribute;

                if (string.IsNullOrEmpty(errCodeAttr?.Value))
                {
                    EdiLogger.LogError(Msg.MsgPhoneVerifError + errorCode);
                    throw new ApplicationException(Msg.MsgPhoneVerifError + errorCode);
                }
                
                EdiLogger.LogError(Msg.MsgPhoneVerifError + errCodeAttr.Value);
                throw new ApplicationException(Msg.MsgPhoneVerifError + errCodeAttr.Value);
            }

            return 0;
        }

        /// <summary>
        /// Requests a verification code for phone. A fresh self-signed key pair is made for this
        /// call alone and the endpoint's certificate is fetched. The JSON request is encrypted for
        /// that certificate and posted to /phonesendcode, and the reply is decrypted with the same
        /// pair. Parser exceptions become code 12 with their message; exceptions from the HTTP
        /// calls are not caught here.
        /// </summary>
        public static int SendPhoneValidationReq(string phone, long userId, out string message)
        {
            var extKeyLen = 0;
            var keyLen = 0;
            // First call with null buffers only reports the two output sizes; the second call
            // fills buffers of those sizes, which are then trimmed.
            var icerr = UniCryptWrapper.UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, null, null, ref extKeyLen, null, ref keyLen);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            var key = new byte[keyLen];
            var extKey = new byte[extKeyLen];
            icerr = UniCryptWrapper.UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, null, extKey, ref extKeyLen, key, ref keyLen);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            if (extKeyLen != extKey.Length)
            {
                Array.Resize(ref extKey, extKeyLen);
            }
            if (keyLen != key.Length)
            {
                Array.Resize(ref key, keyLen);
            }
            
            var req = CreatePhoneSendCodeReq(phone);
            var valrerelOfficeCert = ValrerelOfficeGetServerCert(userId);
            // No key password is passed for the per-call pair, unlike the cached pair used for the
            // other service.
            icerr = UniCryptWrapper.EncryptDataSSCForRecipients(req, key, extKey, null,
                new List<byte[]> {valrerelOfficeCert}, out var sscData);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            var valrerelOfficeResponse = ValrerelOfficeInvokeServerPhoneSend(userId, sscData);
            // The reply must be decrypted with the pair created at the start of this call and
            // checked against the same endpoint certificate.
            icerr = UniCryptWrapper.DecryptDataSSC(valrerelOfficeResponse, extKey, null, key, valrerelOfficeCert, out var reqData);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            try
            {
                icerr = ParsePhoneValidationResp(reqData, out message);
                
            }
            catch (Exception e)
            {
                // A parser exception, including a service-reported failure, is turned into return
                // code 12 with the exception text in message.
                icerr = 12;
                message = e.Message;
            }
            return icerr;
        }

        /// <summary>
        /// Submits the one-time code for phone with the same per-call key pair, encrypt, post,
        /// decrypt and parse sequence as SendPhoneValidationReq, posting to /phonecheckcode.
        /// </summary>
        public static int CheckPhoneValidationReq(string phone, string code, long userId, out string message)
        {
            var extKeyLen = 0;
            var keyLen = 0;
            // The first call reports the two output sizes; the second fills the buffers, which are
            // then trimmed as in SendPhoneValidationReq.
            var icerr = UniCryptWrapper.UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, null, null, ref extKeyLen, null, ref keyLen);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            var key = new byte[keyLen];
            var extKey = new byte[extKeyLen];
            icerr = UniCryptWrapper.UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, null, extKey, ref extKeyLen, key, ref keyLen);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            if (extKeyLen != extKey.Length)
            {
                Array.Resize(ref extKey, extKeyLen);
            }
            if (keyLen != key.Length)
            {
                Array.Resize(ref key, keyLen);
            }

            var req = CreatePhoneCheckCodeReq(phone, code);
            var valrerelOfficeCert = ValrerelOfficeGetServerCert(userId);
            icerr = UniCryptWrapper.EncryptDataSSCForRecipients(req, key, extKey, null,
                new List<byte[]> {valrerelOfficeCert}, out var sscData);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            // An HTTP failure surfaces as a CertAdmRemoteException from ValrerelOfficeInvokeServer
            // rather than as a return code.
            var valrerelOfficeResponse = ValrerelOfficeInvokeServerPhoneCheck(userId, sscData);
            icerr = UniCryptWrapper.DecryptDataSSC(valrerelOfficeResponse, extKey, null, key, valrerelOfficeCert, out var reqData);
            if (icerr != 0)
            {
                message = null;
                return icerr;
            }
            try
            {
                icerr = ParsePhoneValidationResp(reqData, out message);
            }
            catch (Exception e)
            {
                // As in the send step, a parser exception becomes return code 12 with its text in
                // message.
                icerr = 12;
                message = e.Message;
            }
            return icerr;
        }

        /// <summary>
        /// Posts a request body to the configured SmartIdUrl and returns the raw reply bytes. The
        /// body is gzip-compressed and labelled as gzipped JSON. The upload runs inside
        /// WAFLogger.InvokeWithLog, and exceptions from UploadData reach the callers, which turn
        /// them into 0xffff.
        /// </summary>
        private static byte[] PostSmartIdData(byte[] data, long userId)
        {
            using (var webclient = new ServiceWebClient(true))
            {
                using (var ms = new MemoryStream())
                {
                    // The GZipStream must be disposed before ms.ToArray, because disposing flushes
                    // the final compressed block and trailer; reading earlier would give a
                    // truncated stream.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress))
                    {
                        gz.Write(data, 0, data.Length);
                    }
                    data = ms.ToArray();
                }
                webclient.Headers[HttpRequestHeader.ContentType] = @"application/json";
                webclient.Headers[HttpRequestHeader.ContentEncoding] = @"gzip";
                byte[] respData = null;
                // respData is captured from inside the lambda and stays null if InvokeWithLog does
                // not run it.
                WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Cfg.Crypt.SmartIdUrl,
                () => {
                    respData = webclient.UploadData(Cfg.Crypt.SmartIdUrl, data);
                });
                return respData;
            }
        }

        /// <summary>
        /// Fetches the endpoint's certificate by posting an empty body to /servercert.
        /// </summary>
        private static byte[] ValrerelOfficeGetServerCert(long userId) { return ValrerelOfficeInvokeServer(userId, null, "/servercert"); }
        /// <summary>
        /// Posts the encrypted send-code request to /phonesendcode.
        /// </summary>
        private static byte[] ValrerelOfficeInvokeServerPhoneSend(long userId, byte[] reqData) { return ValrerelOfficeInvokeServer(userId, reqData, "/phonesendcode"); }
        /// <summary>
        /// Posts the encrypted check-code request to /phonecheckcode.
        /// </summary>
        private static byte[] ValrerelOfficeInvokeServerPhoneCheck(long userId, byte[] reqData) { return ValrerelOfficeInvokeServer(userId, reqData, "/phonecheckcode"); }
        /// <summary>
        /// Calls the endpoint at the given path and normalises failures. A CertAdmRemoteException
        /// passes through unchanged. Any other exception is wrapped in a CertAdmRemoteException
        /// whose message uses the innermost exception's text, with the original kept as
        /// InnerException.
        /// </summary>
        private static byte[] ValrerelOfficeInvokeServer(long userId, byte[] signedData, string path)
        {
            try
            {
                return ValrerelOfficeGetResponse(userId, signedData, path);
            }
            catch (CertAdmRemoteException)
            {
                throw;
            }
            catch (Exception e1)
            {
                Exception ex = e1;
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                throw new CertAdmRemoteException(Msg.MsgServerCallingErr + ex.Message, e1);
            }
        }

        /// <summary>
        /// Posts data, or an empty body when data is null, to the configured API URL plus path and
        /// returns the full reply body. It throws on a status other than OK and on a truncated
        /// body.
        /// </summary>
        private static byte[] ValrerelOfficeGetResponse(long userId, byte[] data, string path)
        {
            string fullUrl = Cfg.Crypt.VALRERELOfficeApiUrl + path;
            var r = WebRequest.Create(fullUrl) as HttpWebRequest;
            string proxyUrl;
            ushort proxyPort;
            WebProxy proxy;
            // A proxy is used only when the configuration returns one for this URL, with explicit
            // credentials when a user name is set and the default network credentials otherwise.
            if (Cfg.WebProxy.ProxyForUrl(fullUrl, out proxyUrl, out proxyPort))
            {
                proxy = new WebProxy(proxyUrl, proxyPort);
                if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                {
                    proxy.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                }
                else
                {
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
            }
            else
            {
                // Without a configured proxy an empty WebProxy with no address is assigned, rather
                // than leaving the request's default proxy setting in place.
                proxy = new WebProxy();
            }

            r.Proxy = proxy;
            r.Method = "POST";
            r.ContentType = @"application/octet";
            // ContentLength must match the bytes written; with no data it is 0 and no request
            // stream is opened.
            r.ContentLength = (data != null) ? data.Length : 0;
            r.Timeout = 600000; // 10 хв

            if (data != null)
            {
                using (var rs = r.GetRequestStream())
                {
                    rs.Write(data, 0, data.Length);
                }
            }

            using (var resp = r.GetResponse() as HttpWebResponse)
            {
                // HttpWebRequest throws WebException for error statuses itself, so this check
                // rejects the remaining non-OK statuses that arrive as a normal response.
                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    throw new CertAdmRemoteException(Msg.MsgServerCallingErr + resp.StatusCode + resp.StatusDescription);
                }
                using (var rest = resp.GetResponseStream())
                {
                    int off = 0;
                    // The reply is read in full to the length set by Content-Length. A missing
                    // length gives -1, and then the stream is read to its end. If the stream ends
                    // before the stated length, EndOfStreamException is thrown.
                    if (resp.ContentLength < 0)
                    {
                        using (var ms = new MemoryStream())
                        {
                            rest.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                    // Read may return fewer bytes than asked, so off advances until the buffer is
                    // full. For example, a length of 100 may arrive as 60 and then 40 bytes.
                    byte[] res = new byte[resp.ContentLength];
                    while (off < res.Length)
                    {
                        int n = rest.Read(res, off, res.Length - off);
                        if (n == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        off += n;
                    }
                    return res;
                }
            }
        }
    }
}
