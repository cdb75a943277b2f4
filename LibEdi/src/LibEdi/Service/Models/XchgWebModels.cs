/*
 * Plain property-bag request and response classes with no behavior of their own: every request
 * type derives from XWReqBase, whose Validate override performs no checks, and every response type
 * derives from ResponseBase. Most request classes have a response class with the same prefix.
 * Several shapes repeat across classes, so a change to one type does not carry over to its
 * look-alikes.
 */
using System;
using System.Collections.Generic;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models
{
  /// <summary>
  /// Requests and responses of the /ws/* routes: each carries the arguments and results of one call
  /// of the tax gateway (DFS, DFS RK) or the document-exchange service, so a client without its own
  /// connection (TelleTor) makes the call through the service.
  /// </summary>
  public abstract class XWReqBase : ModelBase
  {
    /// <summary>
    /// The gateway checks the arguments itself, so nothing is checked before the call.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      // The out parameter must be assigned before returning; null here means there is no error
      // text to report.
      errStr = null;
      // Every request class inherits this unchanged, so null arrays, empty strings and zero
      // numbers all pass, and a caller cannot rely on Validate to reject an incomplete request.
      return true;
    }
  }

  public class XWDfsSendReq : XWReqBase
  {
    public string FileName { get; set; }
    public string SenderEMail { get; set; }
    /// <summary>
    /// The payload travels as a raw byte array next to the file name and sender address, and
    /// nothing in this class limits its size.
    /// </summary>
    public byte[] Data { get; set; }
  }

  public class XWDfsGetMessagesExReq : XWReqBase
  {
    public byte[] SignedEDRPOU { get; set; }
    public string SenderEmail { get; set; }
  }

  public class XWDfsGetMessagesExResp : ResponseBase
  {
    public string[] MessagesList { get; set; }
  }

  public class XWDfsReceiveReq : XWReqBase
  {
    /// <summary>
    /// XWDfsReceiveReq and XWDfsDeleteReq carry the same single SignedMsgId byte array, so an
    /// identifier built for one call has the shape the other expects.
    /// </summary>
    public byte[] SignedMsgId { get; set; }
  }

  public class XWDfsReceiveResp : ResponseBase
  {
    public string FileName { get; set; }
    public byte[] MessageData { get; set; }
  }

  public class XWDfsDeleteReq : XWReqBase
  {
    public byte[] SignedMsgId { get; set; }
  }

  public class XWRkPostReq : XWReqBase
  {
    public string SenderEDRPOU { get; set; }
    public int SenderDept { get; set; }
    public DfsRkDocumentType DocsType { get; set; }
    public IEnumerable<DfsRkDocumentInData> Docs { get; set; }
  }

  public class XWRkPostResp : ResponseBase
  {
    /// <summary>
    /// XWRkMarkResp declares the same int field; being a value type, it reads 0 when the responder
    /// leaves it unset, so a 0 alone cannot be told apart from a real index of 0.
    /// </summary>
    public int ErrorDocIdx { get; set; }
  }

  public class XWRkListReq : XWReqBase
  {
    public string RecipientEDRPOU { get; set; }
    public int RecipientDept { get; set; }
    public bool ProcAllDepts { get; set; }
  }

  public class XWRkListResp : ResponseBase
  {
    /// <summary>
    /// Its element type is the same DfsRkDocumentId that XWRkLoadReq.List takes, so a listing
    /// result can be fed into a load request without conversion.
    /// </summary>
    public IEnumerable<DfsRkDocumentId> List { get; set; }
  }

  public class XWRkLoadReq : XWReqBase
  {
    public string RecipientEDRPOU { get; set; }
    public IEnumerable<DfsRkDocumentId> List { get; set; }
    public string CaName { get; set; }
    public byte[] Cert { get; set; }
  }

  public class XWRkLoadResp : ResponseBase
  {
    /// <summary>
    /// True when more documents wait after this portion.
    /// </summary>
    public bool RestPreset { get; set; }
    public IEnumerable<DfsRkDocumentOutData> Docs { get; set; }
  }

  public class XWRkMarkReq : XWReqBase
  {
    public IEnumerable<DfsRkProcessedDocument> Docs { get; set; }
  }

  public class XWRkMarkResp : ResponseBase
  {
    public int ErrorDocIdx { get; set; }
  }

  public class XWGetDFSRkCertResp : ResponseBase
  {
    public byte[] Cert { get; set; }
  }

  public class XWSdoReceiveListReq : XWReqBase
  {
    public byte[] Id { get; set; }
    public byte[] Cmd { get; set; }
  }

  public class XWSdoReceiveListResp : ResponseBase
  {
    public IEnumerable<SdoMessage> List { get; set; }
    public bool MoreMessages { get; set; }
    public long SdoLastVer { get; set; }
  }

  /// <summary>
  /// XWSdoTransBlockReq and XWSdoSendBlockReq have identical fields; only their responses differ, a
  /// returned Block for the first and an int Result for the second.
  /// </summary>
  public class XWSdoTransBlockReq : XWReqBase
  {
    public byte[] Id { get; set; }
    public byte[] Block { get; set; }
  }

  public class XWSdoTransBlockResp : ResponseBase
  {
    public byte[] Block { get; set; }
  }

  public class XWSdoSendBlockReq : XWReqBase
  {
    public byte[] Id { get; set; }
    public byte[] Block { get; set; }
  }

  public class XWSdoSendBlockResp : ResponseBase
  {
    public int Result { get; set; }
  }

  public class XWSdoGetTemplatesReq : XWReqBase
  {
    /// <summary>
    /// A long, matching the long version fields SdoLastVer and VerData in other responses.
    /// </summary>
    public long TmplVer { get; set; }
  }

  public class XWSdoGetTemplatesResp : ResponseBase
  {
    /// <summary>
    /// XWSdoGetTemplatesResp and XWSdoGetTemplateDataResp both return the XML as bytes, not a
    /// string, so the reader chooses the text encoding.
    /// </summary>
    public byte[] Xml { get; set; }
  }

  public class XWSdoGetTemplateDataReq : XWReqBase
  {
    public string GlobalId { get; set; }
  }

  public class XWSdoGetTemplateDataResp : ResponseBase
  {
    public byte[] Xml { get; set; }
  }

  public class XWSdoCanUseGovRkReq : XWReqBase
  {
    public string OrgEdrpou { get; set; }
    /// <summary>
    /// PrgType here is the MePrgType enum, whereas XWSdoGetPrgIdReq carries its PrgType as a
    /// string.
    /// </summary>
    public MePrgType PrgType { get; set; }
  }

  public class XWSdoCanUseGovRkResp : ResponseBase
  {
    public bool Result { get; set; }
  }

  public class XWSdoSendUrlReq : XWReqBase
  {
    public byte[] SignedId { get; set; }
    public byte[] MessageOut { get; set; }
    public IEnumerable<SdoContact> ContactList { get; set; }
  }

  public class XWSdoSendUrlResp : ResponseBase
  {
    public string TextError { get; set; }
    public long VerData { get; set; }
    public string UrlDoc { get; set; }
  }

  public class XWSdoSendWebDocReq : XWReqBase
  {
    public string DocId { get; set; }
    public IEnumerable<SdoContact> MailList { get; set; }
  }

  public class XWSdoSendWebDocResp : ResponseBase
  {
    public string UrlDoc { get; set; }
  }

  /// <summary>
  /// Serves both /ws/sdoreceivewebdoc and /ws/sdoreceivewebdockvtsnd; only the second reads
  /// Edrpou.
  /// </summary>
  public class XWSdoReceiveWebDocReq : XWReqBase
  {
    public string DocId { get; set; }
    public string Edrpou { get; set; }
  }

  public class XWSdoReceiveWebDocResp : ResponseBase
  {
    public byte[] DocData { get; set; }
    /// <summary>
    /// A jagged array: each element is a separate byte buffer, and the outer array may hold any
    /// count, including none.
    /// </summary>
    public byte[][] DocDataKvtList { get; set; }
    /// <summary>
    /// DateTime is a value type, so when the responder does not set it this reads DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime TimeToStore { get; set; }
    public long VerData { get; set; }
  }

  public class XWSdoPublishGlobalTemplateReq : XWReqBase
  {
    public byte[] EdiMessage { get; set; }
  }

  public class XWSdoPublishGlobalTemplateResp : ResponseBase
  {
    public int Result { get; set; }
    public byte[] XmlRes { get; set; }
  }

  public class XWSdoGetDbIdResp : ResponseBase
  {
    public long Result { get; set; }
  }

  public class XWSdoGetPrgIdReq : XWReqBase
  {
    public string Edrpou { get; set; }
    public string PrgType { get; set; }
  }

  public class XWSdoGetPrgIdResp : ResponseBase
  {
    public int Result { get; set; }
    public string[] PrgId { get; set; }
  }

  public class XWSdoSendETtnReq : XWReqBase
  {
    public byte[] Header { get; set; }
    public string CommandIn { get; set; }
    public byte[] Doc { get; set; }
    public string Type { get; set; }
  }

  /// <summary>
  /// XWSdoSendETtnResp and XWSdoReceiveETtnResp declare the same four fields, Result,
  /// HttpStatusCode, TextResult and Command, so code reading one can read the other the same way.
  /// </summary>
  public class XWSdoSendETtnResp : ResponseBase
  {
    public int Result { get; set; }
    public int HttpStatusCode { get; set; }
    public string TextResult { get; set; }
    public string Command { get; set; }
  }

  public class XWSdoReceiveETtnReq : XWReqBase
  {
    public byte[] Header { get; set; }
    public string Type { get; set; }
    public string Urlparams { get; set; }
    public string Body { get; set; }
  }

  public class XWSdoReceiveETtnResp : ResponseBase
  {
    public int Result { get; set; }
    public int HttpStatusCode { get; set; }
    public string TextResult { get; set; }
    public string Command { get; set; }
  }

  public class XWSdoDonwloadByUrlReq : XWReqBase
  {
    public string Url { get; set; }
    public string Token { get; set; }
  }

  public class XWSdoDonwloadByUrlResp : ResponseBase
  {
    public byte[] Data { get; set; }
  }
}
