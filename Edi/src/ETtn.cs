/*
 * Handles ETtn operations. Most of them first check the caller's ETtn licence, then pass the
 * request to a worker class and return that worker's response unchanged. Where the request carries
 * an EDRPOU and department, the licence check uses them; otherwise it uses the EDRPOU read from
 * the signer's certificate, with a null department. Operations that need the gateway open an
 * SDOSvcManager in a using block, so it is disposed once the worker's response is built. Making
 * XML, printing and drawing go straight to their workers.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models.ETtn;
using LibEdi.Service.Models.Xchg;

namespace Edi
{
    class ETtn
    {
        public static ETtnRegRcvResp RegRecv(MeCallCtx mc, ETtnRegRcvReq req, IMeLic meLic)
        {
            // A failed licence check returns SvcEMeLicense before any certificate, key or gateway
            // work is done.
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
                return new ETtnRegRcvResp()
                {
                    Code = Errors.SvcEMeLicense,
                    Message = Msg.ENoEttnLic,
                };

            var receiver = new ETtnReceiver();
            byte[] xchgCert;
            byte[] sessID;
            // MakeSignedId works from the request's certificate, key, token and password. Its out
            // arrays are used only when Code is SvcOK; any other code is copied into the response
            // together with its message.
            ResponseBase result = receiver.MakeSignedId(mc, req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, out xchgCert, out sessID);
            if (result.Code != Errors.SvcOK)
            {
                return new ETtnRegRcvResp()
                {
                    Code = result.Code,
                    Message = result.Message
                };
            }
            // The service manager is created only after signing succeeds, and it is disposed once
            // RegRecv has returned.
            using (var dfsSvc = new SDOSvcManager())
                return receiver.RegRecv(dfsSvc, xchgCert, sessID);
        }

        public static ETtnRcvResp Rcv(MeCallCtx mc, ETtnRcvReq req, IMeLic meLic)
        {
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
                return new ETtnRcvResp()
                {
                    Code = Errors.SvcEMeLicense,
                    Message = Msg.ENoEttnLic,
                };

            var receiver = new ETtnReceiver();
            byte[] xchgCert;
            byte[] sessID;
            // Runs the same licence and signing steps as RegRecv; on success the request itself is
            // also forwarded to Receive.
            ResponseBase result = receiver.MakeSignedId(mc, req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, out sessID, out xchgCert);

            if (result.Code != Errors.SvcOK)
            {
                return new ETtnRcvResp()
                {
                    Code = result.Code,
                    Message = result.Message
                };
            }
            using (var dfsSvc = new SDOSvcManager())
                return receiver.Receive(dfsSvc, req, xchgCert);
        }

        public static ETtnSendResp SendDoc(MeCallCtx mc, ETtnSendReq req, IMeLic meLic)
        {
            // The certificate is parsed first because the licence check needs the EDRPOU inside
            // it; a parse error is returned with its own code and message.
            GetCertInfoResp infoResp = Crypto.GetCertInfo(mc, new GetCertInfoReq() { Cert = req.Cert });
            if (infoResp.Code != Errors.SvcOK)
            {
                return new ETtnSendResp()
                {
                    Code = infoResp.Code,
                    Message = infoResp.Message
                };
            }
            // A certificate that yields no info is treated like a missing licence. Because the
            // department is null, only the EDRPOU is checked.
            if (!infoResp.Info.HasValue || !meLic.CanProcEttn(infoResp.Info.Value.EDRPOU, null))
            {
                return new ETtnSendResp()
                {
                    Code = Errors.SvcEMeLicense,
                    Message = Msg.ENoEttnLic,
                };
            }
            // ETtnDocSend is built with a null argument here, whereas SendApp builds a header
            // block first.
            ETtnDocSend send = new ETtnDocSend(null);
            using (var dfsSvc = new SDOSvcManager())
                return send.SendDoc(mc, dfsSvc, req);
        }
        
        public static ETtnSendAppResp SendApp(MeCallCtx mc, ETtnSendAppReq req, IMeLic meLic)
        {
            if (!meLic.CanProcEttn(req.Edrpou, req.Dept))
                return new ETtnSendAppResp()
                {
                    Code = Errors.SvcEMeLicense,
                    Message = Msg.ENoEttnLic,
                };

            // The transport header names the configured SDO EDRPOU and the calling program's type
            // and version.
            TTransHd hd = new TTransHd();
            hd.SDO_EDRPOU = Cfg.SDO.EDRPOU;
            hd.PRG_TYPE = mc.TransHdPrgType;
            hd.PRG_VER = mc.TransHdPrgVer;
            // SYS_INFO is set only when the API program type differs from the program type,
            // written as type and version joined by a slash; for example, type X with version 2
            // gives "X/2".
            if (mc.TransHdPrgType != mc.TransHdApiPrgType)
                hd.SYS_INFO = mc.TransHdApiPrgType + "/" + mc.TransHdApiPrgVer;
            hd.EDRPOU = req.Edrpou;
            hd.RCV_EDRPOU = req.Dept;

            ETtnAppSend appSend = new ETtnAppSend(hd.MakeBlock());
            using (var dfsSvc = new SDOSvcManager())
                return appSend.Send(dfsSvc, req);
        }

        public static ETtnSignResp Sign(MeCallCtx mc, ETtnSignReq req, IMeLic meLic)
        {
            GetCertInfoResp infoResp = Crypto.GetCertInfo(mc, new GetCertInfoReq() { Cert = req.Cert });
            if (infoResp.Code != Errors.SvcOK)
            {
                return new ETtnSignResp()
                {
                    Code = infoResp.Code,
                    Message = infoResp.Message
                };
            }
            // Uses the same certificate-based licence check as SendDoc; signing needs no gateway,
            // so no service manager is opened.
            if (!infoResp.Info.HasValue || !meLic.CanProcEttn(infoResp.Info.Value.EDRPOU, null))
            {
                return new ETtnSignResp()
                {
                    Code = Errors.SvcEMeLicense,
                    Message = Msg.ENoEttnLic,
                };
            }
            // ETtnSigner signs the body with a timestamp, and its response is returned as is.
            return ETtnSigner.MakeSignWithTSP(req.Body, req.Key, req.Token, req.Cert, req.Password);
        }

        public static ETtnMakeXmlDocResp MakeXmlDoc(MeCallCtx mc, ETtnMakeXmlDocReq req, IMeLic meLic)
        {
            // There is no licence check on this path; the request goes straight to ETtnExport.
            return new ETtnExport().Export(req);
        }

        public static PtnPrintResp Print(MeCallCtx mc, PtnPrintReq req, IMeLic meLic)
        {
            // Print and Draw both take a PtnPrintReq and differ only in which ETtnPrint method
            // they call.
            return ETtnPrint.Print(req);
        }

        public static PtnDrawResp Draw(MeCallCtx mc, PtnPrintReq req, IMeLic meLic)
        {
            return ETtnPrint.Draw(req);
        }
    }
}
