#pragma warning disable 1591

namespace Edi.edi_GbTmpl {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <summary>
    /// SOAP client of the global template service: the template list newer than a version, one
    /// template by its global id, and publishing a template. The operations are those of the same
    /// name in SdoWebServices; GbTmplSvc sets the address (Cfg.GbTmplAddr).
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="TemplateSoap", Namespace="http://localhost")]
    public partial class Template : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/PublishGlobalTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PublishGlobalTemplate(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] ediMessage, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xmlRes) {
            object[] results = this.Invoke("PublishGlobalTemplate", new object[] {
                        ediMessage});
            xmlRes = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SynchListTemplateArh", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SynchListTemplateArh(long TmplVer, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xml) {
            object[] results = this.Invoke("SynchListTemplateArh", new object[] {
                        TmplVer});
            xml = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetTemplate(string pGlobalId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ediMessage) {
            object[] results = this.Invoke("GetTemplate", new object[] {
                        pGlobalId});
            ediMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
    }
}

#pragma warning restore 1591
