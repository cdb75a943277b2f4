/*
 * Checks the licence, signs the body with the caller's key, then builds a message holding the
 * further signers' actions, puts a mail header block before it and wraps both with a transport
 * header into one block. A separate signed id goes with that block to the exchange service, whose
 * version and address come back in the response. Every failure stops the work and is returned
 * through the response's Code and Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi.Service.Models.DocHref;
using LibEdi.Service.Models.Xchg;

namespace LibEdi.Service.Models
{
	/// <summary>
	/// Signs a document with the caller's key and sends it to the document-exchange service as a
	/// link: the message carries the sign actions of the further signers (and a send action to the
	/// receiver when SendDoc is set), and the service answers with the link's address.
	/// </summary>
	public class SignHRefImpl
	{
		public SignHRefResp SendHRef(MeCallCtx mc, SignHRefReq req, IMeLic meLic, ISdoSvc sdoSvc)
		{
			// Without a file name a new one is made from a GUID as 32 upper-case hex digits plus
			// ".XML"; that name goes into the response, the message and both headers.
			var ret = new SignHRefResp { FileName = string.IsNullOrEmpty(req.FileName) ? Guid.NewGuid().ToString("N").ToUpper() + ".XML" : req.FileName };
			if (meLic != null && !meLic.CanProc(req.Edrpou, req.Dept))
				ModelBase.ThrowInvalidLic();

			Crypto.DoMakePtnSign(req.MedocBody, req.Cert, req.Key, req.Token, req.Password, out var code, out var message, out var signedBody);
			// On a signing failure nothing is built or sent, yet the response still carries the
			// file name.
			if (code != Errors.OK)
			{
				ret.Code = code;
				ret.Message = message;
				return ret;
			}

			var actions = new List<DocHrefAction>();
			// Null Signers adds no sign actions; each action takes the sender's Edrpou and Dept
			// with the signer's own state, codes and name.
			foreach (var s in req.Signers ?? new List<SignHRefSigner>())
				actions.Add(new DocHrefActionSign { Edrpou = req.Edrpou, Dept = req.Dept, SignState = (DocSignState)s.SignState, Drfo = s.Drfo?.ToArray(), SignerName = s.SignerName });
			// A null SendDoc counts as false, and no send action is added without a receiver code.
			if (req.SendDoc == true && !string.IsNullOrEmpty(req.RcvEdrpou))
				actions.Add(new DocHrefActionSend { Edrpou = req.Edrpou, Dept = req.Dept, RcvEdrpou = req.RcvEdrpou, RcvDept = req.RcvDept });

			var msg = new PtnMessage
			{
				DocType = PtnDocType.Doc,
				FileName = ret.FileName,
				Edrpou = req.Edrpou,
				Dept = req.Dept,
				RcvEdrpou = req.RcvEdrpou,
				RcvDept = req.RcvDept,
				MedocBody = signedBody,
				MedocKvt = req.MedocKvt,
				ImageBody = req.ImageBody,
				AttachmentBody = req.AttachmentBody,
				SignImages = req.SignImages,
				RoutePosition = req.RoutePosition,
				Actions = actions,
			};

			var trans = TTransHd.GetDefault(mc.TransHdPrgType, mc.TransHdPrgVer, mc.TransHdApiPrgType, mc.TransHdApiPrgVer, TZPMsgType.enZPMsgDoc);
			trans.FILENAME = ret.FileName;
			trans.EDRPOU = req.Edrpou;
			trans.DEPT = req.Dept;
			trans.SND_NAME = req.Name;
			trans.RCV_EDRPOU = req.RcvEdrpou;
			trans.RCV_DEPT = req.RcvDept;
			trans.ONLYHREF = 1;

			var hdr = new MailHeader();
			hdr.SetValue(MailHeader.HeaderKeys.FILENAME, ret.FileName);
			hdr.SetValue(MailHeader.HeaderKeys.SND_EDRPOU, req.Edrpou);
			hdr.SetValue(MailHeader.HeaderKeys.SND_DEPT, req.Dept);
			hdr.SetValue(MailHeader.HeaderKeys.RCV_EDRPOU, req.RcvEdrpou);
			hdr.SetValue(MailHeader.HeaderKeys.RCV_DEPT, req.RcvDept);
			hdr.SetValue(MailHeader.HeaderKeys.SND_DATE, DateTime.Now.ToString("yyyyMMddHHmmss"));
			byte[] data;
			using (var ms = new MemoryStream())
			{
				var h = hdr.GetBlock();
				var b = msg.ToBlock();
				ms.Write(h, 0, h.Length);
				ms.Write(b, 0, b.Length);
				data = ms.ToArray();
			}

			// MakeBlock and MakeSignedId report failure through ret.Code, so each is checked
			// before going on.
			PtnImpl.MakeBlock(trans, data, out var block, ret);
			if (ret.Code != Errors.OK)
				return ret;
			var id = PtnImpl.MakeSignedId(req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, ret);
			if (ret.Code != Errors.OK)
				return ret;

			// A contact with an EmailGuid goes without its plain address; null NotifyContacts
			// gives an empty list.
			var sendRes = sdoSvc.SdoSendUrl(id, block,
				req.NotifyContacts?.Select(c => new SdoContact { EMail = string.IsNullOrEmpty(c.EmailGuid) ? c.EMail : null, EmailGuid = c.EmailGuid, Phone = c.Phone }) ?? new SdoContact[0],
				out _, out long ver, out string url);
			ret.Code = sendRes.Code;
			ret.Message = sendRes.Message;
			ret.DocVer = ver;
			ret.Url = url;
			return ret;
		}
	}
}
