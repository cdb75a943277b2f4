/*
 * Wraps the registration gate's five SOAP operations as blocking calls. Post uploads documents of
 * one DocumentType and reports a failing index. List returns DocumentId entries, and Load takes
 * such entries and returns DocumentOutData items with a hasMore flag. Mark sends ProcessedDocument
 * entries, and GetCertificate returns Certificate blobs for a caName. Every call goes through
 * Invoke: slot 0 of the result array holds the ProcessResult and the out-parameters follow in
 * declaration order. The data classes are property bags that XmlSerializer maps to elements of the
 * same names in the service's namespace.
 */
#pragma warning disable 1591

namespace Edi.DFSRKGate {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// SOAP client of the tax authority's registration gate (the repository of tax invoices and
    /// receipts): posts documents, lists and loads those waiting for a taxpayer code, marks them
    /// processed and hands out the gate's certificate. GovDfsRkSvc sets the address
    /// (Cfg.DFSRK.Addr).
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SWinEDSoap", Namespace="http://localhost")]
    public partial class SWinED : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The attribute fixes the SOAPAction, namespaces and literal wrapped style, so the
        /// parameter names below become element names and must match the service's contract.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Post", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Post(string EDRPOU, int dept, DocumentType docsType, DocumentInData[] docs, out int errorDocIdx) {
            // The array order must follow the parameter order, and docsType applies to the whole
            // docs array, not to each document.
            object[] results = this.Invoke("Post", new object[] {
                        EDRPOU,
                        dept,
                        docsType,
                        docs});
            // errorDocIdx is whatever the service puts in slot 1; this code does not check it
            // against the length of docs.
            errorDocIdx = ((int)(results[1]));
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/List", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult List(string EDRPOU, int dept, bool procAllDepts, out DocumentId[] list) {
            // procAllDepts is sent as given together with dept; how the two combine is decided by
            // the service.
            object[] results = this.Invoke("List", new object[] {
                        EDRPOU,
                        dept,
                        procAllDepts});
            // The DocumentId array returned here has the same type as Load's list parameter, so it
            // can be passed on without conversion.
            list = ((DocumentId[])(results[1]));
            return ((ProcessResult)(results[0]));
        }
        
        /// <summary>
        /// Load returns one portion per call along with hasMore; the loop that calls again while
        /// hasMore is true lives with the caller.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Load", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Load(string EDRPOU, DocumentId[] list, string caName, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] cert, out bool hasMore, out DocumentOutData[] portion) {
            object[] results = this.Invoke("Load", new object[] {
                        EDRPOU,
                        list,
                        caName,
                        cert});
            // The out-parameters are unpacked in declaration order: hasMore from slot 1, the
            // portion from slot 2.
            hasMore = ((bool)(results[1]));
            portion = ((DocumentOutData[])(results[2]));
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Mark", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Mark(ProcessedDocument[] docs, out int errorDocIdx) {
            // Mark takes only the document array; the result and the failing index come back as in
            // Post.
            object[] results = this.Invoke("Mark", new object[] {
                        docs});
            errorDocIdx = ((int)(results[1]));
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetCertificate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult GetCertificate(string caName, out Certificate[] certs) {
            // caName is the only input, and the certificates arrive as raw bytes wrapped in
            // Certificate objects.
            object[] results = this.Invoke("GetCertificate", new object[] {
                        caName});
            certs = ((Certificate[])(results[1]));
            return ((ProcessResult)(results[0]));
        }
    }
    
    /// <summary>
    /// The gate's answer to a call: SWINED_OK, or what kept it from doing the call.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public enum ProcessResult {
        /// <summary>
        /// This ProcessResult is a separate type from the one in Edi.DFSGate; its member names are
        /// what XmlSerializer sends, and SWINED_OK is the default value 0.
        /// </summary>
        SWINED_OK,
        SWINED_INVALID_SIGN,
        SWINED_INVALID_DATA,
        SWINED_NOT_FOUND,
        SWINED_INTERNAL_ERROR,
    }
    
    /// <summary>
    /// A report (original) or a receipt to it (response).
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public enum DocumentType {
        /// <summary>
        /// Serialized by name, so Original and Response are the exact texts exchanged; Original is
        /// the default value 0.
        /// </summary>
        Original,
        Response,
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class DocumentInData {
        /// <summary>
        /// XmlSerializer derives each element name from the property name, so renaming a property
        /// changes the XML sent to the gate.
        /// </summary>
        public string EDRPOU { get; set; }
        public int dept { get; set; }
        public string docId { get; set; }
        /// <summary>
        /// The document bytes are written as a base64 element, not as an array of byte elements.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] document { get; set; }
        public string originalDocId { get; set; }
        public int task { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class DocumentId {
        /// <summary>
        /// docCd together with docType is all that List reports about each document.
        /// </summary>
        public int docCd { get; set; }
        public DocumentType docType { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class DocumentOutData {
        /// <summary>
        /// Carries the same docCd, docId, docType and ticket fields that ProcessedDocument needs,
        /// so a loaded item's values can be copied into a Mark request.
        /// </summary>
        public System.DateTime deliver { get; set; }
        public int docCd { get; set; }
        public string docId { get; set; }
        public DocumentType docType { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] document { get; set; }
        public System.DateTime income { get; set; }
        public string originalDocId { get; set; }
        public int recipientDept { get; set; }
        public string recipientEDRPOU { get; set; }
        public int senderDept { get; set; }
        public string senderEDRPOU { get; set; }
        public int task { get; set; }
        /// <summary>
        /// ticket is base64 bytes, like document.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] ticket { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class ProcessedDocument {
        /// <summary>
        /// Same field names as the matching members of DocumentOutData, so both map to elements
        /// with the same names.
        /// </summary>
        public int docCd { get; set; }
        public string docId { get; set; }
        public DocumentType docType { get; set; }
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] ticket { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class Certificate {
        /// <summary>
        /// The certificate is kept as raw bytes; parsing it is left to the caller.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] cert { get; set; }
    }
}

#pragma warning restore 1591
