/*
 * Wraps the document gate's four SOAP operations as blocking calls on one SoapHttpClientProtocol.
 * Send uploads a named file with a sender address. GetMessagesEx lists message ids. Receive
 * fetches one message by a signed id, and Delete removes one. Each method hands its in-parameters
 * to Invoke under the operation's name and unpacks the returned object array: slot 0 is the
 * ProcessResult, and the out-parameters follow in declaration order. Byte arrays travel as base64
 * elements in literal, wrapped document style.
 */
#pragma warning disable 1591

namespace Edi.DFSGate {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// SOAP client of the tax authority's document gate: sends a report packet, lists the messages
    /// waiting for a taxpayer code, hands one over and deletes it. GovDfsSvc sets the address
    /// (Cfg.DFS.Addr).
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="GateSoap", Namespace="http://localhost")]
    public partial class Gate : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <summary>
        /// The SOAPAction, the request and response namespaces and the literal wrapped style
        /// together fix the XML on the wire, so changing any of them changes what the service
        /// receives, not just this method.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Send", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Send(string fileName, string senderEMail, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] data) {
            // Invoke looks up this method's attributes by the name string, so the string must
            // match the method name, and the array must list the parameters in their declared
            // order.
            object[] results = this.Invoke("Send", new object[] {
                        fileName,
                        senderEMail,
                        data});
            // A refusal from the gate comes back as a ProcessResult value rather than an
            // exception, so callers must check it; SOAP faults and transport errors still throw
            // from Invoke.
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetMessagesEx", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult GetMessagesEx([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedEDRPOU, string senderEmail, out string[] messagesList) {
            object[] results = this.Invoke("GetMessagesEx", new object[] {
                        signedEDRPOU,
                        senderEmail});
            // Out-parameters come after the return value, so results[1] is the first
            // out-parameter, here the message list.
            messagesList = ((string[])(results[1]));
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Receive", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Receive([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedMsgId, out string fileName, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] messageData) {
            object[] results = this.Invoke("Receive", new object[] {
                        signedMsgId});
            // For Receive, slot 1 is the file name and slot 2 the message bytes, matching the
            // order of the out-parameters.
            fileName = ((string)(results[1]));
            messageData = ((byte[])(results[2]));
            return ((ProcessResult)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Delete", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ProcessResult Delete([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedMsgId) {
            object[] results = this.Invoke("Delete", new object[] {
                        signedMsgId});
            return ((ProcessResult)(results[0]));
        }
    }
    
    /// <summary>
    /// The gate's answer to a call: GATE_OK, or what kept it from doing the call.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public enum ProcessResult {
        /// <summary>
        /// XmlSerializer writes and reads these members by name, so renaming one changes the text
        /// exchanged with the gate; GATE_OK is the default value 0.
        /// </summary>
        GATE_OK,
        GATE_INVALID_SIGN,
        GATE_INVALID_DATA,
        GATE_NOT_FOUND,
        GATE_INTERNAL_ERROR,
    }
}

#pragma warning restore 1591
