/*
 * Request and response models for the document-exchange operations: printing and drawing
 * documents, building and parsing XML documents, making and handling receipts, sending replies,
 * receiving mailbox contents, and fetching organisation info, links and templates. Requests derive
 * from ModelBase and override Validate. Validate runs its checks in a fixed order, puts the first
 * failing Msg text into errStr, and returns true only when errStr stays null or empty. Responses
 * derive from ResponseBase and only carry data. Some requests do not hold checks of their own:
 * they copy a few fields into a temporary request and return that request's Validate result. Key
 * and password fields are marked MeLogIgnore.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using LibEdi;
using Newtonsoft.Json;

namespace Edi.Models.Xchg
{
  /// <summary>A certificate with its key (a file key or a token) and the key's password.</summary>
  public class CertKeyPair
  {
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }
  }

  /// <summary>
  /// Holds the Height and Width for one drawn page. Arrays of it sit beside the Images byte arrays
  /// in PtnJpegImage and PtnDrawResp.
  /// </summary>
  public class DrawImgSize
  {
    public int Height { get; set; }
    public int Width { get; set; }
  }

  /// <summary>Pages of a document drawn as images (PNG).</summary>
  public class PtnJpegImage
  {
    public byte[][] Images { get; set; }
    public DrawImgSize[] Dimensions { get; set; }
  }

  #region Print / Draw

  public class PtnPrintReq : ModelBase
  {
    public byte[] MedocBody { get; set; }
    public List<PtnSignImage> SignImages { get; set; }
    public bool PrintSignersInfo { get; set; }
    public bool PrintOnlyUniqueFacsimile { get; set; }
    public DocStatusImageKind StatusImage { get; set; }
    public List<DocStatusImageKind> StatusImageArr { get; set; }

    /// <summary>
    /// Runs no checks, so a print request with a null MedocBody or null SignImages still passes and
    /// goes on to the operation.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

  /// <summary>
  /// Inherits the no-op Validate, so a null or empty AttachmentBody is accepted.
  /// </summary>
  public class PtnPrintAttReq : PtnPrintReq
  {
    public List<PtnDocFile> AttachmentBody { get; set; }
  }

  public class PtnPrintResp : ResponseBase
  {
    public byte[] Pdf { get; set; }
  }

  /// <summary>
  /// Extends the PDF response with the attachments, mirroring how PtnPrintAttReq extends
  /// PtnPrintReq.
  /// </summary>
  public class PtnPrintAttResp : PtnPrintResp
  {
    public List<PtnDocFile> AttachmentBody { get; set; }
  }

  public class PtnDrawResp : ResponseBase
  {
    public byte[][] Images { get; set; }
    public DrawImgSize[] Dimensions { get; set; }
  }

  public class PtnDrawAttResp : PtnDrawResp
  {
    /// <summary>
    /// Each entry is a PtnJpegImage and carries its own Images and Dimensions, kept apart from the
    /// main document's pages above.
    /// </summary>
    public List<PtnJpegImage> AttachmentBody { get; set; }

    /// <summary>Puts the pages into this response, as PtnImpl.CombineImages makes them.</summary>
    public void CombineImages(Bitmap[] images)
    {
      // PtnImpl.CombineImages may return null. The null-conditional reads then set both Images and
      // Dimensions to null instead of throwing.
      var drawn = PtnImpl.CombineImages(images);
      // Both properties are overwritten on every call, so pages set before the call are replaced,
      // or cleared when the result is null.
      Images = drawn?.Images;
      Dimensions = drawn?.Dimensions;
    }
  }

  #endregion

  #region XML documents

  /// <summary>The fields of a document read from or written to its XML.</summary>
  public class XmlDocData
  {
    public string CharCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string Name { get; set; }
    public string DocId { get; set; }
    public string DocName { get; set; }
    public string GrpId { get; set; }
    public string OutId { get; set; }
    public string Notation { get; set; }
    /// <summary>
    /// Nullable here, unlike the int SDocType of PtnMakeXmlDocReq, so parsed data can leave the
    /// type unset.
    /// </summary>
    public int? SDocType { get; set; }
    public bool AutoEdition { get; set; }
    public bool ForbidEdition { get; set; }
    public List<RtfDocRouteRecord> Route { get; set; }
    /// <summary>
    /// Keyed by an int. Each value is an array of rows, and each row maps field names to string
    /// values.
    /// </summary>
    public Dictionary<int, Dictionary<string, string>[]> Tables { get; set; }
  }

  public class PtnMakeXmlDocReq : ModelBase
  {
    public string CharCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string DocId { get; set; }
    public string DocName { get; set; }
    public string GrpId { get; set; }
    public string OutId { get; set; }
    public string Notation { get; set; }
    public int SDocType { get; set; }
    public bool AutoFillRoute { get; set; }
    public List<RtfDocRouteRecord> Route { get; set; }
    public Dictionary<int, Dictionary<string, string>[]> Tables { get; set; }
    public int NoPdf { get; set; }
    public int NoXsdValidation { get; set; }
    public int NoLogicalValidation { get; set; }

    /// <summary>
    /// Accepts every request, so empty codes, a null Route or null Tables reach the operation
    /// unchecked.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

  public class PtnMakeXmlDocResp : ResponseBase
  {
    public byte[] Body { get; set; }
    public byte[] Pdf { get; set; }
    public List<TmplSigner> Signers { get; set; }
  }

  public class PtnParseXmlDocReq : ModelBase
  {
    public byte[] Body { get; set; }
    /// <summary>
    /// An int here, while PtnMakeKvtReq uses the MakeKvtType enum for its KvtType.
    /// </summary>
    public int KvtType { get; set; }

    public override bool Validate(out string errStr)
    {
      // As PtnConvertXmlToECOMReq.
      errStr = Body == null ? Msg.MsgNoBody : null;
      // Only a null Body fails. A zero-length array passes, because the check is a null test and
      // not a length test.
      return string.IsNullOrEmpty(errStr);
    }
  }

  public class PtnParseXmlDocResp : ResponseBase
  {
    public XmlDocData Doc { get; set; }
  }

  public class PtnMakeXmlDocFromECOMReq : ModelBase
  {
    public byte[] Body { get; set; }
    public string CharCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public string Edrpou { get; set; }
    public string DocName { get; set; }
    public int SDocType { get; set; }
    public int NoPdf { get; set; }

    public override bool Validate(out string errStr)
    {
      // As PtnConvertXmlToECOMReq.
      errStr = Body == null ? Msg.MsgNoBody : null;
      // As in PtnParseXmlDocReq, an empty but non-null Body is accepted.
      return string.IsNullOrEmpty(errStr);
    }
  }

  public class PtnMakeXmlDocFromECOMResp : ResponseBase
  {
    public byte[] Body { get; set; }
    public byte[] Pdf { get; set; }
  }

  public class PtnGetDocRkReq : ModelBase
  {
    public string CharCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public bool AllFields { get; set; }

    /// <summary>
    /// Runs no checks, so a request with empty CharCode, TmplOwnerCode and TmplVersion passes.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

  public class PtnGetDocRkResp : ResponseBase
  {
    public string CharCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public string Description { get; set; }
    public bool AutoEdition { get; set; }
    public bool ForbidEdition { get; set; }
    public bool IsMultisided { get; set; }
    public int SidesCount { get; set; }
    public List<RtfDocRouteDesc> Route { get; set; }
    public List<TmplSigner> Signers { get; set; }
    public List<RtfDocTableDesc> Tables { get; set; }
  }

  #endregion

  #region Receipts

  public class PtnMakeKvtReq : ModelBase
  {
    public MakeKvtType KvtType { get; set; }
    public string KvtLang { get; set; }
    public string KvtText { get; set; }
    public bool SignKvt { get; set; }
    public string FileName { get; set; }
    public string OutId { get; set; }
    public string DocId { get; set; }
    public string DocName { get; set; }
    public string DocNum { get; set; }
    public string DocCharCode { get; set; }
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string EdrpouName { get; set; }
    public string RcvEdrpou { get; set; }
    public string RcvDept { get; set; }
    public string RcvEdrpouName { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    public override bool Validate(out string errStr)
    {
      // As GovRKMakeAnsReq.
      if (string.IsNullOrEmpty(Edrpou)) errStr = Msg.MsgNoSndEdrpou;
      else if (string.IsNullOrEmpty(RcvEdrpou)) errStr = Msg.MsgNoRcvEdrpou;
      else if (string.IsNullOrEmpty(FileName)) errStr = Msg.MsgNoFileName;
      else errStr = null;
      // Only the sender code, the receiver code and FileName are checked, in that order. Cert,
      // Key, Token and Password are not checked here, whatever SignKvt holds.
      return string.IsNullOrEmpty(errStr);
    }
  }

  public class PtnMakeKvtResp : ResponseBase
  {
    public byte[] Body { get; set; }
  }

  /// <summary>
  /// Adds ECOMBody beside the inherited Body, so one response can return both forms of the receipt.
  /// </summary>
  public class PtnMakeECOMKvtResp : PtnMakeKvtResp
  {
    public byte[] ECOMBody { get; set; }
  }

  /// <summary>A reply to a received document: the signer's key and the receipt's addressees.</summary>
  public class PtnRcvDocOkReq : ModelBase
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string Name { get; set; }
    public string PrgId { get; set; }
    public string PortalEdrpou { get; set; }
    public string RcvEdrpou { get; set; }
    public string RcvDept { get; set; }
    public string RcvName { get; set; }
    public string FileName { get; set; }
    public string OutId { get; set; }
    public string DocId { get; set; }
    public string DocName { get; set; }
    public string DocNum { get; set; }
    public string DocCharCode { get; set; }
    public long? DocVer { get; set; }
    public string KvtLang { get; set; }
    public int? RoutePosition { get; set; }
    public bool ToNextHop { get; set; }
    public bool IsMultiChange { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    public override bool Validate(out string errStr)
    {
      // The receipt goes as a reply: the reply's checks (as PtnSendReq's).
      return new PtnSendAnsReq { Edrpou = Edrpou, RcvEdrpou = RcvEdrpou, Cert = Cert, Key = Key, Token = Token }.Validate(out errStr);
    }
  }

  /// <summary>
  /// Inherits the OK request's Validate, so Text is not checked and may be null or empty.
  /// </summary>
  public class PtnRcvDocErrReq : PtnRcvDocOkReq
  {
    public string Text { get; set; }
  }

  public class PtnRcvDocOkResp : ResponseBase
  {
    public byte[] Body { get; set; }
    public string AnsFileName { get; set; }
    /// <summary>
    /// Not nullable here, unlike the DocVer of the requests, so a response always carries a number,
    /// which is 0 when nothing sets it.
    /// </summary>
    public long DocVer { get; set; }
  }

  public class PtnRcvDocErrResp : PtnRcvDocOkResp
  {
  }

  public class PtnRcvKvtOkReq : ModelBase
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string PrgId { get; set; }
    public string FileName { get; set; }
    public string AnsFileName { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    public override bool Validate(out string errStr)
    {
      // The receipt is taken out of the mailbox: the delete's checks.
      return new PtnDelReq { Edrpou = Edrpou, FileName = FileName, Cert = Cert, Key = Key, Token = Token }.Validate(out errStr);
    }
  }

  /// <summary>
  /// Adds nothing, so its checks are the same as PtnRcvKvtOkReq's.
  /// </summary>
  public class PtnRcvKvtErrReq : PtnRcvKvtOkReq
  {
  }

  /// <summary>
  /// Carries only what ResponseBase holds, as does PtnRcvKvtErrResp below.
  /// </summary>
  public class PtnRcvKvtOkResp : ResponseBase
  {
  }

  public class PtnRcvKvtErrResp : ResponseBase
  {
  }

  #endregion

  #region Send answer

  public class PtnSendAnsReq : ModelBase
  {
    public string FileName { get; set; }
    public string OriginalFileName { get; set; }
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string Name { get; set; }
    public string PrgId { get; set; }
    public string PortalEdrpou { get; set; }
    public string RcvEdrpou { get; set; }
    public string RcvDept { get; set; }
    public string RcvName { get; set; }
    public byte[] MedocBody { get; set; }
    public byte[] MedocKvt { get; set; }
    public byte[] EdiBody { get; set; }
    public byte[] EdiKvt { get; set; }
    public byte[] OtherKvt { get; set; }
    public PtnDocFile ImageBody { get; set; }
    public List<PtnDocFile> AttachmentBody { get; set; }
    public List<PtnSignImage> SignImages { get; set; }
    public List<PtnSendNotifyContact> NotifyContacts { get; set; }
    public long? DocVer { get; set; }
    public int? RoutePosition { get; set; }
    public int SideSign { get; set; }
    public bool ToNextHop { get; set; }
    public bool IsMultiChange { get; set; }
    public bool OnlyHref { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    /// <summary>
    /// The first failing check wins. With Cert null and Key set the result is MsgNoCert. With Cert
    /// set and both Key and Token null the result is MsgNoKeys. Cert is only tested for null, so a
    /// zero-length certificate passes.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      // As PtnSendReq.
      if (string.IsNullOrEmpty(Edrpou)) errStr = Msg.MsgNoSndEdrpou;
      else if (string.IsNullOrEmpty(RcvEdrpou)) errStr = Msg.MsgNoRcvEdrpou;
      else if (Cert == null) errStr = Msg.MsgNoCert;
      else if (Key == null && Token == null) errStr = Msg.MsgNoKeys;
      else errStr = null;
      return string.IsNullOrEmpty(errStr);
    }
  }

  /// <summary>A reply signed by the service: Signers sign the bodies, the Encrypt* key encrypts the message.</summary>
  public class PtnSendAnsExReq : ModelBase
  {
    public string FileName { get; set; }
    public string OriginalFileName { get; set; }
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string Name { get; set; }
    public string PrgId { get; set; }
    public string PortalEdrpou { get; set; }
    public string RcvEdrpou { get; set; }
    public string RcvDept { get; set; }
    public string RcvName { get; set; }
    public byte[] MedocBody { get; set; }
    public byte[] MedocKvt { get; set; }
    public byte[] EdiBody { get; set; }
    public byte[] EdiKvt { get; set; }
    public byte[] OtherKvt { get; set; }
    public PtnDocFile ImageBody { get; set; }
    public List<PtnDocFile> AttachmentBody { get; set; }
    public List<PtnSignImage> SignImages { get; set; }
    public List<PtnSendNotifyContact> NotifyContacts { get; set; }
    public long? DocVer { get; set; }
    public int? RoutePosition { get; set; }
    public bool ToNextHop { get; set; }
    public bool IsMultiChange { get; set; }
    public bool OnlyHref { get; set; }
    /// <summary>
    /// Validate only counts these entries. A list holding one pair with a null Cert and a null Key
    /// still passes.
    /// </summary>
    public List<CertKeyPair> Signers { get; set; }
    public byte[] EncryptCert { get; set; }
    [MeLogIgnore]
    public byte[] EncryptKey { get; set; }
    public CryptoTokenId EncryptToken { get; set; }
    [MeLogIgnore]
    public string EncryptPassword { get; set; }

    public override bool Validate(out string errStr)
    {
      // As PtnSendFreeReq.
      if (string.IsNullOrEmpty(Edrpou)) errStr = Msg.MsgNoSndEdrpou;
      else if (string.IsNullOrEmpty(RcvEdrpou)) errStr = Msg.MsgNoRcvEdrpou;
      else if ((Signers?.Count ?? 0) == 0) errStr = Msg.MsgNoCert;
      else if ((EncryptCert?.Length ?? 0) == 0) errStr = Msg.MsgNoKeys;
      else errStr = null;
      return string.IsNullOrEmpty(errStr);
    }
  }

  /// <summary>
  /// Extends the plain reply response with the bodies and receipts, as they stand after the service
  /// signs them.
  /// </summary>
  public class PtnSendAnsExResp : PtnSendAnsResp
  {
    public byte[] MedocBody { get; set; }
    public byte[] MedocKvt { get; set; }
    public byte[] OtherKvt { get; set; }
    public PtnDocFile ImageBody { get; set; }
    public List<PtnDocFile> AttachmentBody { get; set; }
  }

  #endregion

  #region Receive

  public class PtnRcvReq : ModelBase
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string PrgId { get; set; }
    public string FileName { get; set; }
    public string RcvEdrpou { get; set; }
    public string CharCode { get; set; }
    public string GetKvtFileName { get; set; }
    public long? LastDocVer { get; set; }
    public bool ParseDocs { get; set; }
    public bool ParseKvt { get; set; }
    public bool ConvertDocToECOM { get; set; }
    public bool ConvertKvtToECOM { get; set; }
    public CertKeyList CertKeyGroup { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    public override bool Validate(out string errStr)
    {
      // As GovRKRcvReq: each key of the group, else the single key, not both; then the code.
      errStr = null;
      // An empty group, with Count 0, is treated like no group at all, and the single
      // Cert/Key/Token path applies instead.
      if (CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        foreach (var ck in CertKeyGroup)
        {
          // The loop stops at the first bad entry. For example, with two entries where the second
          // has neither Key nor Token, the result is MsgNoKeys, and the check for a both-present
          // single Cert is skipped.
          if (ck.Cert == null) { errStr = Msg.MsgNoCert; break; }
          if (ck.Key == null && ck.Token == null) { errStr = Msg.MsgNoKeys; break; }
        }
        // Only Cert marks the single key as present. A group with a Key or Token set beside it but
        // no Cert passes this check.
        if (errStr == null && Cert != null) errStr = Msg.EKeysGroupAndSiglePresent;
      }
      else if (Cert == null) errStr = Msg.MsgNoCert;
      else if (Key == null && Token == null) errStr = Msg.MsgNoKeys;
      // Edrpou is checked last and only when the key checks passed, so a request missing both keys
      // and Edrpou reports the key error.
      if (errStr == null && string.IsNullOrEmpty(Edrpou)) errStr = Msg.MsgNoSndEdrpou;
      return string.IsNullOrEmpty(errStr);
    }
  }

  /// <summary>A received message with the result of its parsing and signature check.</summary>
  public class PtnRcvMessage : PtnMessage
  {
    public Edi.Models.Errors ParseCode { get; set; }
    public string ParseMessage { get; set; }
    public Edi.Models.Errors SignCheckCode { get; set; }
    public string SignCheckMessage { get; set; }
    /// <summary>
    /// One entry per certificate taken from the decryption of the message.
    /// </summary>
    public List<DecryptCertInfo> DecryptCRTInfo { get; set; }
  }

  public class PtnRcvResp : ResponseBase
  {
    public List<PtnRcvMessage> Docs { get; set; }
    /// <summary>
    /// Set when the mailbox held more messages than this response returns.
    /// </summary>
    public bool HasMore { get; set; }
    public long? LastDocVer { get; set; }
  }

  #endregion

  #region Info, links, templates

  public class PtnGetInfoReqItem
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string Indtaxnum { get; set; }
    public bool History { get; set; }
  }

  public class PtnGetInfoReq : ModelBase
  {
    public List<PtnGetInfoReqItem> Items { get; set; }
    public CertKeyList CertKeyGroup { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    /// <summary>
    /// CertKeyGroup and Items are ignored. A request holding only a key group and no Cert fails
    /// with MsgNoCert, and a null Items list passes.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      // As PtnUpdateInfoReq.
      if (Cert == null) errStr = Msg.MsgNoCert;
      else if (Key == null && Token == null) errStr = Msg.MsgNoKeys;
      else errStr = null;
      return string.IsNullOrEmpty(errStr);
    }
  }

  public class PtnGetInfoRespItem
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string LongName { get; set; }
    public string ShortName { get; set; }
    public string Indtaxnum { get; set; }
    public string DateFrom { get; set; }
    public string UpdateDate { get; set; }
    public string FullAddr { get; set; }
    public string Tel { get; set; }
  }

  public class PtnGetInfoResp : ResponseBase
  {
    public List<PtnGetInfoRespItem> Items { get; set; }
  }

  public class PtnGetDocHrefReq : ModelBase
  {
    public string FileName { get; set; }
    public List<PtnSendNotifyContact> NotifyContacts { get; set; }

    /// <summary>
    /// Runs no checks, so an empty FileName or a null NotifyContacts list reaches the operation.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }

  public class PtnGetDocHrefResp : ResponseBase
  {
    public string DocHref { get; set; }
  }

  public class PtnPublishTmplReq : ModelBase
  {
    public byte[] Body { get; set; }
    public string Edrpou { get; set; }
    public string Name { get; set; }
    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }
    public CryptoTokenId Token { get; set; }
    [MeLogIgnore]
    public string Password { get; set; }

    public override bool Validate(out string errStr)
    {
      // As PtnSignReq: the template body is signed.
      if (Cert == null) errStr = Msg.MsgNoCert;
      else if (Key == null && Token == null) errStr = Msg.MsgNoKeys;
      else if (Body == null) errStr = Msg.MsgNoBody;
      else errStr = null;
      // Checks the certificate, then the key or token, then the body. Edrpou and Name are not
      // checked, so an empty Edrpou passes once those three are present.
      return string.IsNullOrEmpty(errStr);
    }
  }

  public class PtnPublishTmplResp : ResponseBase
  {
  }

  #endregion
}
