/*
 * Request and response data models for sending documents to a partner and for signing document
 * bodies; Newtonsoft.Json reads and writes them. Each request derives from ModelBase and overrides
 * Validate, and the send requests also check the license by sender. Each request's OnDeserialized
 * hook runs once JSON reading finishes, so every token is already passed through
 * CryptoTokenId.CheckRepositorySign before callers get the object. Responses derive from
 * ResponseBase and return the bodies, a document version and link data. Many response fields are
 * marked to be left out of the JSON when they hold null or a default value.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    #region PtnSendFree
    public class PtnSendFreeReq : ModelBase
    {

        public string FileName { get; set; }
        public string OriginalFileName { get; set; }
        public string GovFileName { get; set; }
        public string DocName { get; set; }
        public List<CertKeyPair> Signers { get; set; }
        /// <summary>
        /// Both getters return true and are kept out of JSON, so a client payload cannot turn OCSP
        /// or TSP off.
        /// </summary>
        [JsonIgnore]
        public Boolean OCSP { get { return true; } }
        [JsonIgnore]
        public Boolean TSP { get { return true; } }


        public byte[] EncryptCert { get; set; }
        [MeLogIgnore]
        public byte[] EncryptKey { get; set; }

        public CryptoTokenId EncryptToken { get; set; }
        [MeLogIgnore]
        public string EncryptPassword { get; set; }



        // Must be provided
        public string Edrpou { get; set; }
        public string Dept { get; set; }
        public string Name { get; set; }
        public string PrgId { get; set; }
        public string RcvEdrpou { get; set; }
        public string RcvDept { get; set; }
        public string RcvName { get; set; }
        public byte[] GovBody { get; set; }
        public byte[] MedocBody { get; set; }
        public byte[] EdiBody { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<PtnDocFile> AttachmentBody { get; set; }
        public List<byte[]> GovKvt { get; set; }
        public byte[] OtherBody { get; set; }
        public List<PtnSignImage> SignImages { get; set; }
        public Int32 Encrypt { get; set; }
        public string PortalEdrpou { get; set; }
        public List<PtnSendNotifyContact> NotifyContacts { get; set; }

        public Boolean IsMultisided { get; set; }

        /// <summary>
        /// After deserialization, the encryption token is replaced with the result of
        /// CheckRepositorySign for the encryption cert and key. Each signer's token is replaced the
        /// same way from that signer's own cert and key. A null Signers list is skipped.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            EncryptToken = CryptoTokenId.CheckRepositorySign(EncryptToken, EncryptCert, EncryptKey);
            if (Signers != null)
            {
                foreach (CertKeyPair lPair in Signers) lPair.Token = CryptoTokenId.CheckRepositorySign(lPair.Token, lPair.Cert, lPair.Key);
            }
        }

        /// <summary>
        /// The checks run in order and the first failure sets errStr: sender EDRPOU, receiver
        /// EDRPOU, at least one signer, then a non-empty encryption cert. Validate also changes
        /// state. It forces Encrypt to Yes whatever the client sent, and it sets any SideSign other
        /// than Ours to Theirs, so 0 or 5 both become Theirs. When SideSign is Ours and
        /// IsMultisided is set, the multiside message replaces any earlier error. For example, a
        /// missing Edrpou together with Ours and a multisided request reports
        /// MsgFirstSignMultiside.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            if (string.IsNullOrEmpty(Edrpou)) errStr = LibEdi.Msg.MsgNoSndEdrpou;
            else if (string.IsNullOrEmpty(RcvEdrpou)) errStr = LibEdi.Msg.MsgNoRcvEdrpou;
            else if ((Signers?.Count ?? 0) == 0) errStr = LibEdi.Msg.MsgNoCert;
            else if ((EncryptCert?.Length ?? 0) == 0) errStr = LibEdi.Msg.MsgNoKeys;
            else errStr = null;
            if (SideSign != (int)EdiSideSign.Ours) SideSign = (int)EdiSideSign.Theirs;
            if (SideSign == (int)EdiSideSign.Ours && IsMultisided) errStr = LibEdi.Msg.MsgFirstSignMultiside;
            Encrypt = (int)PtnSEncrypt.Yes;
            return string.IsNullOrEmpty(errStr);
        }

        /// <summary>
        /// The license is checked only against the sender's Edrpou and Dept. The receiver fields
        /// are not part of this check.
        /// </summary>
        protected override Boolean DoValidateLicense(LibEdi.IMeLic meLic)
        {
            return meLic.CanProc(Edrpou, Dept);
        }
        public Boolean OnlyHref { get; set; }
        public int SideSign { get; set; }
    }
    
    /// <summary>
    /// FileName, DocVer and OnlyHref are always written. The other fields are left out when null or
    /// default. Here OnlyHref is an int, while in the request it is a Boolean.
    /// </summary>
    public class PtnSendFreeResp : ResponseBase
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] GovBody { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] MedocBody { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] EdiBody { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public byte[] OtherBody { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PtnDocFile ImageBody { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<PtnDocFile> AttachmentBody { get; set; }

        public string FileName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocHref { get; set; }
        public Int64 DocVer { get; set; }
        public int OnlyHref { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> SendHrefTo { get; set; }
    }

    #endregion

    #region PtnSendAns
    /// <summary>
    /// The answer response keeps the same link fields as the send responses. Only SendHrefTo is
    /// left out of the JSON when null or default.
    /// </summary>
    public class PtnSendAnsResp : ResponseBase
    {
        public string AnsFileName { get; set; }
        public Int64 DocVer { get; set; }
        public string DocHref { get; set; }
        public int OnlyHref { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> SendHrefTo { get; set; }
    }
    #endregion

    #region PtnSend
    /// <summary>
    /// Single-signer send request. It carries one Cert, Key, Token and Password set, and it has no
    /// encryption fields or Encrypt flag.
    /// </summary>
    public class PtnSendReq : ModelBase
    {

        public string FileName { get; set; }
        public string GovFileName { get; set; }
        public string DocName { get; set; }
        public byte[] Cert { get; set; }
        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }
        [MeLogIgnore]
        public string Password { get; set; }

        #region Sender and receiver

        // Must be provided
        public string Edrpou { get; set; }
        public string Dept { get; set; }
        public string Name { get; set; }
        public string PrgId { get; set; }
        public string RcvEdrpou { get; set; }
        public string RcvDept { get; set; }
        public string RcvName { get; set; }
        #endregion

        public byte[] GovBody { get; set; }
        public byte[] MedocBody { get; set; }
        public byte[] EdiBody { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<PtnDocFile> AttachmentBody { get; set; }
        public List<byte[]> GovKvt { get; set; }
        public byte[] OtherBody { get; set; }

        public List<PtnSignImage> SignImages { get; set; }
        public string PortalEdrpou { get; set; }

        public List<PtnSendNotifyContact> NotifyContacts { get; set; }
        public Boolean IsMultisided { get; set; }
        /// <summary>
        /// After deserialization, Token is replaced with the result of CheckRepositorySign for this
        /// request's Cert and Key.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context) 
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }
        /// <summary>
        /// The check order matches PtnSendFreeReq, but Cert is rejected only when null, so an empty
        /// array passes. A Key or a Token is enough. SideSign is set in the same way, and the
        /// multiside message again replaces any earlier error.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            if (string.IsNullOrEmpty(Edrpou)) errStr = LibEdi.Msg.MsgNoSndEdrpou;
            else if (string.IsNullOrEmpty(RcvEdrpou)) errStr = LibEdi.Msg.MsgNoRcvEdrpou;
            else if (Cert == null) errStr = LibEdi.Msg.MsgNoCert;
            else if (Key == null && Token == null) errStr = LibEdi.Msg.MsgNoKeys;
            else errStr = null;
            if (SideSign != (int)EdiSideSign.Ours) SideSign = (int)EdiSideSign.Theirs;
            if (SideSign == (int)EdiSideSign.Ours && IsMultisided) errStr = LibEdi.Msg.MsgFirstSignMultiside;
            return string.IsNullOrEmpty(errStr);
        }
        /// <summary>
        /// The callback is consulted only when Cert is null or empty, and a null Dept is passed as
        /// an empty string. The first entry is taken only when the callback returns retOK and a
        /// non-empty array. That entry replaces Cert, Key, Password and Token together, even a Key
        /// or Token the caller already supplied. In any other case the request stays as it was.
        /// Calling this before Validate lets a stored certificate satisfy the Cert check.
        /// </summary>
        public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
        {
            if (Cert == null || Cert.Length == 0)
            {
                CertKeyListItemEx[] lOut = null;
                if (GetDataCallBack.Invoke(Edrpou, Dept ?? "", out lOut).Code == LibEdi.RetCodes.retOK && lOut != null && lOut.Length > 0)
                {
                    Cert = lOut[0].Cert;
                    Key = lOut[0].Key;
                    Password = lOut[0].Password;
                    Token = lOut[0].Token;
                }
            }
        }
        protected override Boolean DoValidateLicense(LibEdi.IMeLic meLic)
        {
            return meLic.CanProc(Edrpou, Dept);
        }

        public Boolean OnlyHref { get; set; }
        public int SideSign { get; set; }
    }

    /// <summary>
    /// Contact used to notify someone about a sent document. EmailEncr is never read from or
    /// written to JSON, so only in-process code can set it.
    /// </summary>
    public class PtnSendNotifyContact
    {
        public string EMail { get; set; }
        public string EmailGuid { get; set; }
        [JsonIgnore]
        public string EmailEncr { get; set; }
        public string Phone { get; set; }

    }
    public class PtnSendResp : ResponseBase
    {
        public string FileName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DocHref { get; set; }
        public Int64 DocVer { get; set; }

        public int OnlyHref { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> SendHrefTo { get; set; }
    }
    #endregion

    #region PtnSign

    /// <summary>
    /// Sign request with several signers, each given as a cert and key pair. It signs the body, an
    /// optional image and the attachments.
    /// </summary>
    public class PtnSignExReq : ModelBase
    {
        public byte[] Body { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<byte[]> Attachments { get; set; }
        public List<CertKeyPair> Signers { get; set; }
        [JsonIgnore]
        public Boolean OCSP { get { return true; } }
        [JsonIgnore]
        public Boolean TSP { get { return true; } }
        public Boolean CheckSignerEdrpou { get; set; }
        /// <summary>
        /// The tokens are refreshed only when there is at least one signer. Each token is
        /// recomputed from that signer's own Cert and Key.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            if (Signers != null && Signers.Count > 0)
            {
                foreach (CertKeyPair lPair in Signers) lPair.Token = CryptoTokenId.CheckRepositorySign(lPair.Token, lPair.Cert, lPair.Key);
            }
        }
        public PtnSignExReq() : base() { }
        /// <summary>
        /// Body is checked first, and only for null, then the signer list must be non-empty. The
        /// loop stops at the first signer without a Cert or without both Key and Token. For signers
        /// [valid, {Cert = null}] the result is MsgNoCert from the second entry. ImageBody,
        /// Attachments and CheckSignerEdrpou are not examined here.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            if (Body == null) errStr = LibEdi.Msg.MsgNoBody;
            else if (Signers == null || Signers.Count == 0) errStr = LibEdi.Msg.MsgNoCert;
            else
            {
                foreach (CertKeyPair lPair in Signers)
                {
                    if (lPair.Cert == null) { errStr = LibEdi.Msg.MsgNoCert; break; }
                    if (lPair.Key == null && lPair.Token == null) { errStr = LibEdi.Msg.MsgNoKeys; break; }
                }
            }
            return string.IsNullOrEmpty(errStr);
        }
    }

    /// <summary>
    /// Returns the signed body, image and attachments in the same shape as the request.
    /// </summary>
    public class PtnSignExResp : ResponseBase
    {
        public byte[] Body { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<byte[]> Attachments { get; set; }
    }

    /// <summary>
    /// Single-signer form of the sign request. Its one Cert, Key, Token and Password set replaces
    /// the Signers list.
    /// </summary>
    public class PtnSignReq : ModelBase
    {
        public byte[] Body { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<byte[]> Attachments { get; set; }
        public byte[] Cert { get; set; }
        [MeLogIgnore]
        public byte[] Key { get; set; }
        public CryptoTokenId Token { get; set; }
        [MeLogIgnore]
        public string Password { get; set; }
        [JsonIgnore]
        public Boolean OCSP { get { return true; } }
        [JsonIgnore]
        public Boolean TSP { get { return true; } }
        public Boolean CheckVoName { get; set; }
        public Boolean CheckSignerEdrpou { get; set; }

        public PtnSignReq() : base() { }
        /// <summary>
        /// After deserialization, Token is replaced with the result of CheckRepositorySign for Cert
        /// and Key.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }
        /// <summary>
        /// The check order is Cert, keys, then Body, which is the reverse of PtnSignExReq. So a
        /// request missing both Cert and Body reports MsgNoCert here but MsgNoBody there.
        /// CheckVoName and CheckSignerEdrpou are not validated.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            if (Cert == null) errStr = LibEdi.Msg.MsgNoCert;
            else if (Key == null && Token == null) errStr = LibEdi.Msg.MsgNoKeys;
            else if (Body == null) errStr = LibEdi.Msg.MsgNoBody;
            else errStr = null;
            return string.IsNullOrEmpty(errStr);
        }
    }

    /// <summary>
    /// Returns the signed body, image and attachments in the same shape as PtnSignReq.
    /// </summary>
    public class PtnSignResp : ResponseBase
    {
        public byte[] Body { get; set; }
        public PtnDocFile ImageBody { get; set; }
        public List<byte[]> Attachments { get; set; }
    }

    #endregion
}
