/*
 * A static facade that forwards every call to the method of the same name on Edi.Models.PtnImpl,
 * passing the call context and request through unchanged. Each call builds a fresh SdoSvc and
 * hands it to PtnImpl as its ISdoSvc, so PtnImpl reaches the server through SdoSvc's FdMainApi
 * calls. SdoSvc has no fields, so a new instance per call carries no state from earlier calls.
 * Send, UpdateInfo and GetInfo also pass on the IMeLic they receive; the other methods take none.
 */
using Edi.Models;
using LibEdi;
using LibEdi.Service.Models;

namespace TelleTor
{
  internal static class Ptn
  {
    public static Edi.Models.Xchg.PtnSendResp Send(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnSendReq req, LibEdi.IMeLic meLic)
    {
      // The cast to ISdoSvc is only an explicit upcast: SdoSvc implements that interface, so the
      // cast cannot fail at run time.
      return Edi.Models.PtnImpl.Send(mc, req, meLic, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnSendFreeResp SendFree(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnSendFreeReq req)
    {
      return Edi.Models.PtnImpl.SendFree(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnSendAnsResp SendAns(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnSendAnsReq req)
    {
      return Edi.Models.PtnImpl.SendAns(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnSendAnsExResp SendAnsEx(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnSendAnsExReq req)
    {
      return Edi.Models.PtnImpl.SendAnsEx(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnGetDocHrefResp GetDocHref(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnGetDocHrefReq req)
    {
      return Edi.Models.PtnImpl.GetDocHref(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    /// <summary>
    /// Receive and the Rcv methods below follow the same pattern. Nothing here catches, so whatever
    /// PtnImpl returns or throws reaches the caller unchanged.
    /// </summary>
    public static Edi.Models.Xchg.PtnRcvResp Receive(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnRcvReq req)
    {
      return Edi.Models.PtnImpl.Receive(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnDelResp Delete(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnDelReq req)
    {
      return Edi.Models.PtnImpl.Delete(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnRcvDocOkResp RcvDocOk(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnRcvDocOkReq req)
    {
      return Edi.Models.PtnImpl.RcvDocOk(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnRcvDocErrResp RcvDocErr(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnRcvDocErrReq req)
    {
      return Edi.Models.PtnImpl.RcvDocErr(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnRcvKvtOkResp RcvKvtOk(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnRcvKvtOkReq req)
    {
      return Edi.Models.PtnImpl.RcvKvtOk(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnRcvKvtErrResp RcvKvtErr(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnRcvKvtErrReq req)
    {
      return Edi.Models.PtnImpl.RcvKvtErr(mc, req, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnUpdateInfoResp UpdateInfo(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnUpdateInfoReq req, LibEdi.IMeLic meLic)
    {
      return Edi.Models.PtnImpl.UpdateInfo(mc, req, meLic, (Edi.Models.ISdoSvc)new SdoSvc());
    }

    public static Edi.Models.Xchg.PtnGetInfoResp GetInfo(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnGetInfoReq req, LibEdi.IMeLic meLic)
    {
      return Edi.Models.PtnImpl.GetInfo(mc, req, meLic, (Edi.Models.ISdoSvc)new SdoSvc());
    }
  }
}
