/*
 * Exposes the xchg operations as static methods that each delegate to PtnImpl, or, for SignHRef,
 * to a new SignHRefImpl. Operations that need an SDOSvcManager create one per call inside a using
 * block, hand it to the implementation and dispose it once the response is produced, even if the
 * call throws. The rest pass the call context and request straight through, and the license object
 * is forwarded unchanged wherever an operation takes one. No state is kept between calls; the only
 * step added here is the template reload after a successful publish.
 */
using MELVILIA.Report;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models;
using LibEdi.Service.Models.Xchg;
using MeDoc.ZVIT;

namespace Edi
{
    /// <summary>
    /// Обробка xchg запитів тільки
    /// </summary>
    internal static class Ptn
    {
        /// <summary>
        /// Template lookup needs no manager and goes straight to the implementation.
        /// </summary>
        public static TmplResp GetTmpl(MeCallCtx mc, TmplReq req)
        {
            return PtnImpl.GetTmpl(mc, req);
        }

        public static PtnPublishTmplResp PublishTmpl(MeCallCtx mc, PtnPublishTmplReq req, IMeLic meLic)
        {
            // The manager lives only for this call; returning from inside the using block still
            // disposes it before the caller sees the response.
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                PtnPublishTmplResp resp = PtnImpl.PublishTmpl(mc, req, meLic, mgr);
                // Templates are reloaded only when publishing reports NOERR, so a failed publish
                // leaves the currently loaded templates in place.
                if(resp.Code == Errors.NOERR)
                {
                    MeRtfTmplServer.ForceLoadTemplates();
                }
                return resp;
            }
        }

        /// <summary>
        /// Signing calls get the license object but no manager.
        /// </summary>
        public static PtnSignResp Sign(MeCallCtx mc, PtnSignReq req, IMeLic meLic)
        {
            return PtnImpl.Sign(mc, req, meLic);
        }
        public static PtnSignExResp SignEx(MeCallCtx mc, PtnSignExReq req, IMeLic meLic)
        {
            return PtnImpl.SignEx(mc, req, meLic);
        }

        /// <summary>
        /// Uses the same request and response types as Sign.
        /// </summary>
        public static PtnSignResp ReSign(MeCallCtx mc, PtnSignReq req, IMeLic meLic)
        {
            return PtnImpl.ReSign(mc, req, meLic);
        }

