/*
 * Signs batches of documents through a depository signing service, then obtains and embeds
 * timestamps and OCSP answers. It also chooses among timestamp servers and wraps the native
 * library's signature check, detached signing and encryption calls. MakeSignDepository builds one
 * AddSignatureParams per input and sends them all in a single AddSignature call. It then copies
 * the results back and, when requested, stamps each signed container and attaches OCSP answers for
 * the signer and its issuer. Timestamp servers live in the shared static _TSHosts list: GetTSHosts
 * orders them, Timestamp_MakeP tries them in that order, EnableTSHost records each outcome, and
 * PtnRecheckTSHosts and GovRecheckTSHosts bring failed entries back. Native calls that return
 * buffers are made twice, first with a null buffer to learn the size and then with an allocated
 * buffer of that size.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Edi.Models;
using Edi.Models.Ocsp;
using Edi.Models.Xchg;
using Newtonsoft.Json;
using MELVILIA.Common;

namespace LibEdi
{
    public static partial class UniCryptWrapper
    {
        /// <summary>
        /// Generic wrapper for MakeSign
        /// </summary>
        private static void MakeSignDepository(long userId, IEnumerable<MakeSignPacketParams> mkParams)
        {
            // The same true value is passed to every TSPResponseCache.Get and
            // OCSPResponseCache.Get call below, so each cache lookup in this method runs with that
            // flag set.
            bool TSPClearCache = true;

            // Only entries that reach the end of the first loop are added here. This list is what
            // AddSignature receives, and AddSignature writes each entry's Result and Container
            // back for the second loop.
            List<UniCryptDepository.AddSignatureParams> depCryptParams = new(); // Все данные для библиотеки

            // Для каждого сообщения прогоняем через КЭП
            List<(MakeSignPacketParams mkParam, UniCryptDepository.AddSignatureParams? depParam)> mkParamsDepParams = new();

            // Every input first gets a slot in mkParamsDepParams with a null partner. Paths that
            // end in continue keep that null, which the response loop reads as "not sent to the
            // depository".
            foreach (var mkParam in mkParams)
            {
                mkParamsDepParams.Add((mkParam, null));
                // Добавляем подпись к пакету
                var depParam = new UniCryptDepository.AddSignatureParams();
                // The raw input is always the data handed to the depository; for an already signed
                // envelope the flags set below decide whether a signature is added to it.
                depParam.Data = mkParam.InBuf;

                var useOCSP_TSP = mkParam.UseOCSP_TSP;

                // For CAdES the native envelope type picks the branch. A failed query, or any type
                // other than 1, is handled as unsigned data; type 1 is handled as an existing
                // signature to extend.
                if (mkParam.CadesSign)
                {
                    var ret = UCLCTX_GetEnvelopeType.Invoke(depParam.Data, depParam.Data.Length, out var envtype);
                    if (ret != 0 || envtype != 1) // Не подписанный
                    {
                        byte[]? ContentTs = null;
                        if (useOCSP_TSP)
                        {
                            // The content timestamp covers the whole input, with index -1 and the
                            // Content method. A nonzero code aborts this item only when the cache
                            // also reports err; the item is then skipped and Result keeps that
                            // code.
                            ret = TSPResponseCache.Get(userId, depParam.Data, mkParam.CertBuf, TSPClearCache, -1, TSPResponseCache.TSPMethod.Content, out ContentTs, out var err);
                            if (ret != 0 && err)
                            {
                                EdiLogger.LogError(nameof(MakeSignDepository), Msg.MsgGetDocTimestampError);
                                mkParam.Result = ret;
                                continue;
                            }

                            if (!err) // Игнорим ошибки таймстампов - если ошибка таймстампа - то таймштамп будет добавлятся при проверке
                            {
                                ContentTs = null;
                            }
                        }

                        // AddSign false asks the depository for a first signature. ContentTS may
                        // be null, in which case no content timestamp is sent with it.
                        depParam.ContentTS = ContentTs;
                        depParam.AddSign = false;
                        depParam.CadesSign = true;
                        depCryptParams.Add(depParam);
                    }
                    else
                    {
                        bool OCSP_TSP_Added = false;

                        byte[]? ContentTS = null;

                        // Reading the existing signature structure must succeed. Otherwise the
                        // item is skipped, with that code as its Result, and nothing is sent for
                        // it.
                        mkParam.Result = CadesGetInfo(mkParam.InBuf, out var cadesInfo);
                        if (mkParam.Result != 0)
                        {
                            continue;
                        }

                        // ret still holds the envelope-type result here, so this runs only when
                        // that query succeeded.
                        if (useOCSP_TSP && ret == 0)
                        {
                            if (ContentTS == null || ContentTS.Length == 0)
                            {
                                // если подписываем подписанное - то нужно добавить и штамп записаного
                                // чтобы небыло проверки сидечек на подписаное
                                if (cadesInfo.Length > 0 && cadesInfo[0].content.data != IntPtr.Zero && cadesInfo[0].content.datalen != 0)
                                {
                                    var dataContent = new byte[cadesInfo[0].content.datalen];
                                    Marshal.Copy(cadesInfo[0].content.data, dataContent, 0, dataContent.Length);

                                    ret = TSPResponseCache.Get(userId, dataContent, mkParam.CertBuf, TSPClearCache, -1, TSPResponseCache.TSPMethod.Content, out ContentTS, out var isErr);
                                    if (ret != 0 && isErr)
                                    {
                                        EdiLogger.LogError(nameof(MakeSignDepository), Msg.MsgGetDocTimestampError);
                                        mkParam.Result = ret;
                                        continue;
                                    }
                                }
                            }
                        }

                        if (!OCSP_TSP_Added)
                        {
                            depParam.ContentTS = ContentTS;
                            // AddSign true tells the depository to append a signature to the
                            // existing CAdES envelope.
                            depParam.AddSign = true;
                            depParam.CadesSign = true;
                            depCryptParams.Add(depParam);
                        }
                    }
                }
                else
                {
                    // Non-CAdES items are sent without timestamps and with both flags false.
                    depParam.AddSign = false;
                    depParam.CadesSign = false;
                    depCryptParams.Add(depParam);
                }

                // Reached only when no continue fired, so pairing the request here marks the item
                // as sent. The slot replaced is always the one added for this input at the top of
                // the loop.
                mkParamsDepParams[mkParamsDepParams.Count - 1] = (mkParam, depParam);
            }

            // With nothing to send, the method returns before any result mapping. Skipped items
            // keep only the Result set in the first loop, and their RespErr is not touched.
            if (depCryptParams.Count == 0)
            {
                return;
            }

            // Отправляем на подписание
            var firstParam = mkParams.First();
            // One certificate and password, taken from the first input, are used for the whole
            // batch. Each item's own CertBuf is still used later for timestamps and OCSP.
            var certBuf = firstParam.CertBuf;
            var pwd = firstParam.Password;

            // A single call signs all collected entries. Per-item outcomes come back through each
            // AddSignatureParams.Result and Container.
            UniCryptDepository.AddSignature(userId, certBuf, pwd, depCryptParams);

            // Заполняем ответ
            foreach (var mkParamDepParam in mkParamsDepParams)
            {
                if (mkParamDepParam.depParam != null)
                {
                    // Sent items take the depository's code, replacing anything set in the first
                    // loop.
                    mkParamDepParam.mkParam.Result = mkParamDepParam.depParam.Result;
                }
                else if (mkParamDepParam.mkParam.Result == 0)
                {
                    // A skipped item whose Result is still zero is given 12 here, so no unsent
                    // item reports success.
                    mkParamDepParam.mkParam.Result = 12;
                }

                // RespErr is created with an OK code before any error branch below writes Code and
                // Message into it.
                if (mkParamDepParam.mkParam.RespErr == null)
                {
                    mkParamDepParam.mkParam.RespErr = new ResponseBase() { Code = Errors.OK, Message = string.Empty };
                }

                if (mkParamDepParam.mkParam.Result != 0)
                {
                    // Выполняем дополнительные действия по логированию ошибки подписи
                    if (mkParamDepParam.mkParam.LogErrors)
                    {
                        // The log records only buffer lengths, never their contents, plus the
                        // current call stack.
                        var stack = new System.Diagnostics.StackTrace();
                        var errLog = new StringBuilder();
                        errLog.AppendLine($"{nameof(MakeSignDepository)}:");
                        errLog.AppendLine($"  Error: {mkParamDepParam.mkParam.Result}");
                        errLog.AppendLine($"  InBuf: {mkParamDepParam.mkParam.InBuf?.Length.ToString() ?? "null"}");
                        errLog.AppendLine($"  CertBuf: {mkParamDepParam.mkParam.CertBuf?.Length.ToString() ?? "null"}");
                        errLog.AppendLine($"  StackTrace:");
                        errLog.AppendLine(stack.ToString());
                        EdiLogger.LogError(nameof(MakeSignDepository), errLog.ToString());
                    }
                }
                else if (mkParamDepParam.depParam != null)
                {
                    // Запоздалая проверка синхронизации Таймштампов и сидечек
                    // Если вставили таймштамп и он не совпадает с сидечкууже внутри подписи =)
                    if (mkParamDepParam.mkParam.UseOCSP_TSP)
                    {
                        int index;

                        if (mkParamDepParam.depParam.CadesSign)
                        {
                            int count = 0;
                            // Null buffers with count 0 make the native call report how many
                            // signer infos the container holds. The new signature is taken to be
                            // the last one, so a count of 3 gives index 2.
                            mkParamDepParam.mkParam.Result = UCLCTX_GetContainerInfos(mkParamDepParam.depParam.Container, mkParamDepParam.depParam.Container.Length, null, ref count, null);

                            index = count - 1;
                        }
                        else
                        {
                            // A non-CAdES result is stamped as a whole file, with index 0.
                            index = 0;
                        }

                        if (mkParamDepParam.mkParam.Result == 0)
                        {
                            UAExtCertInfo? rcvBufInfo;
                            // The signer certificate details are used only for the issuer and
                            // serial number in the messages below; this call's return code is not
                            // checked.
                            GetCertACSK(mkParamDepParam.mkParam.CertBuf!, out rcvBufInfo);

                            // The Signature method stamps the signer info at index inside the
                            // container, and the File method stamps the whole container. The
                            // stamped bytes come back in tspRespCert.
                            mkParamDepParam.mkParam.Result = TSPResponseCache.Get(userId, mkParamDepParam.depParam.Container, mkParamDepParam.mkParam.CertBuf!, TSPClearCache, index, mkParamDepParam.depParam.CadesSign ? TSPResponseCache.TSPMethod.Signature : TSPResponseCache.TSPMethod.File, out var tspRespCert, out _);
                            if (mkParamDepParam.mkParam.Result != 0)
                            {
                                EdiLogger.LogError(nameof(MakeSignDepository), Msg.MsgFailureSignTimestamp);
                            }

                            if (mkParamDepParam.mkParam.Result == 0)
                            {
                                // From here OutBuf holds the timestamped container. If a later
                                // OCSP step fails, the caller still gets the stamped data,
                                // together with a nonzero Result.
                                mkParamDepParam.mkParam.OutBuf = tspRespCert;

                                OcspCertInfo certInfoCert;
                                OcspCertInfo certInfoRoot;
                                byte[] ocspResp;
                                byte[]? ocspRespRoot;
                                
                                if (mkParamDepParam.depParam.CadesSign)
                                {
                                    byte[] rootCertBuf = null;
                                    byte[] rootCertCzoBuf = null;

                                    // The signer certificate's OCSP status is fetched first. Code
                                    // 3 from the cache is reported to callers as 101.
                                    mkParamDepParam.mkParam.Result = OCSPResponseCache.Get(userId, mkParamDepParam.mkParam.CertBuf!, TSPClearCache, out certInfoCert, out ocspResp);
                                    if (mkParamDepParam.mkParam.Result == 3)
                                    {
                                        mkParamDepParam.mkParam.Result = 101;
                                    }

                                    // When the cache marks OCSP as disabled for this certificate,
                                    // none of the OCSP branches run and the timestamped container
                                    // is returned with Result 0.
                                    if (mkParamDepParam.mkParam.Result == 0 && !certInfoCert.DisableOCSP)
                                    {
                                        if (certInfoCert.Status == OcspCertInfo.UniOcspCertStatus.Good)
                                        {
                                            // The issuer certificate and the second buffer,
                                            // rootCertCzoBuf, are looked up. Both are later passed
                                            // to CadesAddOCSP together with the two OCSP answers.
                                            if (GetCertIssuer(mkParamDepParam.mkParam.CertBuf!, out rootCertBuf, out rootCertCzoBuf))
                                            {
                                                // The same OCSP lookup is repeated for the issuer
                                                // certificate, again turning code 3 into 101.
                                                mkParamDepParam.mkParam.Result = OCSPResponseCache.Get(userId, rootCertBuf, TSPClearCache, out certInfoRoot, out ocspRespRoot);
                                                if (mkParamDepParam.mkParam.Result == 3)
                                                {
                                                    mkParamDepParam.mkParam.Result = 101;
                                                }

                                                if (mkParamDepParam.mkParam.Result == 0)
                                                {
                                                    if (certInfoRoot.Status == OcspCertInfo.UniOcspCertStatus.Good)
                                                    {
                                                        // Both answers must be Good before CadesAddOCSP
                                                        // embeds them into the signer info at index. On
                                                        // success OutBuf is replaced; on failure it stays
                                                        // the timestamped container.
                                                        mkParamDepParam.mkParam.Result = CadesAddOCSP(mkParamDepParam.mkParam.OutBuf!, index, ocspResp, rootCertBuf, ocspRespRoot, rootCertCzoBuf, out var cadesOut);
                                                        if (mkParamDepParam.mkParam.Result == 0)
                                                        {
                                                            mkParamDepParam.mkParam.OutBuf = cadesOut;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        UAExtCertInfo certRootInfo = default;
                                                        // The issuer certificate's own issuer name is read
                                                        // only to build the message text.
                                                        UCL_Cert_GetExtStructB(rootCertBuf, out certRootInfo);

                                                        mkParamDepParam.mkParam.Result = 101;
                                                        mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTCZOFAULTCHECKOSCP;
                                                        mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertCzoFaultCheckOscp, rcvBufInfo.Value.issuer, certRootInfo.issuer);
                                                        EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                                    }
                                                }
                                                else
                                                {
                                                    UAExtCertInfo certRootInfo = default;
                                                    UCL_Cert_GetExtStructB(rootCertBuf, out certRootInfo);

                                                    // Code 15 is split by whether the cache returned
                                                    // anything. With no info or no answer, the issuer's
                                                    // issuer is reported as not found; otherwise its
                                                    // OCSP check is reported as failed.
                                                    if (mkParamDepParam.mkParam.Result == 15)
                                                    {
                                                        if (certInfoRoot == null || ocspRespRoot == null)
                                                        {
                                                            mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTCZONOTFOUND;
                                                            mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertCzoNotFound, certRootInfo.issuer);
                                                            EdiLogger.LogTrace(nameof(MakeSign), mkParamDepParam.mkParam.RespErr.Message);
                                                        }
                                                        else
                                                        {
                                                            mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTCZOFAULTCHECKOSCP;
                                                            mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertCzoFaultCheckOscp, rcvBufInfo.Value.issuer, certRootInfo.issuer);
                                                            EdiLogger.LogTrace(nameof(MakeSign), mkParamDepParam.mkParam.RespErr.Message);
                                                        }
                                                    }
                                                    else if (mkParamDepParam.mkParam.Result == 25 || mkParamDepParam.mkParam.Result == 26)
                                                    {
                                                        mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_FAULTCHECKCONNECTOSCP;
                                                        if (certRootInfo.accessOCSP.Contains("czo.gov.ua"))
                                                        {
                                                            mkParamDepParam.mkParam.RespErr.Message = Msg.MsgCertFaultCheckConnectSzo;
                                                        }
                                                        else
                                                        {
                                                            mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgCertFaultCheckConnectOscp, rcvBufInfo.Value.issuer, rcvBufInfo.Value.serialNumber);
                                                        }

                                                        EdiLogger.LogTrace(nameof(MakeSign), mkParamDepParam.mkParam.RespErr.Message);
                                                    }
                                                    else
                                                    {
                                                        // Any other nonzero code from the issuer lookup is
                                                        // reported as a failure to reach the issuer's OCSP
                                                        // service.
                                                        mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTFAULTCHECKCONNECTOSCP;
                                                        mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertFaultCheckConnectOscp, rcvBufInfo.Value.issuer, certRootInfo.issuer);
                                                        EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                                    }
                                                }
                                            }
                                            else if (rootCertBuf == null)
                                            {
                                                mkParamDepParam.mkParam.Result = 15;
                                                mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTNOTFOUND;
                                                mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertNotFound, rcvBufInfo.Value.issuer);
                                                EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                            }
                                            else if (rootCertCzoBuf == null)
                                            {
                                                UAExtCertInfo rootCertInfo = default;
                                                UCL_Cert_GetExtStructB(rootCertBuf!, out rootCertInfo);

                                                mkParamDepParam.mkParam.Result = 15;
                                                mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTCZONOTFOUND;
                                                mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertCzoNotFound, rootCertInfo.issuer);
                                                EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                            }
                                        }
                                        else
                                        {
                                            // Reached when the signer certificate's OCSP status is
                                            // anything other than Good.
                                            mkParamDepParam.mkParam.Result = 101;
                                            mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_FAULTCHECKOSCP;
                                            mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgCertFaultCheckOscp, rcvBufInfo.Value.issuer);
                                            EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                        }
                                    }
                                    else if (mkParamDepParam.mkParam.Result == 25 || mkParamDepParam.mkParam.Result == 26)
                                    {
                                        mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_FAULTCHECKCONNECTOSCP;
                                        mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgCertFaultCheckConnectOscp, rcvBufInfo.Value.issuer, rcvBufInfo.Value.serialNumber);
                                        EdiLogger.LogTrace(nameof(MakeSignDepository), mkParamDepParam.mkParam.RespErr.Message);
                                    }
                                    else
                                    {
                                        // A 15 without an answer or certificate info is reported
                                        // as a missing root certificate. Every other code falls
                                        // through to a failed-OCSP-check message.
                                        if (mkParamDepParam.mkParam.Result == 15 && (ocspResp == null || certInfoCert == null)) //OCSP_CF_NO_ANSWER_CERT_NOT_FOUND
                                        {
                                            mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_ROOTCERTNOTFOUND;
                                            mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgRootCertNotFound, rcvBufInfo.Value.issuer);
                                            EdiLogger.LogTrace(nameof(MakeSign), mkParamDepParam.mkParam.RespErr.Message);
                                            continue;
                                        }

                                        mkParamDepParam.mkParam.RespErr.Code = Errors.ECRYPT_FAULTCHECKOSCP;
                                        mkParamDepParam.mkParam.RespErr.Message = string.Format(Msg.MsgCertFaultCheckOscp, rcvBufInfo.Value.issuer);
                                        EdiLogger.LogTrace(nameof(MakeSign), mkParamDepParam.mkParam.RespErr.Message);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without OCSP/TSP, the depository's container is handed back unchanged.
                        mkParamDepParam.mkParam.OutBuf = mkParamDepParam.depParam?.Container;
                    }
                }
            }
        }

        /// <summary>
        /// Splits an address into the host and port used for timestamp servers; any path other than
        /// "/" is kept as part of host.
        /// </summary>
        public static void HostByUrl(string url, out string host, out int port)
        {
            var u = new Uri(url, UriKind.RelativeOrAbsolute);
            // Anything that is not an absolute http or https URI, such as a bare host followed by
            // a path, is parsed again with an http prefix, so its port becomes 80.
            if (!u.IsAbsoluteUri || string.IsNullOrEmpty(u.Scheme) || (u.Scheme.ToLower() != Uri.UriSchemeHttp && u.Scheme.ToLower() != Uri.UriSchemeHttps))
            {
                u = new Uri("http://" + url);
            }

            port = u.Port;
            host = u.Host;

            // Если текущий путь запроса не равен корню, добавить его в адрес, если нет, игнорируем
            if (u.PathAndQuery != "/") // Исключаем ситуацию когда для адреса приходит /. В этом случае не добавляем ни чего
            {
                host = host + u.PathAndQuery;
            }
        }

        /// <summary>
        /// Gets a timestamp for pInBuf by trying timestamp servers in order, returning 0 on the
        /// first success or the last error code. host and hostUrl stay empty unless the user
        /// certificate names a timestamp address.
        /// </summary>
        public static int Timestamp_MakeP(long userId, int Nmr, byte[] pInBuf, out byte[]? pOutBuf, out TTSSrvErrCdBits pSrvResp, out int pWSAResp, uint pTimeout, bool cadesSign, int cadesSignNmr, byte[]? userCert, out string host, out string hostUrl)
        {
            int ret;

            var hostAddress = string.Empty;
            ushort port = 0;
            var DecAfterEx = true;
            host = hostUrl = string.Empty;

            // Zero selects library number 9, the same number the signing helpers below hard-code.
            if (Nmr == 0)
            {
                Nmr = 9;
            }

            pOutBuf = null;
            // The outputs get failure values first, so the early return below still leaves them
            // defined.
            pSrvResp = TTSSrvErrCdBits.enTTSSrvErr_DisReq;
            pWSAResp = -1;
            UniCryptSrvReq.GetTSPSERVERData(Nmr, ref hostAddress, ref port);

            var userCertExtInfo = new UAExtCertInfo();
            // An accessTimeStamping address in the user certificate replaces the configured
            // server. A default port becomes 80 whatever the scheme.
            if (userCert != null && _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, userCert, userCert.Length, ref userCertExtInfo) == 0
                && !string.IsNullOrEmpty(userCertExtInfo.accessTimeStamping))
            {
                var uri = new Uri(userCertExtInfo.accessTimeStamping);
                hostAddress = uri.Host + uri.AbsolutePath;
                host = uri.Host;
                hostUrl = hostAddress;
                port = uri.IsDefaultPort ? (ushort)80 : (ushort)uri.Port;
            }

            // The chosen address is merged into the shared server list and placed first when it is
            // enabled.
            var hosts = GetTSHosts(hostAddress, port);

            // Для событий для которых OcspTsp можно не запрашивать надо проскакивать ошибки
            if (!cadesSign && Cfg.Crypt.GovIgnoreTspError)
            {
                // Если первый хост ошибочный, то запросим все сначала (вернем все ошибочные в строй)
                if (hosts.Count > 0 && !_TSHosts[hosts[0]].Enabled)
                {
                    // GovRecheckTSHosts clears all error marks at most once per 120 minutes. If
                    // the first host is still disabled afterwards, 25 is returned without
                    // contacting any server.
                    if (GovRecheckTSHosts())
                    {
                        hosts = GetTSHosts(hostAddress, port);
                    }

                    if (hosts.Count > 0 && !_TSHosts[hosts[0]].Enabled) // После полной проверки всю наладку все равно недоступен явно что проблемы со связью
                    {
                        return 25;
                    }
                }

                DecAfterEx = false;
            }

            // Перебираем хосты, пока не найдем рабочий вернем его (или выйдим по максимальному количеству итераций)
            ret = 25;
            foreach (var idx in hosts)
            {
                var host1 = _TSHosts[idx];
                // Each attempt builds its address through MakeUrl, which may add proxy settings.
                ret = Timestamp_MakeP(Nmr, pInBuf, out pOutBuf, out pSrvResp, out pWSAResp, MakeUrl(userId, host1.Host, host1.Port), host1.Port, pTimeout, cadesSign, cadesSignNmr, userCert);
                if (ret == 0)
                {
                    // A success clears this host's error time and ends the loop. A failure stamps
                    // the time, which affects how the next call orders the hosts.
                    EnableTSHost(idx, true);
                    break;
                }
                else
                {
                    EnableTSHost(idx, false);

                    // Connection errors are logged with the socket code only when the server call
                    // set one, that is, when pWSAResp is above -1.
                    if (IsTSPConnectError(ret) && pWSAResp > -1)
                    {
                        var _ret = (CryptErrors)ret;
                        EdiLogger.LogError(string.Format(Msg.MsgConnectionTspErr, _ret.ToString(), ret, host1.Host, pWSAResp.ToString()));
                    }
                    else if (ret != 0)
                    {
                        EdiLogger.LogError(string.Format(Msg.MsgGetTimestampError, (CryptErrors)ret, host1.Host));
                    }
                }

                if (!DecAfterEx) // Если не попропустили ошибку подписи - не идем дальше перебирать =)
                {
                    break;
                }
            }

            return ret;
        }

        public static int UA1_GetTimestampInfo(byte[] envelope, out UATSInfo tsInfo)
        {
            tsInfo = default;
            // tsInfo is filled by the native call from the envelope bytes, and the native code is
            // returned untranslated.
            return UCLUA1_GetTimestampInfo(envelope, envelope.Length, ref tsInfo);
        }

        public static int UA1_AddTimestamp(long userId, byte[]? origEnvelope, byte[]? cert, out byte[]? envelope, out int WSAResponse, out string host, out string hostUrl)
        {
            // Uses the default library number, a timeout of 5 and no CAdES, so with
            // GovIgnoreTspError set only one host is tried.
            return Timestamp_MakeP(userId, _NmrDefaultCryptLib, origEnvelope!, out envelope, out TTSSrvErrCdBits _, out WSAResponse, 5, false, 0, cert, out host, out hostUrl);
        }

        #region ПЕРЕБОР ХОСТОВ TSP (когда доступен сертификат подписанта и нажата кнопка Добавить отметку Центра Сертификации)

        /// <summary>
        /// Returns indexes into _TSHosts in trial order. Enabled hosts come first in list order and
        /// disabled ones after. The given address goes first if it is enabled, or last if it is
        /// not.
        /// </summary>
        private static List<int> GetTSHosts(string oldHost, ushort oldPort)
        {
            var tspservers = _TSHosts;
            // On first use the list is built from the configured servers, each with ErrorDate set
            // to MinValue, and TSRandom is created at the same time.
            if (tspservers == null!)
            {
                TSRandom = new Random();
                tspservers = new List<TSHost>();
                foreach (var host in UniCryptSrvReq.GetTSHosts())
                {
                    tspservers.Add(new TSHost { Host = host.Host, Port = host.Port, ErrorDate = DateTime.MinValue });
                }

                _TSHosts = tspservers;
            }

            var hosts = new List<int>(tspservers.Count);
            
            var hostIdx = -1;
            // Walking backwards and inserting enabled hosts at the front keeps them in list order,
            // while disabled hosts end up reversed. For A on, B off, C on, D off, the result is 0,
            // 2, 3, 1.
            for (var i = tspservers.Count - 1; i >= 0; i--)
            {
                var host = tspservers[i];
                // Host names are compared ignoring case and trailing slashes, and the port must
                // match as well.
                if (string.Compare(host.Host.TrimEnd('/'), oldHost.TrimEnd('/'), true) == 0 && host.Port == oldPort)
                {
                    hostIdx = i;
                }
                else if (host.Enabled)
                {
                    hosts.Insert(0, i);
                }
                else
                {
                    hosts.Add(i);
                }
            }

            if (hostIdx >= 0)
            {
                if (tspservers[hostIdx].Enabled)
                {
                    hosts.Insert(0, hostIdx);
                }
                else
                {
                    hosts.Add(hostIdx);
                }
            }
            else if (!string.IsNullOrEmpty(oldHost)) // Если не нашли его в списке, добавляем
            {
                // An address not yet known is appended to the shared list for good and tried
                // first.
                _TSHosts.Add(new TSHost { Host = oldHost, Port = oldPort, ErrorDate = DateTime.MinValue });
                hosts.Insert(0, _TSHosts.Count - 1);
            }

            return hosts;
        }

        private static void EnableTSHost(int idx, bool enabled)
        {
            // Failure sets ErrorDate to the current time and success resets it to MinValue.
            // Indexes outside the list are ignored.
            if (idx >= 0 && idx < _TSHosts.Count)
            {
                _TSHosts[idx].ErrorDate = enabled ? DateTime.MinValue : DateTime.Now;
            }
        }

        public static void PtnRecheckTSHosts(byte[] cert)
        {
            UAExtCertInfo lRcvBufInfo;
            // Clears the error time of the host named by the certificate's timestamp address,
            // matched as in GetTSHosts, so it can be tried again. It does nothing when the list is
            // not built yet or the certificate has no such address.
            if (_TSHosts != null && cert != null && cert.Length >= 0 && UCL_Cert_GetExtStructB(cert, out lRcvBufInfo) == 0
                && !string.IsNullOrEmpty(lRcvBufInfo.accessTimeStamping))
            {
                var uri = new Uri(lRcvBufInfo.accessTimeStamping);
                var hostAddress = uri.Host + uri.AbsolutePath;
                var port = uri.IsDefaultPort ? (ushort)80 : (ushort)uri.Port;
                for (var i = 0; i < _TSHosts.Count; i++)
                {
                    if (string.Compare(_TSHosts[i].Host.TrimEnd('/'), hostAddress.TrimEnd('/'), true) == 0 && _TSHosts[i].Port == port)
                    {
                        EnableTSHost(i, true);
                        break;
                    }
                }
            }
        }

        private static bool GovRecheckTSHosts()
        {
            // The first call only starts the clock, so an immediate reset never happens. For
            // example, with the clock started at minute 0, a call at minute 119 returns false and
            // one at minute 121 clears every host and restarts the clock.
            if (_LastAllTSDisabled == DateTime.MinValue)
            {
                _LastAllTSDisabled = DateTime.Now;
            }

            if ((DateTime.Now - _LastAllTSDisabled).TotalMinutes > 120)
            {
                foreach (var host in _TSHosts)
                {
                    host.ErrorDate = DateTime.MinValue;
                }

                _LastAllTSDisabled = DateTime.Now;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the address string passed to the native timestamp call: host, port and path,
        /// followed by comma-separated proxy, user and password fields when a proxy applies.
        /// </summary>
        public static string MakeUrl(long userId, string host, int port)
        {
            string proxyHost;
            ushort proxyPort;

            var uriBuild = new UriBuilder(host);
            // UriBuilder treats a scheme-less host as http. For example, "host/ts" with port 0
            // gives "host:80/ts".
            uriBuild.Port = (port == 0 ? 80 : port);

            var addr = uriBuild.Host + ":" + uriBuild.Port + uriBuild.Path;
            // The proxy decision is made for the http form of the host.
            if (Cfg.WebProxy.ProxyForUrl("http://" + host, out proxyHost, out proxyPort))
            {
                addr += ",proxy=" + proxyHost;
                // A proxy port of 0 is left out of the string.
                if (proxyPort != 0)
                {
                    addr += ":" + proxyPort;
                }

                if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                {
                    addr += ",user=" + Cfg.WebProxy.User;
                }

                if (!string.IsNullOrEmpty(Cfg.WebProxy.Password))
                {
                    addr += ",pass=" + Cfg.WebProxy.Password;
                }
            }

            return addr;
        }

        public static bool IsTSPConnectError(int err)
        {
            // Defines which codes count as connection errors here: 25 and 26 return true, and
            // every other code returns false.
            return err == 25 || err == 26;
        }

        #endregion

        /// <summary>
        /// Checks a signature with the native library and returns the signed data and the signer
        /// certificate, using the two-call size pattern.
        /// </summary>
        public static int SignCheckValid(byte[] InBuf, out byte[]? OutBuf, out byte[]? CertBuf, out int pLibIdx)
        {
            var OutBufSize = 0;
            var CertBufSize = 0;
            OutBuf = null;
            CertBuf = null;
            // The first call, with null buffers, only reports the two sizes. On error both outputs
            // are null and pLibIdx is -1.
            var err = TranslateError(UCLD_Sign_CheckValidPRoot(_UniLib, InBuf, InBuf.Length, null, ref OutBufSize, null, ref CertBufSize, out pLibIdx, 1));
            if (err != 0)
            {
                OutBuf = null;
                CertBuf = null;
                pLibIdx = -1;
                return err;
            }

            OutBuf = new byte[OutBufSize];
            CertBuf = new byte[CertBufSize];

            // The second call fills the buffers and may report smaller sizes, in which case the
            // arrays are trimmed. If it fails, the buffers stay allocated at the first sizes.
            err = TranslateError(UCLD_Sign_CheckValidPRoot(_UniLib, InBuf, InBuf.Length, OutBuf, ref OutBufSize, CertBuf, ref CertBufSize, out pLibIdx, 1));
            if (err == 0)
            {
                if (OutBuf.Length != OutBufSize)
                {
                    Array.Resize(ref OutBuf, OutBufSize);
                }

                if (CertBuf.Length != CertBufSize)
                {
                    Array.Resize(ref CertBuf, CertBufSize);
                }
            }

            return err;
        }

        public static int SignCheckValid(byte[] InBuf, out byte[] OutBuf, out byte[] CertBuf)
        {
            int _;
            // Same check, with the library index discarded.
            return SignCheckValid(InBuf, out OutBuf, out CertBuf, out _);
        }

        public static int SignCheckValid(byte[] InBuf, out byte[] OutBuf)
        {
            int _;
            byte[]? CertBuf = null;
            // Same check, with the certificate and the library index discarded.
            return SignCheckValid(InBuf, out OutBuf, out CertBuf, out _);
        }

        /// <summary>
        /// Checks a detached signature SignBuf over InBuf with library 9, returning the signer
        /// certificate through the same two-call pattern.
        /// </summary>
        public static int SignCheckValidExt(byte[] InBuf, byte[] SignBuf, out byte[]? CertBuf)
        {
            int res, certBufLen = 0, nmrDefCryptLib = 9;

            res = TranslateError(UCLD_Sign_CheckValidExtRoot(_UniLib, nmrDefCryptLib, InBuf, InBuf.Length, SignBuf, SignBuf.Length, null, ref certBufLen, 1));
            if (res != 0)
            {
                CertBuf = null;
                return res;
            }

            CertBuf = new byte[certBufLen];

            res = TranslateError(UCLD_Sign_CheckValidExtRoot(_UniLib, nmrDefCryptLib, InBuf, InBuf.Length, SignBuf, SignBuf.Length, CertBuf, ref certBufLen, 1));
            if (res == 0 && CertBuf.Length != certBufLen)
            {
                Array.Resize(ref CertBuf, certBufLen);
            }

            return res;
        }

        public static int MakeSignExt(byte[] InBuf, out byte[]? SignBuf, byte[]? SKBuf, UADongleId token, byte[] CertBuf, string password)
        {
            CheckSkDonglePair(SKBuf, token);

            int res;
            if (token != null)
            {
                // A remote slot with ServerToken set hands the whole operation to that object.
                if (token.RemoteSlot && ServerToken != null)
                {
                    return ServerToken.MakeSignExt(InBuf, out SignBuf, SKBuf, token, CertBuf, password);
                }
                
                var keyTag = 0;
                // When the token needs a connected key, its tag replaces the key buffer, and the
                // disconnect in finally runs even if signing throws.
                if (Dongles_UseConnectKey(token))
                {
                    res = Dongles_ConnectKey(token, password, out keyTag);
                    if (res != 0)
                    {
                        SignBuf = null;
                        return res;
                    }
                }

                try
                {
                    res = MakeSignExt(InBuf, out SignBuf, null, keyTag, CertBuf, password);
                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(keyTag);
                    }
                }
            }
            else
            {
                // Without a token, the key buffer is used directly with tag 0.
                res = MakeSignExt(InBuf, out SignBuf, SKBuf, 0, CertBuf, password);
            }

            return res;
        }

        /// <summary>
        /// Public form that always passes tag 0.
        /// </summary>
        public static int MakeSignExt(byte[] InBuf, out byte[]? SignBuf, byte[]? SKBuf, byte[] CertBuf, string Pwd)
        {
            return MakeSignExt(InBuf, out SignBuf, SKBuf, 0, CertBuf, Pwd);
        }

        /// <summary>
        /// When SKBuf is null, the key tag goes where the key length would be, so the native call
        /// signs with the connected key. The first call only sizes SignBuf, the second fills it,
        /// and a smaller final size trims the array.
        /// </summary>
        private static int MakeSignExt(byte[] InBuf, out byte[]? SignBuf, byte[]? SKBuf, int keyTag, byte[] CertBuf, string Pwd)
        {
            int nmrDefCryptLib = 9, bufLen = 0, res;

            res = TranslateError(_UCLD.UCLD_Sign_MakeExt(_UniLib, nmrDefCryptLib, InBuf, InBuf.Length, null,
                                    ref bufLen, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf,
                                    CertBuf.Length, Pwd));
            if (res == 0)
            {
                SignBuf = new byte[bufLen];
                res = TranslateError(_UCLD.UCLD_Sign_MakeExt(_UniLib, nmrDefCryptLib, InBuf, InBuf.Length, SignBuf,
                                        ref bufLen, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf,
                                        CertBuf.Length, Pwd));
                if (res == 0 && SignBuf.Length != bufLen)
                {
                    Array.Resize(ref SignBuf, bufLen);
                }
            }
            else
            {
                SignBuf = null;
            }

            return res;
        }

        /// <summary>
        /// Prepends a sender certificate record to the first InOutSize bytes: the cCERTCRYPT
        /// marker, a 4-byte length, then the certificate. With a marker of m bytes, a 1000-byte
        /// certificate and InOutSize 500, the new buffer is m+1004+500 bytes.
        /// </summary>
        public static void AddCertCrypt(byte[]? SenderCertBuf, ref byte[] InOutBuf, int InOutSize)
        {
            if (SenderCertBuf != null && SenderCertBuf.Length > 0)
            {
                var NewBuf = new byte[InOutSize + cCERTCRYPT.Length + 4 + SenderCertBuf.Length];

                var pos = 0;
                Buffer.BlockCopy(cCERTCRYPT, 0, NewBuf, pos, cCERTCRYPT.Length);
                pos += cCERTCRYPT.Length;

                // BitConverter writes the int length in the machine's byte order.
                var b = BitConverter.GetBytes(SenderCertBuf.Length);
                Buffer.BlockCopy(b, 0, NewBuf, pos, b.Length);
                pos += b.Length;

                Buffer.BlockCopy(SenderCertBuf, 0, NewBuf, pos, SenderCertBuf.Length);
                pos += SenderCertBuf.Length;

                Buffer.BlockCopy(InOutBuf, 0, NewBuf, pos, InOutSize);

                InOutBuf = NewBuf;
            }
            else if (InOutBuf.Length != InOutSize)
            {
                Array.Resize(ref InOutBuf, InOutSize);
            }
        }

        public static int CryptEncrypt(byte[] InBuf, out byte[]? OutBuf, byte[] RcvCertBuf, byte[]? SenderCertBuf, byte[] SenderSKBuf, string SenderPwd)
        {
            // Plain encryption: no token and cadesCrypt false.
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, SenderPwd, false);
        }

        public static int CryptEncrypt(byte[] InBuf, out byte[]? OutBuf, byte[] RcvCertBuf, byte[]? SenderCertBuf, byte[] SenderSKBuf,
                                            UADongleId token, string SenderPwd)
        {
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, token, SenderPwd, false);
        }

        public static int CryptEncrypt(byte[] InBuf, out byte[]? OutBuf, byte[] RcvCertBuf, byte[]? SenderCertBuf, byte[] SenderSKBuf,
                                            UADongleId token, string SenderPwd, bool cadesCrypt)
        {
            // Token types are checked in a fixed order: TORVITOSmartSign, then remote slot, then
            // depository, then a local dongle.
            CheckSkDonglePair(SenderSKBuf, token);

            int res;
            if (token != null)
            {
                if (token.TORVITOSmartSign)
                {
                    // The TORVITO path receives the receiver certificate as a one-item list, and
                    // -1 as its first argument.
                    return Edi.Models.TORVITO.Encrypt(-1, InBuf, out OutBuf, new List<byte[]> { RcvCertBuf }, SenderCertBuf, SenderPwd, cadesCrypt);
                }

                if (token.RemoteSlot && ServerToken != null)
                {
                    return ServerToken.CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, token, SenderPwd, cadesCrypt);
                }

                if (token.IsDepository)
                {
                    // For a depository token, no key buffer is passed, the tag is 0 and the last
                    // argument is true.
                    return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, null!, 0, SenderPwd, cadesCrypt, true);
                }

                var keyTag = 0;
                if (Dongles_UseConnectKey(token))
                {
                    res = Dongles_ConnectKey(token, SenderPwd, out keyTag);
                    if (res != 0)
                    {
                        OutBuf = null;
                        return res;
                    }
                }

                try
                {
                    // A local dongle passes its connected key by tag with a null key buffer; the
                    // key is disconnected in finally even on an exception.
                    res = CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, null!, keyTag, SenderPwd, cadesCrypt, false);
                }
                finally
                {
                    if (Dongles_UseConnectKey(token))
                    {
                        Dongles_DisconnectKey(keyTag);
                    }
                }
            }
            else
            {
                // Without a token, the sender key buffer is passed with tag 0.
                res = CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, 0, SenderPwd, cadesCrypt, false);
            }

            return res;
        }

        public static int CryptEncrypt(byte[] InBuf, out byte[]? OutBuf, byte[] RcvCertBuf, byte[]? SenderCertBuf, byte[] SenderSKBuf,
                                            string SenderPwd, bool cadesCrypt)
        {
            // Same as the no-token path above, with cadesCrypt chosen by the caller.
            return CryptEncrypt(InBuf, out OutBuf, RcvCertBuf, SenderCertBuf, SenderSKBuf, 0, SenderPwd, cadesCrypt, false);
        }
    }
}
