/*
 * Provides static entry points for ETtn work: registering for and running receipt, sending
 * documents and application items, signing, exporting XML, printing and drawing. Most entry points
 * first ask IMeLic whether the request's company code and department may process ETtn, and return
 * LicNoEttn with ENoEttnLic when it may not. SendDoc and Sign take the company code from the
 * certificate instead. Receipt goes through ETtnReceiver.MakeSignedId, whose out values feed the
 * later SdoSvc call.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models.ETtn;
using LibEdi.Service.Models.Xchg;

namespace TelleTor
{
    class ETtn
    {
        public static ETtnRegRcvResp RegRecv(MeCallCtx mc, ETtnRegRcvReq req, IMeLic meLic)
        {
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
            {
                return new ETtnRegRcvResp { Code = Errors.LicNoEttn, Message = Msg.ENoEttnLic };
            }

            var r = new ETtnReceiver();
            // Any failure code from MakeSignedId is passed back as is, and no service call is
            // made; on success both out values go to RegRecv in the order they come back.
            var ar = r.MakeSignedId(mc, req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, out var gd, out var ss);
            if (ar.Code != Errors.Success)
            {
                return new ETtnRegRcvResp { Code = ar.Code, Message = ar.Message };
            }

            var svc = new SdoSvc();
            return r.RegRecv(svc, gd, ss);
        }

        public static ETtnRcvResp Rcv(MeCallCtx mc, ETtnRcvReq req, IMeLic meLic)
        {
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
            {
                return new ETtnRcvResp { Code = Errors.LicNoEttn, Message = Msg.ENoEttnLic };
            }

            var r = new ETtnReceiver();
            // Only the second out value is passed on to Receive, together with the original
            // request.
            var ar = r.MakeSignedId(mc, req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, out var ss, out var ar1);
            if (ar.Code != Errors.Success)
            {
                return new ETtnRcvResp { Code = ar.Code, Message = ar.Message };
            }

            var svc = new SdoSvc();
            return r.Receive(svc,req,ar1);
        }

        public static ETtnSendResp SendDoc(MeCallCtx mc, ETtnSendReq req, IMeLic meLic)
        {
            var ar = Edi.Models.Crypto.GetCertInfo(mc, new GetCertInfoReq { Cert = req.Cert });
            // If the certificate info cannot be read, the licence check is skipped and the send
            // still goes ahead; only a readable certificate whose company lacks the licence stops
            // it.
            if (ar.Code == Errors.Success)
            {
                // The department argument is null here, because only the certificate's company
                // code is known.
                if (!meLic.CanProcEttn(ar.Info.Value.EDRPOU, null))
                {
                    return new ETtnSendResp { Code = Errors.LicNoEttn, Message = Msg.ENoEttnLic };
                }
            }

            var ds = new ETtnDocSend(null);
            var svc = new SdoSvc();
            return ds.SendDoc(mc, svc, req);
        }

        public static ETtnSendAppResp SendApp(MeCallCtx mc, ETtnSendAppReq req, IMeLic meLic)
        {
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
            {
                return new ETtnSendAppResp { Code = Errors.LicNoEttn, Message = Msg.ENoEttnLic };
            }

            // The transport header names the SDO company and the calling program and version, and
            // carries the request's company code, with the department placed in RCV_EDRPOU.
            var th = new TTransHd
            {
                SDO_EDRPOU = Cfg.SDO.EDRPOU,
                PRG_TYPE = mc.TransHdPrgType,
                PRG_VER = mc.TransHdPrgVer,

                EDRPOU = req.Edrpou,
                RCV_EDRPOU = req.Dept
            };
            // When the API program type differs from the caller's, SYS_INFO records it as type
            // slash version; for example, type X at version 3 gives "X/3".
            if (mc.TransHdPrgType != mc.TransHdApiPrgType)
                th.SYS_INFO = mc.TransHdApiPrgType + "/" + mc.TransHdApiPrgVer;

            // The header is turned into a block by MakeBlock and given to the sender before the
            // send.
            var ds = new ETtnAppSend(th.MakeBlock());
            var svc = new SdoSvc();
            var ret = ds.Send(svc,req);

            return ret;
        }

        public static ETtnSignResp Sign(MeCallCtx mc, ETtnSignReq req, IMeLic meLic)
        {
            var ar = Edi.Models.Crypto.GetCertInfo(mc, new GetCertInfoReq { Cert = req.Cert });
            // As in SendDoc, an unreadable certificate skips the licence check rather than
            // refusing to sign.
            if (ar.Code == Errors.Success)
            {
                if (!meLic.CanProcEttn(ar.Info.Value.EDRPOU, null))
                {
                    return new ETtnSignResp { Code = Errors.LicNoEttn, Message = Msg.ENoEttnLic };
                }
            }
            // The timestamped signature is built from the request's body, key, token, certificate
            // and password.
            return ETtnSigner.MakeSignWithTSP(req.Body,req.Key,req.Token,req.Cert,req.Password );
        }

        /// <summary>
        /// XML export, printing and drawing make no licence check, and the call context and licence
        /// arguments go unused.
        /// </summary>
        public static ETtnMakeXmlDocResp MakeXmlDoc(MeCallCtx mc, ETtnMakeXmlDocReq req, IMeLic meLic)
        {
            return new ETtnExport().Export(req);
        }

        public static Edi.Models.Xchg.PtnPrintResp Print(MeCallCtx mc, Edi.Models.Xchg.PtnPrintReq req, IMeLic meLic)
        {
            return ETtnPrint.Print(req);
        }
        /// <summary>
        /// Draw takes the same request type as Print.
        /// </summary>
        public static Edi.Models.Xchg.PtnDrawResp Draw(MeCallCtx mc, Edi.Models.Xchg.PtnPrintReq req, IMeLic meLic)
        {
            return ETtnPrint.Draw(req);
        }
    }
}