        /// <summary>
        /// Each send variant opens its own manager, so every call works with a separate instance.
        /// </summary>
        public static PtnSendResp Send(MeCallCtx mc, PtnSendReq req, IMeLic meLic)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.Send(mc, req, meLic, mgr);
            }
        }

        public static PtnSendFreeResp SendFree(MeCallCtx mc, PtnSendFreeReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.SendFree(mc, req, mgr);
            }
        }

        public static PtnSendAnsResp SendAns(MeCallCtx mc, PtnSendAnsReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.SendAns(mc, req, mgr);
            }
        }

        public static PtnSendAnsExResp SendAnsEx(MeCallCtx mc, PtnSendAnsExReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.SendAnsEx(mc, req, mgr);
            }
        }

        public static PtnGetDocHrefResp GetDocHref(MeCallCtx mc, PtnGetDocHrefReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.GetDocHref(mc, req, mgr);
            }
        }

        /// <summary>
        /// Receiving and deleting follow the same per-call manager pattern as sending.
        /// </summary>
        public static PtnRcvResp Receive(MeCallCtx mc, PtnRcvReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.Receive(mc, req, mgr);
            }
        }
        public static PtnDelResp Delete(MeCallCtx mc, PtnDelReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.Delete(mc, req, mgr);
            }
        }

        /// <summary>
        /// Besides the response, the built text comes back through kvtText, which the
        /// implementation must assign before returning.
        /// </summary>
        public static PtnMakeKvtResp MakeKvt(MeCallCtx mc, PtnMakeKvtReq req, IMeLic meLic, out string kvtText)
        {
            return PtnImpl.MakeKvt(mc, req, meLic, out kvtText);
        }

        /// <summary>
        /// Takes the same request type as MakeKvt but hands back no text through an out parameter.
        /// </summary>
        public static PtnMakeECOMKvtResp MakeECOMKvt(MeCallCtx mc, PtnMakeKvtReq req, IMeLic meLic)
        {
            return PtnImpl.MakeECOMKvt(mc, req, meLic);
        }

        /// <summary>
        /// The four Rcv status methods each wrap their implementation call in a fresh manager.
        /// </summary>
        public static PtnRcvDocOkResp RcvDocOk(MeCallCtx mc, PtnRcvDocOkReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.RcvDocOk(mc, req, mgr);
            }
        }

        public static PtnRcvDocErrResp RcvDocErr(MeCallCtx mc, PtnRcvDocErrReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.RcvDocErr(mc, req, mgr);
            }
        }
        public static PtnRcvKvtOkResp RcvKvtOk(MeCallCtx mc, PtnRcvKvtOkReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.RcvKvtOk(mc, req, mgr);
            }
        }

        public static PtnRcvKvtErrResp RcvKvtErr(MeCallCtx mc, PtnRcvKvtErrReq req)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.RcvKvtErr(mc, req, mgr);
            }
        }

        /// <summary>
        /// XML building, parsing and conversion are plain pass-throughs with no manager or license.
        /// </summary>
        public static PtnMakeXmlDocResp MakeXmlDoc(MeCallCtx mc, PtnMakeXmlDocReq req)
        {
            return PtnImpl.MakeXmlDoc(mc, req);
        }
        public static PtnParseXmlDocResp ParseXmlDoc(MeCallCtx mc, PtnParseXmlDocReq req)
        {
            return PtnImpl.ParseXmlDoc(mc, req);
        }

        public static PtnConvertXmlToECOMResp ConvertXmlToECOM(MeCallCtx mc, PtnConvertXmlToECOMReq req)
        {
            return PtnImpl.ConvertXmlToECOM(mc, req);
        }

        public static PtnMakeXmlDocFromECOMResp PtnMakeXmlDocFromECOM(MeCallCtx mc, PtnMakeXmlDocFromECOMReq req)
        {
            return PtnImpl.PtnMakeXmlDocFromECOM(mc, req);
        }

        public static PtnGetDocRkResp GetDocRk(MeCallCtx mc, PtnGetDocRkReq req)
        {
            return PtnImpl.GetDocRk(mc, req);
        }

        public static PtnPrintResp Print(MeCallCtx mc, PtnPrintReq req)
        {
            return PtnImpl.Print(mc, req);
        }

        public static PtnPrintAttResp PrintAtt(MeCallCtx mc, PtnPrintAttReq req)
        {
            return PtnImpl.PrintAtt(mc, req);
        }

        /// <summary>
        /// Drawing reuses the print request types, PtnPrintReq here and PtnPrintAttReq for DrawAtt.
        /// </summary>
        public static PtnDrawResp Draw(MeCallCtx mc, PtnPrintReq req)
        {
            return PtnImpl.Draw(mc, req);
        }

        public static PtnDrawAttResp DrawAtt(MeCallCtx mc, PtnPrintAttReq req)
        {
            return PtnImpl.DrawAtt(mc, req);
        }

        public static PtnUpdateInfoResp UpdateInfo(MeCallCtx mc, PtnUpdateInfoReq req, IMeLic meLic)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.UpdateInfo(mc, req, meLic, mgr);
            }
        }

        public static PtnGetInfoResp GetInfo(MeCallCtx mc, PtnGetInfoReq req, IMeLic meLic)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.GetInfo(mc, req, meLic, mgr);
            }
        }

        /// <summary>
        /// Unlike the other operations, this check takes no call context or request and returns the
        /// base response type.
        /// </summary>
        public static ResponseBase CheckDbId()
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return PtnImpl.CheckDbId(mgr);
            }
        }

        /// <summary>
        /// Handled by a new SignHRefImpl instance per call rather than by PtnImpl, and the method
        /// called there is SendHRef.
        /// </summary>
        public static SignHRefResp SignHRef(MeCallCtx mc, SignHRefReq req, IMeLic meLic)
        {
            using (SDOSvcManager mgr = new SDOSvcManager())
            {
                return new SignHRefImpl().SendHRef(mc, req, meLic, mgr);
            }
        }

        /// <summary>
        /// Needs the license but no manager.
        /// </summary>
        public static PtnCheckcSkDocResp CheckcSkDoc(MeCallCtx mc, PtnCheckcSkDocReq req, IMeLic meLic)
        {
            return PtnImpl.CheckcSkDoc(mc, req, meLic);
        }
    }
}
