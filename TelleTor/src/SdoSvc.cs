/*
 * Wraps the `Sdo…` service calls of `FdMainApi` behind `ISdoSvc`, always passing null as the first
 * argument, with no shared state between methods. Each method builds an `XWSdo…Req` from its
 * arguments and calls the matching `FdMainApi` function. It then copies response fields into out
 * parameters or return values. Results come back in three forms: most methods return the response
 * as `ResponseBase`, some return a bare `Result` or payload, and the ETTN methods return
 * `Int32.MinValue` in place of `Result` when the response code is not `Errors.EOK`.
 */
using System;
using System.Collections.Generic;
using LibEdi.Service.Models;

namespace TelleTor
{
	using Edi.Models;
	using Edi.Models.Xchg;
	
	class SdoSvc : ISdoSvc
    {
        /// <summary>
        /// Returns only the boolean `Result`, so any error code in the response is not seen by the
        /// caller.
        /// </summary>
        public bool CanUseGovRk(string orgEdrpou, MePrgType prgType)
        {
            return FdMainApi.SdoCanUseGovRk(null, new XWSdoCanUseGovRkReq { 
                OrgEdrpou = orgEdrpou,
                PrgType = prgType}).Result;
        }

        public void GetTemplateData(string pGlobalId, out byte[] ediMessage)
        {
			XWSdoGetTemplateDataResp response = FdMainApi.SdoGetTemplateData(null, new XWSdoGetTemplateDataReq
			{
				GlobalId = pGlobalId
			});

			// Only the `Xml` field is kept; the response status is dropped.
			ediMessage = response.Xml;
		}

        public void GetTemplates(long TmplVer, out byte[] xml)
        {
			XWSdoGetTemplatesResp response = FdMainApi.SdoGetTemplates(null, new XWSdoGetTemplatesReq
			{
				TmplVer = TmplVer
			});
			xml = response.Xml;
		}

        /// <summary>
        /// `moreMessages` signals that further pages remain, and `sdoLastVer` carries the last
        /// version the service reports; the message list is the return value.
        /// </summary>
        public IEnumerable<SdoMessage> ReceiveList(byte[] id, byte[] cmd, out bool moreMessages, out long sdoLastVer)
        {
			XWSdoReceiveListResp response = FdMainApi.SdoReceiveList(null, new XWSdoReceiveListReq
			{
				Id = id,
				Cmd = cmd
			});
			moreMessages = response.MoreMessages;
			sdoLastVer = response.SdoLastVer;
			return response.List;
		}

        public long SdoGetDbId()
        {
            return FdMainApi.SdoGetDbId(null, null).Result;
        }

        /// <summary>
        /// Returns the integer `Result` rather than the response, with the ids in `prgId`.
        /// </summary>
        public int SdoGetPrgId(string edrpou, string prgType, out string[] prgId)
        {
			XWSdoGetPrgIdResp response = FdMainApi.SdoGetPrgId(null, new XWSdoGetPrgIdReq
			{
				Edrpou = edrpou,
				PrgType = prgType
			});
			prgId = response.PrgId;
			return response.Result;
		}

        /// <summary>
        /// Returns the integer `Result` rather than the response, with `xmlRes` taken from
        /// `XmlRes`.
        /// </summary>
        public int SdoPublishGlobalTemplate(byte[] ediMessage, out byte[] xmlRes)
        {
			XWSdoPublishGlobalTemplateResp response = FdMainApi.SdoPublishGlobalTemplate(null, new XWSdoPublishGlobalTemplateReq
			{
				EdiMessage = ediMessage
			});
			xmlRes = response.XmlRes;
			return response.Result;
		}

        /// <summary>
        /// All four out values are filled from the response whatever its status.
        /// </summary>
        public ResponseBase SdoReceiveWebDoc(string docId, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData)
        {
			XWSdoReceiveWebDocResp response = FdMainApi.SdoReceiveWebDoc(null, new XWSdoReceiveWebDocReq
			{
				DocId = docId,
			});
			docData = response.DocData;
			docDataKvtList = response.DocDataKvtList;
			timeToStore = response.TimeToStore;
            verData = response.VerData;
            return response;
		}

