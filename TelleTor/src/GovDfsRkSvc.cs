/*
 * Exposes the document exchange calls (`Rk…`) and the certificate fetch as `IGovDfsRkSvc` methods
 * that forward to static `FdMainApi` calls, always passing null as the first argument. Each method
 * copies its parameters into an `XW…Req` object and sends it. It then copies chosen response
 * fields into out parameters and returns the response itself as `ResponseBase`. The class keeps no
 * state, so calls are independent, though the `DfsRkDocumentId` list that `RkList` yields matches
 * the type `RkLoad` takes.
 */
using System.Collections.Generic;
using LibEdi.Service.Models;
using Edi.Models;
using Edi.Models.Xchg;

namespace TelleTor
{
    class GovDfsRkSvc : IGovDfsRkSvc
    {
        public byte[] GetDFSRkCert()
        {
            // Only the `Cert` field of the response is returned, so any status it carries is
            // dropped.
            return FdMainApi.GetDFSRkCert(null, null).Cert;
        }

        public ResponseBase RkList(string recipientEDRPOU, int recipientDept, bool procAllDepts, out IEnumerable<DfsRkDocumentId> list)
        {
			XWRkListResp response = FdMainApi.RkList(null, new XWRkListReq
			{
				RecipientEDRPOU = recipientEDRPOU,
				RecipientDept = recipientDept,
				ProcAllDepts = procAllDepts
			});
			// Out values are copied whatever the response reports, so callers should check the
			// returned response before trusting `list`.
			list = response.List;
			return response;
		}

        /// <summary>
        /// `restPreset` and `docs` both come straight from the response, and `caName` and `cert`
        /// are forwarded unchanged in the request.
        /// </summary>
        public ResponseBase RkLoad(string recipientEDRPOU, IEnumerable<DfsRkDocumentId> list, string caName, byte[] cert, out bool restPreset, out IEnumerable<DfsRkDocumentOutData> docs)
        {
			XWRkLoadResp response = FdMainApi.RkLoad(null, new XWRkLoadReq
			{
				RecipientEDRPOU = recipientEDRPOU,
				List = list,
				CaName = caName,
				Cert = cert
			});
			restPreset = response.RestPreset;
			docs = response.Docs;
			return response;
		}

        public ResponseBase RkMark(IEnumerable<DfsRkProcessedDocument> docs, out int errorDocIdx)
        {
			XWRkMarkResp response = FdMainApi.RkMark(null, new XWRkMarkReq
			{
				Docs = docs
			});
			// `errorDocIdx` is the response's index into `docs`; this method neither checks nor
			// clamps it.
			errorDocIdx = response.ErrorDocIdx;
			return response;
		}

        public ResponseBase RkPost(string senderEDRPOU, int senderDept, DfsRkDocumentType docsType, IEnumerable<DfsRkDocumentInData> docs, out int errorDocIdx)
        {
			XWRkPostResp response = FdMainApi.RkPost(null, new XWRkPostReq
			{
				SenderEDRPOU = senderEDRPOU,
				SenderDept = senderDept,
				DocsType = docsType,
				Docs = docs
			});
			// `errorDocIdx` is taken from the response as is, just as in `RkMark`.
			errorDocIdx = response.ErrorDocIdx;
			return response;

		}

    }
}
