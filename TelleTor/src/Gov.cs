/*
 * Entry points for DFS and DFS RK exchange that delegate to GovImpl, passing a new service object
 * on each call. DFS calls get a GovDfsSvc, and RK calls get a GovDfsRkSvc. RK send and receive
 * also get an SdoSvc. No state is kept between calls.
 */
namespace TelleTor
{
    using Edi.Models;
    using Edi.Models.Xchg;

    // DFS
    internal static class Gov
    {
        public static GovSendResp Send(MeCallCtx mc, GovSendReq req, LibEdi.IMeLic meLic)
        {
            return GovImpl.Send(mc, req, meLic, new GovDfsSvc());
        }
        public static GovRcvResp Receive(MeCallCtx mc, GovRcvReq req, LibEdi.IMeLic meLic)
        {
            return GovImpl.Receive(mc, req, meLic, new GovDfsSvc());
        }
        /// <summary>
        /// Delete takes no license object, unlike send and receive.
        /// </summary>
        public static GovDelResp Delete(MeCallCtx mc, GovDelReq req)
        {
            return GovImpl.Delete(mc, req, new GovDfsSvc());
        }

        // DFSRK

        public static GovRKSendResp SendRK(MeCallCtx mc, GovRKSendReq req, LibEdi.IMeLic meLic)
        {
            // Only RK send and receive also get an SdoSvc. The delete, answer and receipt calls do
            // not.
            return GovImpl.SendRK(mc, req, meLic, new GovDfsRkSvc(), new SdoSvc());
        }
        public static GovRKRcvResp ReceiveRK(MeCallCtx mc, GovRKRcvReq req, LibEdi.IMeLic meLic)
        {
            return GovImpl.ReceiveRK(mc, req, meLic, new GovDfsRkSvc(), new SdoSvc());
        }
        public static GovRKDelResp DeleteRK(MeCallCtx mc, GovRKDelReq req)
        {
            return GovImpl.DeleteRK(mc, req, new GovDfsRkSvc());
        }
        public static GovRKSendAnsResp SendRKAns(MeCallCtx mc, GovRKSendAnsReq req, LibEdi.IMeLic meLic)
        {
            return GovImpl.SendRKAns(mc, req, meLic, new GovDfsRkSvc());
        }

        public static GovRKSendKvtResp SendRKKvt(MeCallCtx mc, GovRKSendKvtReq req, LibEdi.IMeLic meLic)
        {
            return GovImpl.SendRKKvt(mc, req, meLic, new GovDfsRkSvc());
        }
    }
}