        /// <summary>
        /// Uses the same request and response types as `SdoReceiveWebDoc`, but also sends `Edrpou`
        /// and calls the `KvtSnd` endpoint.
        /// </summary>
        public ResponseBase SdoReceiveWebDocKvtSnd(string docId, string edrpou, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData)
        {
			XWSdoReceiveWebDocResp response = FdMainApi.SdoReceiveWebDocKvtSnd(null, new XWSdoReceiveWebDocReq
			{
				DocId = docId,
				Edrpou = edrpou
			});
			docData = response.DocData;
			docDataKvtList = response.DocDataKvtList;
			timeToStore = response.TimeToStore;
            verData = response.VerData;
            return response;

		}

		public ResponseBase SdoSendUrl(byte[] signedId, byte[] messageOut, IEnumerable<SdoContact> contactList, out string textError, out long verData, out string urlDoc)
		{
			XWSdoSendUrlResp response = FdMainApi.SdoSendUrl(null, new XWSdoSendUrlReq
			{
				SignedId = signedId,
				MessageOut = messageOut,
				ContactList = contactList
			});
			// Out values, `TextError` included, are set before the caller sees the returned
			// status.
			textError = response.TextError;
            verData = response.VerData;
            urlDoc = response.UrlDoc;
			return response;
		}

		public ResponseBase SdoSendWebDoc(string docId, IEnumerable<SdoContact> mailList, out string urlLink)
		{
			XWSdoSendWebDocResp response = FdMainApi.SdoSendWebDoc(null, new XWSdoSendWebDocReq
			{
				DocId = docId,
				MailList = mailList
			});
			// The response field is `UrlDoc`, exposed here as `urlLink`.
			urlLink = response.UrlDoc;
			return response;
		}

		public SdoResultResponse SendBlock(byte[] id, byte[] block)
		{
			XWSdoSendBlockResp _resp = FdMainApi.SdoSendBlock(null, new XWSdoSendBlockReq {
				Id = id, Block = block });
			// Copies `Code`, `Message` and `Result` into a fresh `SdoResultResponse` rather than
			// returning the raw response.
			return new SdoResultResponse 
			{
				Code = _resp.Code,
				Message = _resp.Message,
				Result = _resp.Result
			};
		}

        public byte[] TransBlock(byte[] id, byte[] block)
        {
            // Only the returned `Block` is passed back; the response status is not seen by the
            // caller.
            return FdMainApi.SdoTransBlock(null, new XWSdoTransBlockReq
            {
                Id = id,
                Block = block
            }).Block;
        }

        public int SdoSendETTN(byte[] header, string commandIn, byte[] doc, string type,
			out int httpStatusCode, out string textResult, out string command)
		{
			XWSdoSendETtnResp response = FdMainApi.SdoSendETtn(null, new XWSdoSendETtnReq
			{
				Header = header,
				CommandIn = commandIn,
				Doc = doc,
				Type = type
			});

			// Out values are assigned before the status check, so they are set even on failure.
			httpStatusCode = response.HttpStatusCode;
			textResult = response.TextResult;
			command = response.Command;

			// `Int32.MinValue` marks a non-`EOK` response; for example, a failed call with
			// `Result` 0 still returns `Int32.MinValue`.
			if (response.Code != Errors.EOK)
				return Int32.MinValue;
			return response.Result;
		}

		public int SdoReceiveETTN(byte[] header, string type, string urlparams, string body, 
			out int httpStatusCode, out string textResult, out string command)
		{
			XWSdoReceiveETtnResp response = FdMainApi.SdoReceiveETtn(null, new XWSdoReceiveETtnReq
			{
				Header = header,
				Type = type,
				Urlparams = urlparams,
				Body = body
			});

			httpStatusCode = response.HttpStatusCode;
			textResult = response.TextResult;
			command = response.Command;

			// Same sentinel rule as `SdoSendETTN`: any code other than `Errors.EOK` gives
			// `Int32.MinValue`.
			if (response.Code != Errors.EOK)
				return Int32.MinValue;
			return response.Result;
		}

        public ResponseBase DonwloadByUrl(string url, string token, out byte[] data)
        {
            // The misspelled names (`Donwload…`) match the `FdMainApi` members being called, so
            // they must stay as they are.
            XWSdoDonwloadByUrlResp response = FdMainApi.SdoDonwloadByUrl(null, new XWSdoDonwloadByUrlReq()
            {
                Url = url,
                Token = token
            });

            data = response.Data;
            return response;
        }
    }
}
