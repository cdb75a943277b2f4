/*
 * Wraps the generated SOAP clients for the SDO service and the global template service behind
 * ISdoSvc, turning their integer result codes into exceptions, ResponseBase or SdoResultResponse
 * values, or plain return codes. Every public method builds a fresh client inside a using block,
 * so no connection or result state is kept between calls. Both nested client classes read their
 * address, timeout and proxy settings from the static Cfg, both when constructed and on each
 * request. Most calls go through WAFLogger.InvokeWithLog, labelled with an address plus the
 * operation name. Five methods retry up to three times when a WebException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Services.Protocols;
using Edi.Models;
using Edi.Properties;
using LibEdi;
using Edi.Models.Xchg;
using System.Linq;
using Edi.edi_GbTmpl;
using Edi.SDOService;
using Service = LibEdi.Service;

namespace Edi
{
    // Клиент
    class SDOSvcManager : ISdoSvc, IDisposable
    {
        /// <summary>
        /// SOAP client for the main SDO address. It also carries the ETTN settings that the ETTN
        /// methods read to choose between the SOAP call and ETtnXchgSvc.
        /// </summary>
        private class SDOSvc : SdoWebServices
        {
            /// <summary>
            /// Per-request timeout in milliseconds, applied in GetWebRequest.
            /// </summary>
            private readonly int XCHG_TIMEOUT;
            internal readonly string _EttnAddr;
            internal readonly bool _EttnUseNew;

            public SDOSvc()
                : base()
            {
                this.Url = Cfg.SDO.Addr;
                // Cfg.SDO.Timeout is multiplied by 1000 because WebRequest.Timeout is in
                // milliseconds, so a setting of 30 gives 30000.
                XCHG_TIMEOUT = Cfg.SDO.Timeout * 1000;
                _EttnAddr = Cfg.SDO.EttnAddr;
                // The new ETTN path is enabled only when an address is configured and the flag is
                // on. An empty EttnAddr turns it off even when Cfg.SDO.EttnUseNew is true.
                _EttnUseNew = !string.IsNullOrEmpty(_EttnAddr) && Cfg.SDO.EttnUseNew;
            }

            /// <summary>
            /// The SOAP base class calls this for every outgoing request. It adds the user agent, a
            /// proxy and the timeout to the request.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                WebUtils.SetUserAgent(request);
                string hostName;
                ushort port;
                WebProxy proxy;
                // ProxyForUrl uses the client's own Url to decide whether a proxy is used, and
                // returns its host and port.
                if (Cfg.WebProxy.ProxyForUrl(this.Url, out hostName, out port))
                {
                    proxy = new WebProxy(hostName, port);
                    // Explicit credentials are used only when a proxy user name is configured.
                    // Otherwise the process's default network credentials are given to the proxy.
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
                    // When no proxy applies to this URL, an address-less WebProxy is still
                    // assigned, so no system default proxy is used for this request.
                    proxy = new WebProxy();
                }

                request.Proxy = proxy;
                request.Timeout = XCHG_TIMEOUT;

                return request;
            }
        }

        /// <summary>
        /// Client for the global template service at Cfg.GbTmplAddr. Its request setup mirrors
        /// SDOSvc, including the timeout taken from Cfg.SDO.Timeout.
        /// </summary>
        private class GbTmplSvc : Template
        {
            private readonly int XCHG_TIMEOUT;
            public GbTmplSvc()
                : base()
            {
                this.Url = Cfg.GbTmplAddr;
                XCHG_TIMEOUT = Cfg.SDO.Timeout * 1000;
            }

            /// <summary>
            /// Uses the same proxy, credential and timeout rules as SDOSvc.GetWebRequest, keyed on
            /// the template service URL.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                WebUtils.SetUserAgent(request);
                string hostName;
                ushort port;
                WebProxy proxy;
                if (Cfg.WebProxy.ProxyForUrl(this.Url, out hostName, out port))
                {
                    proxy = new WebProxy(hostName, port);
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
                    proxy = new WebProxy();
                }

                request.Proxy = proxy;
                request.Timeout = XCHG_TIMEOUT;

                return request;
            }
        }

        /// <summary>
        /// There is nothing to release, because every method disposes its own client in a using
        /// block.
        /// </summary>
        public void Dispose()
        {
        }
        public string GbTmplUrl
        {
            get { return Cfg.GbTmplAddr; }
        }

        /// <summary>
        /// Fetches the pending messages for id and cmd through ReceiveAllVerDt, retrying up to
        /// three times on WebException. Returns them as SdoMessage objects, together with the
        /// more-messages flag and the last version reported by the service.
        /// </summary>
        public IEnumerable<SdoMessage> ReceiveList(byte[] id, byte[] cmd, out bool moreMessages, out long sdoLastVer)
        {
            // These locals stand in for the out parameters because a C# lambda cannot capture out
            // parameters. They are copied out after the client is disposed.
            bool l_moreMessages = false;
            long l_sdoLastVer = 0;

            // The value -1 means no attempt completed. It can only remain when all three attempts
            // threw WebException, because masking a real result with 2097151999 (sign bit clear)
            // always gives a non-negative value.
            int ret = -1;
            string text = string.Empty;
            Message[] messages = null;
            using (var req = new SDOSvc())
            {
                for (var r = 0; r < 3; r++)
                {
                    try
                    {
                        WAFLogger.InvokeWithLog(
                            Cfg.ExternalApi.LogCalls,
                            req.Url + "?ReceiveAllVerDt",
                            () =>
                            {
                                string bkward;
                                ret = req.ReceiveAllVerDt(id, cmd, out messages, out l_moreMessages, out bkward, out text, out l_sdoLastVer);
                            }
                        );

                        // The service result is masked before it is checked, so every comparison
                        // below runs on the masked value. Both 0 and 1 count as success.
                        ret &= 2097151999;
                        // The loop stops after the first call that returns, whatever its code.
                        // Only a WebException leads to another attempt; any other exception leaves
                        // the method.
                        break;
                    }
                    catch (WebException)
                    { }
                }
            }
            moreMessages = l_moreMessages;
            sdoLastVer = l_sdoLastVer;
            // A masked result of 0x35 keeps the service's own text unprefixed. A result of -1 gets
            // the not-responding text. Any other code except 0 and 1 gets the generic SDO error
            // prefix, and SdoSvcException is then thrown with the code.
            if (ret != 0 && ret != 1)
            {
                if (ret == -1)
                    text = Messages.MsgSdoNotRespond;
                else if (ret != 0x35)
                    text = Messages.MsgSdoError + " " + text;
                throw new SdoSvcException(ret, text);
            }
            // Returns null rather than an empty sequence when the service sent no array. The
            // Select is lazy, so the conversion runs only when the caller enumerates it.
            return messages != null ? messages.Select(
                m => new SdoMessage() { FileName = m.FileName, Body = m.Body }) : null;
        }

        /// <summary>
        /// Exchanges one block through the service's Receive operation with the same three-attempt
        /// retry, but without call logging. Returns the output block on a result of 0 or 1, and
        /// otherwise throws a plain Exception carrying the error text.
        /// </summary>
        public byte[] TransBlock(byte[] id, byte[] block)
        {
            int ret = -1;
            string err = string.Empty;
            byte[] outBlock = null;

            using (var req = new SDOSvc())
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        ret = req.Receive(id, block, out outBlock, out err);

                        ret &= 2097151999;
                        break;
                    }
                    catch (WebException)
                    { }

                }
            }
            if (ret != 0 && ret != 1)
            {
                if (ret == -1)
                    err = Messages.MsgSdoNotRespond;
                // The exception keeps only the text, not the numeric code. That text is the
                // not-responding message when every attempt failed.
                throw new Exception(err);
            }

            return outBlock;
        }

        /// <summary>
        /// Sends a block and reports the outcome as an SdoResultResponse instead of throwing.
        /// Unlike ReceiveList and TransBlock, only a masked result of 0 counts as success.
        /// </summary>
        public SdoResultResponse SendBlock(byte[] id, byte[] block)
        {
            // Result starts at -1, so a run where all three attempts threw WebException is
            // reported as Errors.SdoNotResponce.
            var res = new SdoResultResponse() { Result = -1 };
            string error = string.Empty;
            using (var req = new SDOSvc())
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        WAFLogger.InvokeWithLog(
                            Cfg.ExternalApi.LogCalls,
                            req.Url + "?Send",
                            () =>
                            {
                                res.Result = req.Send(id, block, out error);
                            }
                        );

                        res.Result &= 2097151999;
                        break;
                    }
                    catch (WebException)
                    { }
                }
            }
            if (res.Result != 0)
            {
                if (res.Result == -1)
                {
                    res.Code = Errors.SdoNotResponce;
                    res.Message = Messages.MsgSdoNotRespond;
                }
                else if (res.Result == 0x35)
                {
                    // A masked result of 0x35 maps to Errors.SdoNotRegistered and passes the
                    // service's error text through. Every other nonzero code gets the generic
                    // LibEdi message, and the service text is dropped.
                    res.Code = Errors.SdoNotRegistered;
                    res.Message = error;
                }
                else
                {
                    res.Code = Errors.SdoError;
                    res.Message = LibEdi.Msg.ESdoError;
                }
            }
            return res;
        }

        /// <summary>
        /// Downloads the template list archive for TmplVer from the template service, retrying up
        /// to three times on WebException. Throws a plain Exception unless the masked result is 0.
        /// </summary>
        public void GetTemplates(long TmplVer, out byte[] xml)
        {
            int ret = -1;
            string err = string.Empty;
            xml = null;
            using (var req = new GbTmplSvc())
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        ret = req.SynchListTemplateArh(TmplVer, out xml);
                        ret &= 2097151999;
                        break;
                    }
                    catch (WebException)
                    { }
                }
            }
            if (ret != 0)
            {
                if (ret == -1)
                    err = Messages.MsgSdoNotRespond;
                throw new Exception(err);
            }
            // The payload is unpacked as LZMA-packed XML. When unpacking yields null, xml keeps
            // the raw bytes received instead of becoming null.
            if (xml != null)
            {
                byte[] data;
                Packed.UnpackXmlLZMA(xml, out data);
                if (data != null)
                {
                    xml = data;
                }
            }
        }

        /// <summary>
        /// Fetches one template by its global id with the same retry and error rules as
        /// GetTemplates, but returns the bytes without unpacking them.
        /// </summary>
        public void GetTemplateData(string pGlobalId, out byte[] ediMessage)
        {
            int ret = -1;
            string err = string.Empty;
            ediMessage = null;

            using (var req = new GbTmplSvc())
            {
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        ret = req.GetTemplate(pGlobalId, out ediMessage);
                        ret &= 2097151999;
                        break;
                    }
                    catch (WebException)
                    { }
                }
            }
            if (ret != 0)
            {
                if (ret == -1)
                    err = Messages.MsgSdoNotRespond;
                throw new Exception(err);
            }
        }

        /// <summary>
        /// Asks the service for the organisation's configuration under one fixed key, then decides
        /// whether the given program type may be used. Permission defaults to granted when no
        /// usable configuration comes back.
        /// </summary>
        public bool CanUseGovRk(string orgEdrpou, MePrgType prgType)
        {
            const string SWINEDC = "SWINEDC";
            string cfgType;
            try
            {
                SDOService.DocsConfig[] cfgs = null;
                int ret = 0;
                // There is no retry here. The first WebException is caught below and treated like
                // a missing configuration.
                using(SdoWebServices sdoSvc = new SDOSvc())
                {
                    WAFLogger.InvokeWithLog(
                        Cfg.ExternalApi.LogCalls,
                        sdoSvc.Url + "?RcvDocConfCH",
                        () => ret = sdoSvc.RcvDocConfCH(orgEdrpou, new string[] {SWINEDC}, out cfgs));
                }
                // Only the first returned configuration entry is consulted. A nonzero result or an
                // empty array also leaves cfgType null.
                if(cfgs == null || cfgs.Length == 0 || ret != 0)
                {
                    cfgType = null;
                }
                else
                {
                    cfgType = cfgs[0].PrgType;
                }
            }
            catch(WebException)
            {
                cfgType = null;
            }
            // A null or empty program type, from any of the cases above, allows every prgType,
            // including ones the switch below would refuse.
            if(String.IsNullOrEmpty(cfgType))
            {
                return true;
            }
            switch(prgType)
            {
                case MePrgType.LannoTec:
                    // The comparisons ignore case; "FLYDOCAPI" grants both LannoTec and Api.
                    return (String.Compare(cfgType, "LANNOTEC", true) == 0 || String.Compare(cfgType, "FLYDOCAPI", true) == 0);
                case MePrgType.MeAPI:
                    return (string.Compare(cfgType, "API", true) == 0 || String.Compare(cfgType, "FLYDOCAPI", true) == 0);
                // Any other program type is refused once a configuration is present.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends a signed message with optional contacts through SendUrl and maps the raw result
        /// code to an error code and message in the returned ResponseBase. The error text, document
        /// version and URL are also returned through out parameters.
        /// </summary>
        public ResponseBase SdoSendUrl(
            byte[] signedId,
            byte[] messageOut,
            IEnumerable<SdoContact> contactList,
            out string textError,
            out long verData,
            out string urlDoc)
        {
            ResponseBase ret = new ResponseBase();
            long sdoDocVer = 0;
            string err = null;
            string url = null;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?SendUrl",
                    () =>
                    {
                        // A contact's e-mail address is sent only when the contact has no
                        // EmailGuid, so the guid takes precedence. A null contactList is passed to
                        // the service as null.
                        SDOService.Contact[] b = (contactList == null) ? null : contactList.Select(
                            c => new SDOService.Contact()
                            {
                                EMail = string.IsNullOrEmpty(c.EmailGuid) ? c.EMail : null,
                                EmailGuid = c.EmailGuid,
                                Phone = c.Phone
                            }).ToArray();

                        int res = sdoSvc.SendUrl(signedId, messageOut, b, out err, out sdoDocVer, out url);

                        // Codes are compared here without masking, as full 32-bit values, so each
                        // case lists the complete code.
                        switch(res)
                        {
                            // Only this case and the SdoNotRegistered case pass the service text
                            // through. The free-message and version cases replace it with fixed
                            // LibEdi messages.
                            case unchecked((int)0x8300001D):
                                ret.Code = Errors.Abonent;
                                ret.Message = err;
                                break;
                            case unchecked((int)0x83000035):
                                ret.Code = Errors.SdoNotRegistered;
                                ret.Message = err;
                                break;
                            case unchecked((int)0x8300004E):
                                ret.Code = Errors.SdoFreeMsgActivated;
                                ret.Message = Msg.ESdoFreeMsgActivated;
                                break;
                            case unchecked((int)0x8300004C):
                                ret.Code = Errors.SdoFreeMsgLeft;
                                ret.Message = Msg.ESdoFreeMsgLeft;
                                break;
                            case unchecked((int)0x8300004D):
                                ret.Code = Errors.SdoFreeLastMsgActive;
                                ret.Message = Msg.ESdoFreeLastMsgActive;
                                break;
                            case unchecked((int)0x8300004B):
                                ret.Code = Errors.SdoFreeMsgOut;
                                ret.Message = Msg.ESdoFreeMsgOut;
                                break;
                            case unchecked((int)0x83000050):
                                ret.Code = Errors.OlderVersion;
                                ret.Message = Msg.ESendOldVer;
                                break;
                            default:
                                // Any unlisted nonzero code is reported as Errors.SdoNotResponce,
                                // with the service text placed inside the sending-error message. A
                                // result of 0 leaves ret at its defaults.
                                if(res != 0)
                                {
                                    ret.Code = Errors.SdoNotResponce;
                                    ret.Message = string.Format(Messages.MsgSendingError, err);
                                }
                                break;
                        }
                    });
            }
            // Once the call returns, the out values are set whatever the result, so callers
            // receive the error text and version even on failure.
            textError = err;
            verData = sdoDocVer;
            urlDoc = url;

            return ret;
        }

        /// <summary>
        /// Asks the service for a link to an existing document for the given contacts. Any nonzero
        /// result is thrown as SdoSvcException rather than returned in the ResponseBase.
        /// </summary>
        public ResponseBase SdoSendWebDoc(string docId, IEnumerable<SdoContact> mailList, out string urlLink)
        {
            ResponseBase ret = new ResponseBase();
            int res = 0;
            string url = null;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?SendWebDoc",
                    () => res = sdoSvc.SendWebDoc(docId, mailList != null
                        ? mailList.Select(
                            c => new SDOService.Contact()
                            {
                                EMail = string.IsNullOrEmpty(c.EmailGuid) ? c.EMail : null,
                                EmailGuid = c.EmailGuid,
                                Phone = c.Phone
                            }).ToArray() : new SDOService.Contact[0],
                        out url));
            }

            // urlLink is assigned before the check, but a failure throws, so callers see the link
            // only on success.
            urlLink = url;
            if(res != 0)
            {
                // Masking happens only on the failure path. The hex text in the message and the
                // code in the exception are the same masked value.
                res &= 2097151999;

                throw new SdoSvcException(
                    res,
                    String.Format(Msg.EGetDocHref, res.ToString("X")));
            }
            return ret;
        }

        /// <summary>
        /// Fetches the document data, the docDataKvtList blocks, the storage time and the version
        /// in one call, with no retry. A nonzero result becomes Errors.SdoNotResponce with the code
        /// in hex, and the out values are still returned.
        /// </summary>
        public ResponseBase SdoReceiveWebDoc(
            string docId,
            out byte[] docData,
            out byte[][] docDataKvtList,
            out DateTime timeToStore,
            out long verData)
        {
            ResponseBase ret = new ResponseBase();
            byte[] loc_docData = null;
            byte[][] loc_docDataKvtList = null;
            long loc_verData = 0;
            // These locals need initial values because the compiler cannot see the lambda assign
            // them before they are read below.
            DateTime loc_timeToStore = DateTime.MinValue;
            int sdoRes = 0;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?ReceiveWebDoc",
                    () => sdoRes = sdoSvc.ReceiveWebDoc(docId, out loc_docData, out loc_docDataKvtList, out loc_timeToStore, out loc_verData));
            }
            if(sdoRes != 0)
            {
                ret.Message = string.Format(
                    Msg.EGovRcvErr,
                    sdoRes.ToString("X"));
                ret.Code = Errors.SdoNotResponce;
            }

            docData = loc_docData;
            docDataKvtList = loc_docDataKvtList;
            timeToStore = loc_timeToStore;
            verData = loc_verData;

            return ret;
        }

        /// <summary>
        /// Same as SdoReceiveWebDoc, but also passes edrpou to ReceiveWebDocKvtSnd. Result handling
        /// and out values are identical.
        /// </summary>
        public ResponseBase SdoReceiveWebDocKvtSnd(string docId, string edrpou, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData)
        {
            ResponseBase ret = new ResponseBase();
            byte[] loc_docData = null;
            byte[][] loc_docDataKvtList = null;
            long loc_verData = 0;
            DateTime loc_timeToStore = DateTime.MinValue;
            int sdoRes = 0;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?ReceiveWebDocKvtSnd",
                    () => sdoRes = sdoSvc.ReceiveWebDocKvtSnd(docId, edrpou, out loc_docData, out loc_docDataKvtList, out loc_timeToStore, out loc_verData));
            }
            if(sdoRes != 0)
            {
                ret.Message = string.Format(
                    Msg.EGovRcvErr,
                    sdoRes.ToString("X"));
                ret.Code = Errors.SdoNotResponce;
            }

            docData = loc_docData;
            docDataKvtList = loc_docDataKvtList;
            timeToStore = loc_timeToStore;
            verData = loc_verData;

            return ret;
        }

        /// <summary>
        /// Publishes an EDI message as a global template. Returns the service's code without
        /// masking or checking it, leaving interpretation to the caller.
        /// </summary>
        public int SdoPublishGlobalTemplate(byte[] ediMessage, out byte[] xmlRes)
        {
            byte[] sdoResp = null;
            int ret;
            using(var sdoSvc = new GbTmplSvc())
            {
                ret = WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, sdoSvc.Url + "?PublishGlobalTemplate", () => sdoSvc.PublishGlobalTemplate(ediMessage, out sdoResp));
            }
            xmlRes = sdoResp;
            return ret;
        }

        /// <summary>
        /// Returns the value from the service's GetDbId, with no retry and no result check.
        /// </summary>
        public long SdoGetDbId()
        {
            long dbId = 0;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?GetDbId",
                    () => dbId = sdoSvc.GetDbId());
            }

            return dbId;
        }

        /// <summary>
        /// Passes edrpou and prgType to GetPrgId and returns its code without checking it, together
        /// with the array of ids.
        /// </summary>
        public int SdoGetPrgId(string edrpou, string prgType, out string[] prgId)
        {
            string[] id = null;
            int res;
            using(var sdoSvc = new SDOSvc())
            {
                res = WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?SendBlock",
                    () => sdoSvc.GetPrgId(edrpou, prgType, out id));
            }
            prgId = id;
            return res;
        }

        /// <summary>
        /// Sends an ETTN document either through ETtnXchgSvc at the separately configured address
        /// or through the SOAP SendETTN operation, depending on _EttnUseNew. The log label names
        /// whichever address is used.
        /// </summary>
        public int SdoSendETTN(byte[] header, string commandIn, byte[] doc, string type, out int httpStatusCode, out string textResult, out string command)
        {
            int loc_httpStatusCode = 0;
            string loc_textResult = null;
            string loc_command = null;
            int res = 0;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    (sdoSvc._EttnUseNew ? sdoSvc._EttnAddr : sdoSvc.Url) + "?SendETTN",
                    () =>
                    {
                        // On the ETtnXchgSvc path res stays 0, so the outcome is visible only
                        // through httpStatusCode and textResult.
                        if(sdoSvc._EttnUseNew)
                        {
                            ETtnXchgSvc.SendETtn(sdoSvc._EttnAddr, header, commandIn, doc, type, out loc_httpStatusCode, out loc_textResult, out loc_command);
                            return;
                        }
                        res = sdoSvc.SendETTN(header, commandIn, doc, type, out loc_httpStatusCode, out loc_textResult, out loc_command);
                    });
            }
            httpStatusCode = loc_httpStatusCode;
            textResult = loc_textResult;
            command = loc_command;
            return res;
        }

        /// <summary>
        /// Receive counterpart of SdoSendETTN, with the same choice between ETtnXchgSvc and the
        /// SOAP ReceiveETTN operation.
        /// </summary>
        public int SdoReceiveETTN(byte[] header, string type, string urlparams, string body, out int httpStatusCode, out string textResult, out string command)
        {
            int loc_httpStatusCode = 0;
            string loc_textResult = null;
            string loc_command = null;
            int res = 0;
            using(var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    (sdoSvc._EttnUseNew ? sdoSvc._EttnAddr : sdoSvc.Url) + "?SendETTN",
                    () =>
                    {
                        if(sdoSvc._EttnUseNew)
                        {
                            // As in SdoSendETTN, this path returns 0 and reports its outcome only
                            // through the out values.
                            ETtnXchgSvc.ReceiveETtn(sdoSvc._EttnAddr, header, type, urlparams, body, out loc_httpStatusCode, out loc_textResult, out loc_command);
                            return;
                        }
                        res = sdoSvc.ReceiveETTN(header, type, urlparams, body, out loc_httpStatusCode, out loc_textResult, out loc_command);
                    });
            }
            httpStatusCode = loc_httpStatusCode;
            textResult = loc_textResult;
            command = loc_command;
            return res;
        }

        /// <summary>
        /// Always uses the SOAP SendETTN operation and ignores _EttnUseNew. SdoSendETTN is the
        /// variant that follows the configured choice.
        /// </summary>
        public int SendETTN(byte[] header, string commandIn, byte[] doc, string type, out int httpStatusCode, out string textResult, out string command)
        {
            int loc_httpStatusCode = 0;
            string loc_textResult = null;
            string loc_command = null;
            int res = 0;
            using (var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?SendETTN",
                    () =>
                    {
                        res = sdoSvc.SendETTN(header, commandIn, doc, type, out loc_httpStatusCode, out loc_textResult, out loc_command);
                    });
            }
            httpStatusCode = loc_httpStatusCode;
            textResult = loc_textResult;
            command = loc_command;
            return res;
        }

        /// <summary>
        /// Always uses the SOAP ReceiveETTN operation, whatever _EttnUseNew is set to.
        /// </summary>
        public int ReceiveETTN(byte[] header, string type, string urlparams, string body, out int httpStatusCode, out string textResult, out string command)
        {
            int loc_httpStatusCode = 0;
            string loc_textResult = null;
            string loc_command = null;
            int res = 0;
            using (var sdoSvc = new SDOSvc())
            {
                WAFLogger.InvokeWithLog(
                    Cfg.ExternalApi.LogCalls,
                    sdoSvc.Url + "?SendETTN",
                    () =>
                    {
                        res = sdoSvc.ReceiveETTN(header, type, urlparams, body, out loc_httpStatusCode, out loc_textResult, out loc_command);
                    });
            }
            httpStatusCode = loc_httpStatusCode;
            textResult = loc_textResult;
            command = loc_command;
            return res;
        }
        
        /// <summary>
        /// Downloads data from the given URL with a token through XchgWebServicesPxy rather than an
        /// SDO client. Copies its code and message into a ResponseBase and its data into the out
        /// parameter, and uses the target URL itself as the log label.
        /// </summary>
        public ResponseBase DonwloadByUrl(string url, string token, out byte[] data)
        {
            ResponseBase ret = new ResponseBase();
            byte[] loadData = null;
            WAFLogger.InvokeWithLog(
                Cfg.ExternalApi.LogCalls,
                url + "?DonwloadByUrl",
                () =>
                {
                    var res = XchgWebServicesPxy.SdoDonwloadByUrl(
                            null,
                            new Service.Models.XWSdoDonwloadByUrlReq { Url = url, Token = token });
                    ret.Code = res.Code;
                    ret.Message = res.Message;
                    loadData = res.Data;
                });
            data = loadData;
            return ret;
        }

    }
}
