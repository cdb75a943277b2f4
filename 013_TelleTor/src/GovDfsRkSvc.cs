/*
 * Implements IGovDfsRkSvc as a pass-through to FdMainApi. Every method calls the FdMainApi method
 * of the same name and passes null as the first argument. All but GetDFSRkCert wrap their
 * parameters in a request object, copy the response fields into their out parameters, and return
 * the response as ResponseBase. No state is shared, so the calls can come in any order.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Models;
using LibEdi.Service.Models;
namespace TelleTor
{
  class GovDfsRkSvc : IGovDfsRkSvc
  {
    public byte[] GetDFSRkCert()
    {
      // Passes null for both arguments and keeps only the Cert field, so any status on the
      // response is dropped.
      return FdMainApi.GetDFSRkCert(null, null).Cert;
    }

    public ResponseBase RkList(string recipientEDRPOU, int recipientDept, bool procAllDepts, out System.Collections.Generic.IEnumerable<Edi.Models.DfsRkDocumentId> list)
    {
      var res = FdMainApi.RkList(null, new XWRkListReq()
      {
        RecipientEDRPOU = recipientEDRPOU,
        RecipientDept = recipientDept,
        ProcAllDepts = procAllDepts
      });
      list = res.List;
      return res;
    }

    public ResponseBase RkLoad(string recipientEDRPOU, System.Collections.Generic.IEnumerable<Edi.Models.DfsRkDocumentId> list, string caName, byte[] cert, out bool restPreset, out System.Collections.Generic.IEnumerable<Edi.Models.DfsRkDocumentOutData> docs)
    {
      var res = FdMainApi.RkLoad(null, new XWRkLoadReq()
      {
        RecipientEDRPOU = recipientEDRPOU,
        List=list,
        CaName = caName,
        Cert=cert
      });
      // The out values are copied from the response before it is returned. The caller should check
      // the returned ResponseBase before trusting them.
      restPreset = res.RestPreset;
      docs = res.Docs;
      return res;
    }

    public ResponseBase RkMark(System.Collections.Generic.IEnumerable<Edi.Models.DfsRkProcessedDocument> docs, out int errorDocIdx)
    {
      var res = FdMainApi.RkMark(null, new XWRkMarkReq()
      {
        Docs = docs
      });
      errorDocIdx = res.ErrorDocIdx;
      return res;
    }

    public ResponseBase RkPost(string senderEDRPOU, int senderDept, DfsRkDocumentType docsType, System.Collections.Generic.IEnumerable<Edi.Models.DfsRkDocumentInData> docs, out int errorDocIdx)
    {
      var res = FdMainApi.RkPost(null, new XWRkPostReq()
      {
        SenderEDRPOU=senderEDRPOU,
        SenderDept=senderDept,
        DocsType=docsType,
        Docs= docs
      });
      errorDocIdx=res.ErrorDocIdx;
      return res;
    }
  }
}
