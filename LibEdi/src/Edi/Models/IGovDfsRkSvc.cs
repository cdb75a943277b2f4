/*
 * Describes a batch document exchange: RkPost sends documents of one type, RkList returns document
 * ids for a recipient, RkLoad fetches documents by those ids, and RkMark reports processed ones.
 * RkPost and RkMark also output an int errorDocIdx.
 */
using Edi.Models.Xchg;
using System.Collections.Generic;

namespace Edi.Models
{
  public interface IGovDfsRkSvc
  {
    ResponseBase    RkPost(string senderEDRPOU, int senderDept, DfsRkDocumentType docsType, IEnumerable<DfsRkDocumentInData> docs, out int errorDocIdx);
    ResponseBase    RkList(string recipientEDRPOU, int recipientDept, bool procAllDepts, out IEnumerable<DfsRkDocumentId> list);
    ResponseBase    RkLoad(string recipientEDRPOU, IEnumerable<DfsRkDocumentId> list, string caName, byte[] cert, out bool restPreset, out IEnumerable<DfsRkDocumentOutData> docs);
    ResponseBase    RkMark(IEnumerable<DfsRkProcessedDocument> docs, out int errorDocIdx);
    byte[]          GetDFSRkCert();
  }
}
