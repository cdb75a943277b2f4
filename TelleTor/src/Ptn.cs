/*
 * A static facade over the partner-exchange operations. Each method passes its context and request
 * straight to the matching PtnImpl method, together with a new SdoSvc built for that call alone,
 * so no SdoSvc state is shared between calls. Only Send, UpdateInfo, GetInfo and SignHRef take and
 * pass on an IMeLic. SignHRef is the exception to the PtnImpl pattern: it builds its own
 * SignHRefImpl and calls SendHRef on it.
 */
using Edi.Models.Xchg;
using LibEdi;
using Edi.Models;

namespace TelleTor
{
    static class Ptn
    {
        public static PtnSendResp Send(MeCallCtx mc, PtnSendReq req, IMeLic meLic)
        {
            // A new SdoSvc is created on every call rather than cached in a field, so a change
            // here would alter lifetime for every caller.
            return PtnImpl.Send(mc, req, meLic, new SdoSvc());
        }

        public static PtnSendFreeResp SendFree(MeCallCtx mc, PtnSendFreeReq req)
        {
            return PtnImpl.SendFree(mc, req, new SdoSvc());
        }

        public static PtnSendAnsResp SendAns(MeCallCtx mc, PtnSendAnsReq req)
        {
            return PtnImpl.SendAns(mc, req, new SdoSvc());
        }

        public static PtnSendAnsExResp SendAnsEx(MeCallCtx mc, PtnSendAnsExReq req)
        {
            return PtnImpl.SendAnsEx(mc, req, new SdoSvc());
        }

        public static PtnGetDocHrefResp GetDocHref(MeCallCtx mc, PtnGetDocHrefReq req)
        {
            return PtnImpl.GetDocHref(mc, req, new SdoSvc());
        }

        public static PtnRcvResp Receive(MeCallCtx mc, PtnRcvReq req)
        {
            return PtnImpl.Receive(mc, req, new SdoSvc());
        }

        public static PtnDelResp Delete(MeCallCtx mc, PtnDelReq req)
        {
            return PtnImpl.Delete(mc, req, new SdoSvc());
        }

        public static PtnRcvDocOkResp RcvDocOk(MeCallCtx mc, PtnRcvDocOkReq req)
        {
            return PtnImpl.RcvDocOk(mc, req, new SdoSvc());
        }

        public static PtnRcvDocErrResp RcvDocErr(MeCallCtx mc, PtnRcvDocErrReq req)
        {
            return PtnImpl.RcvDocErr(mc, req, new SdoSvc());
        }

        public static PtnRcvKvtOkResp RcvKvtOk(MeCallCtx mc, PtnRcvKvtOkReq req)
        {
            return PtnImpl.RcvKvtOk(mc, req, new SdoSvc());
        }

        public static PtnRcvKvtErrResp RcvKvtErr(MeCallCtx mc, PtnRcvKvtErrReq req)
        {
            return PtnImpl.RcvKvtErr(mc, req, new SdoSvc());
        }

        public static PtnUpdateInfoResp UpdateInfo(MeCallCtx mc, PtnUpdateInfoReq req, IMeLic meLic)
        {
            return PtnImpl.UpdateInfo(mc, req, meLic, new SdoSvc());
        }

        public static PtnGetInfoResp GetInfo(MeCallCtx mc, PtnGetInfoReq req, IMeLic meLic)
        {
            return PtnImpl.GetInfo(mc, req, meLic, new SdoSvc());
        }

        public static LibEdi.Service.Models.Xchg.SignHRefResp SignHRef(MeCallCtx mc,
            LibEdi.Service.Models.Xchg.SignHRefReq req, IMeLic meLic)
        {
            // SignHRefImpl is created per call, and its SendHRef method serves this SignHRef
            // request with the same SdoSvc pattern as the other methods.
            LibEdi.Service.Models.SignHRefImpl impl = new LibEdi.Service.Models.SignHRefImpl();
            return impl.SendHRef(mc, req, meLic, new SdoSvc());
        }
    }
}
