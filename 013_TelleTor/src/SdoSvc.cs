/*
 * Implements Edi.Models.ISdoSvc by sending every call to the matching Sdo-prefixed FdMainApi
 * method, with null as the first argument. Results come back in three shapes: some methods return
 * the whole response as ResponseBase, and some return one field of it, such as Result, Xml-free
 * List or Block. The void methods either fill out parameters or discard the response altogether.
 * The class has no fields, which is why Ptn can create a new instance for every call.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Models;
using LibEdi.Service.Models;
using System;
using System.Collections.Generic;

namespace TelleTor
{
  class SdoSvc : Edi.Models.ISdoSvc
  {
    public bool CanUseGovRk(string orgEdrpou, MePrgType prgType)
    {
      // Only the boolean Result of the response is returned, so any error status the response
      // carries is not visible to the caller.
      return FdMainApi.SdoCanUseGovRk(null, new XWSdoCanUseGovRkReq()
      {
        OrgEdrpou = orgEdrpou,
        PrgType = prgType
      }).Result;
    }

    public void GetTemplateData(string pGlobalId, out byte[] ediMessage)
    {
      var res = FdMainApi.SdoGetTemplateData(null, new XWSdoGetTemplateDataReq()
      {
        GlobalId = pGlobalId
      });
      ediMessage = res.Xml;
    }

    public void GetTemplates(long TmplVer, out byte[] xml)
    {
      var res = FdMainApi.SdoGetTemplates(null, new XWSdoGetTemplatesReq()
      {
        TmplVer = TmplVer
      });
      // Only the Xml field of the response reaches the caller; the method itself returns nothing.
      xml = res.Xml;
    }

    public System.Collections.Generic.IEnumerable<SdoMessage> ReceiveList(byte[] id, byte[] cmd, out bool moreMessages, out long sdoLastVer)
    {
      var res = FdMainApi.SdoReceiveList(null, new XWSdoReceiveListReq()
      {
         Id=id,
         Cmd=cmd
      });
      moreMessages = res.MoreMessages;
      sdoLastVer = res.SdoLastVer;
      // MoreMessages and SdoLastVer are assigned to the out parameters before the list is
      // returned, so they are always set when the call returns normally.
      return res.List;
    }

    public long SdoGetDbId()
    {
      // There are no arguments to send, so null is passed in place of a request.
      return FdMainApi.SdoGetDbId(null, null).Result;
    }

    public int SdoGetPrgId(string edrpou, string prgType, out string[] prgId)
    {
      var res = FdMainApi.SdoGetPrgId(null, new XWSdoGetPrgIdReq()
      {
        Edrpou=edrpou,
        PrgType=prgType
      });
      prgId = res.PrgId;
      return res.Result;
    }

    public int SdoPublishGlobalTemplate(byte[] ediMessage, out byte[] xmlRes)
    {
      var res=FdMainApi.SdoPublishGlobalTemplate(null, new XWSdoPublishGlobalTemplateReq()
      {
        EdiMessage=ediMessage
      });
      xmlRes = res.XmlRes;
      return res.Result;
    }

    public ResponseBase SdoReceiveWebDoc(string docId, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData)
    {
      var res = FdMainApi.SdoReceiveWebDoc(null, new XWSdoReceiveWebDocReq()
      {
        DocId=docId
      });
      docData = res.DocData;
      docDataKvtList = res.DocDataKvtList;
      timeToStore = res.TimeToStore;
      verData = res.VerData;
      return res;
    }

    public ResponseBase SdoSendUrl(byte[] signedId, byte[] messageOut, System.Collections.Generic.IEnumerable<SdoContact> contactList, out string textError, out long verData, out string urlDoc)
    {
      var res = FdMainApi.SdoSendUrl(null, new XWSdoSendUrlReq()
      {
        SignedId=signedId,
        MessageOut=messageOut,
        ContactList=contactList
      });
      textError = res.TextError;
      verData = res.VerData;
      urlDoc = res.UrlDoc;
      return res;
    }

    public ResponseBase SdoSendWebDoc(string docId, System.Collections.Generic.IEnumerable<SdoContact> mailList, out string urlLink)
    {
      var res = FdMainApi.SdoSendWebDoc(null, new XWSdoSendWebDocReq()
      {
        DocId = docId,
        MailList = mailList
      });
      // The response's UrlDoc field is handed back through the out parameter named urlLink.
      urlLink = res.UrlDoc;
      return res;
    }

    public void SendBlock(byte[] id, byte[] block)
    {
      // The response of SdoSendBlock is discarded, so nothing here reports whether the block was
      // accepted.
      FdMainApi.SdoSendBlock(null, new XWSdoSendBlockReq()
      {
        Id=id,
        Block=block
      });
    }

    public byte[] TransBlock(byte[] id, byte[] block)
    {
      var res = FdMainApi.SdoTransBlock(null, new XWSdoTransBlockReq()
      {
        Id = id,
        Block = block
      });
      // Unlike SendBlock, this method keeps the response and returns its Block to the caller.
      return res.Block;
    }
  }
}
