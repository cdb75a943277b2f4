#pragma warning disable 1591

namespace Edi.SDOService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.9032.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SdoWebServicesSoap", Namespace="http://localhost")]
    public partial class SdoWebServices : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback SendOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendVerDtOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendAllVerDtOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveAllOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveAllVerOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveAllVerDtOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetDbIdOperationCompleted;
        
        private System.Threading.SendOrPostCallback AssistStatsOperationCompleted;
        
        private System.Threading.SendOrPostCallback MyIpOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendDocConfOperationCompleted;
        
        private System.Threading.SendOrPostCallback RcvDocConfOperationCompleted;
        
        private System.Threading.SendOrPostCallback RcvDocConfCHOperationCompleted;
        
        private System.Threading.SendOrPostCallback PublishGlobalTemplateOperationCompleted;
        
        private System.Threading.SendOrPostCallback SynchListTemplateOperationCompleted;
        
        private System.Threading.SendOrPostCallback SynchListTemplateArhOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetTemplateOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetActualTemplateOperationCompleted;
        
        private System.Threading.SendOrPostCallback PublishGlobalTemplateAdmOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetXSDByGuidOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetPDFByGuidOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetXSDByOwnerEdprouOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetPDFByOwnerEdprouOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetTemplateAllInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetActualTemplateAllInfoOperationCompleted;
        
        private System.Threading.SendOrPostCallback GetPrgIdOperationCompleted;
        
        private System.Threading.SendOrPostCallback RcvDocPrmsOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendWebDocOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveWebDocOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveWebDocKvtSndOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendUrlOperationCompleted;
        
        private System.Threading.SendOrPostCallback CountOfDocOperationCompleted;
        
        private System.Threading.SendOrPostCallback CanSendCountOfDocOperationCompleted;
        
        private System.Threading.SendOrPostCallback SendETTNOperationCompleted;
        
        private System.Threading.SendOrPostCallback ReceiveETTNOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public SdoWebServices() {
            this.Url = global::Edi.Properties.Settings.Default.edi_SDOService_SdoWebServices;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event SendCompletedEventHandler SendCompleted;
        
        public event SendVerDtCompletedEventHandler SendVerDtCompleted;
        
        public event SendAllCompletedEventHandler SendAllCompleted;
        
        public event SendAllVerDtCompletedEventHandler SendAllVerDtCompleted;
        
        public event ReceiveCompletedEventHandler ReceiveCompleted;
        
        public event ReceiveAllCompletedEventHandler ReceiveAllCompleted;
        
        public event ReceiveAllVerCompletedEventHandler ReceiveAllVerCompleted;
        
        public event ReceiveAllVerDtCompletedEventHandler ReceiveAllVerDtCompleted;
        
        public event GetDbIdCompletedEventHandler GetDbIdCompleted;
        
        public event AssistStatsCompletedEventHandler AssistStatsCompleted;
        
        public event MyIpCompletedEventHandler MyIpCompleted;
        
        public event SendDocConfCompletedEventHandler SendDocConfCompleted;
        
        public event RcvDocConfCompletedEventHandler RcvDocConfCompleted;
        
        public event RcvDocConfCHCompletedEventHandler RcvDocConfCHCompleted;
        
        public event PublishGlobalTemplateCompletedEventHandler PublishGlobalTemplateCompleted;
        
        public event SynchListTemplateCompletedEventHandler SynchListTemplateCompleted;
        
        public event SynchListTemplateArhCompletedEventHandler SynchListTemplateArhCompleted;
        
        public event GetTemplateCompletedEventHandler GetTemplateCompleted;
        
        public event GetActualTemplateCompletedEventHandler GetActualTemplateCompleted;
        
        public event PublishGlobalTemplateAdmCompletedEventHandler PublishGlobalTemplateAdmCompleted;
        
        public event GetXSDByGuidCompletedEventHandler GetXSDByGuidCompleted;
        
        public event GetPDFByGuidCompletedEventHandler GetPDFByGuidCompleted;
        
        public event GetXSDByOwnerEdprouCompletedEventHandler GetXSDByOwnerEdprouCompleted;
        
        public event GetPDFByOwnerEdprouCompletedEventHandler GetPDFByOwnerEdprouCompleted;
        
        public event GetTemplateAllInfoCompletedEventHandler GetTemplateAllInfoCompleted;
        
        public event GetActualTemplateAllInfoCompletedEventHandler GetActualTemplateAllInfoCompleted;
        
        public event GetPrgIdCompletedEventHandler GetPrgIdCompleted;
        
        public event RcvDocPrmsCompletedEventHandler RcvDocPrmsCompleted;
        
        public event SendWebDocCompletedEventHandler SendWebDocCompleted;
        
        public event ReceiveWebDocCompletedEventHandler ReceiveWebDocCompleted;
        
        public event ReceiveWebDocKvtSndCompletedEventHandler ReceiveWebDocKvtSndCompleted;
        
        public event SendUrlCompletedEventHandler SendUrlCompleted;
        
        public event CountOfDocCompletedEventHandler CountOfDocCompleted;
        
        public event CanSendCountOfDocCompletedEventHandler CanSendCountOfDocCompleted;
        
        public event SendETTNCompletedEventHandler SendETTNCompleted;
        
        public event ReceiveETTNCompletedEventHandler ReceiveETTNCompleted;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Send", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int Send(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    out string textError) {
            object[] results = this.Invoke("Send", new object[] {
                        signedId,
                        messageOut});
            textError = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        public void SendAsync(byte[] signedId, byte[] messageOut) {
            this.SendAsync(signedId, messageOut, null);
        }
        
        public void SendAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.SendOperationCompleted == null)) {
                this.SendOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendOperationCompleted);
            }
            this.InvokeAsync("Send", new object[] {
                        signedId,
                        messageOut}, this.SendOperationCompleted, userState);
        }
        
        private void OnSendOperationCompleted(object arg) {
            if ((this.SendCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendCompleted(this, new SendCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendVerDt", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendVerDt(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    out string textError, out long verData) {
            object[] results = this.Invoke("SendVerDt", new object[] {
                        signedId,
                        messageOut});
            textError = ((string)(results[1]));
            verData = ((long)(results[2]));
            return ((int)(results[0]));
        }
        
        public void SendVerDtAsync(byte[] signedId, byte[] messageOut) {
            this.SendVerDtAsync(signedId, messageOut, null);
        }
        
        public void SendVerDtAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.SendVerDtOperationCompleted == null)) {
                this.SendVerDtOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendVerDtOperationCompleted);
            }
            this.InvokeAsync("SendVerDt", new object[] {
                        signedId,
                        messageOut}, this.SendVerDtOperationCompleted, userState);
        }
        
        private void OnSendVerDtOperationCompleted(object arg) {
            if ((this.SendVerDtCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendVerDtCompleted(this, new SendVerDtCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendAll", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendAll(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    Message[] messagesOut, out SendResult[] result) {
            object[] results = this.Invoke("SendAll", new object[] {
                        signedId,
                        messagesOut});
            result = ((SendResult[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void SendAllAsync(byte[] signedId, Message[] messagesOut) {
            this.SendAllAsync(signedId, messagesOut, null);
        }
        
        public void SendAllAsync(byte[] signedId, Message[] messagesOut, object userState) {
            if ((this.SendAllOperationCompleted == null)) {
                this.SendAllOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendAllOperationCompleted);
            }
            this.InvokeAsync("SendAll", new object[] {
                        signedId,
                        messagesOut}, this.SendAllOperationCompleted, userState);
        }
        
        private void OnSendAllOperationCompleted(object arg) {
            if ((this.SendAllCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendAllCompleted(this, new SendAllCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendAllVerDt", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendAllVerDt(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    Message[] messagesOut, out SendResult[] result) {
            object[] results = this.Invoke("SendAllVerDt", new object[] {
                        signedId,
                        messagesOut});
            result = ((SendResult[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void SendAllVerDtAsync(byte[] signedId, Message[] messagesOut) {
            this.SendAllVerDtAsync(signedId, messagesOut, null);
        }
        
        public void SendAllVerDtAsync(byte[] signedId, Message[] messagesOut, object userState) {
            if ((this.SendAllVerDtOperationCompleted == null)) {
                this.SendAllVerDtOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendAllVerDtOperationCompleted);
            }
            this.InvokeAsync("SendAllVerDt", new object[] {
                        signedId,
                        messagesOut}, this.SendAllVerDtOperationCompleted, userState);
        }
        
        private void OnSendAllVerDtOperationCompleted(object arg) {
            if ((this.SendAllVerDtCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendAllVerDtCompleted(this, new SendAllVerDtCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/Receive", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int Receive(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] messageIn, 
                    out string textError) {
            object[] results = this.Invoke("Receive", new object[] {
                        signedId,
                        messageOut});
            messageIn = ((byte[])(results[1]));
            textError = ((string)(results[2]));
            return ((int)(results[0]));
        }
        
        public void ReceiveAsync(byte[] signedId, byte[] messageOut) {
            this.ReceiveAsync(signedId, messageOut, null);
        }
        
        public void ReceiveAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.ReceiveOperationCompleted == null)) {
                this.ReceiveOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveOperationCompleted);
            }
            this.InvokeAsync("Receive", new object[] {
                        signedId,
                        messageOut}, this.ReceiveOperationCompleted, userState);
        }
        
        private void OnReceiveOperationCompleted(object arg) {
            if ((this.ReceiveCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveCompleted(this, new ReceiveCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveAll", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveAll(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    out Message[] messagesIn, out bool isExtMes, out string textError) {
            object[] results = this.Invoke("ReceiveAll", new object[] {
                        signedId,
                        messageOut});
            messagesIn = ((Message[])(results[1]));
            isExtMes = ((bool)(results[2]));
            textError = ((string)(results[3]));
            return ((int)(results[0]));
        }
        
        public void ReceiveAllAsync(byte[] signedId, byte[] messageOut) {
            this.ReceiveAllAsync(signedId, messageOut, null);
        }
        
        public void ReceiveAllAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.ReceiveAllOperationCompleted == null)) {
                this.ReceiveAllOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveAllOperationCompleted);
            }
            this.InvokeAsync("ReceiveAll", new object[] {
                        signedId,
                        messageOut}, this.ReceiveAllOperationCompleted, userState);
        }
        
        private void OnReceiveAllOperationCompleted(object arg) {
            if ((this.ReceiveAllCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveAllCompleted(this, new ReceiveAllCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveAllVer", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveAllVer(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    out Message[] messagesIn, out bool isExtMes, out string verPrg, out string textError) {
            object[] results = this.Invoke("ReceiveAllVer", new object[] {
                        signedId,
                        messageOut});
            messagesIn = ((Message[])(results[1]));
            isExtMes = ((bool)(results[2]));
            verPrg = ((string)(results[3]));
            textError = ((string)(results[4]));
            return ((int)(results[0]));
        }
        
        public void ReceiveAllVerAsync(byte[] signedId, byte[] messageOut) {
            this.ReceiveAllVerAsync(signedId, messageOut, null);
        }
        
        public void ReceiveAllVerAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.ReceiveAllVerOperationCompleted == null)) {
                this.ReceiveAllVerOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveAllVerOperationCompleted);
            }
            this.InvokeAsync("ReceiveAllVer", new object[] {
                        signedId,
                        messageOut}, this.ReceiveAllVerOperationCompleted, userState);
        }
        
        private void OnReceiveAllVerOperationCompleted(object arg) {
            if ((this.ReceiveAllVerCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveAllVerCompleted(this, new ReceiveAllVerCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveAllVerDt", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveAllVerDt(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    out Message[] messagesIn, out bool isExtMes, out string verPrg, out string textError, out long verData) {
            object[] results = this.Invoke("ReceiveAllVerDt", new object[] {
                        signedId,
                        messageOut});
            messagesIn = ((Message[])(results[1]));
            isExtMes = ((bool)(results[2]));
            verPrg = ((string)(results[3]));
            textError = ((string)(results[4]));
            verData = ((long)(results[5]));
            return ((int)(results[0]));
        }
        
        public void ReceiveAllVerDtAsync(byte[] signedId, byte[] messageOut) {
            this.ReceiveAllVerDtAsync(signedId, messageOut, null);
        }
        
        public void ReceiveAllVerDtAsync(byte[] signedId, byte[] messageOut, object userState) {
            if ((this.ReceiveAllVerDtOperationCompleted == null)) {
                this.ReceiveAllVerDtOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveAllVerDtOperationCompleted);
            }
            this.InvokeAsync("ReceiveAllVerDt", new object[] {
                        signedId,
                        messageOut}, this.ReceiveAllVerDtOperationCompleted, userState);
        }
        
        private void OnReceiveAllVerDtOperationCompleted(object arg) {
            if ((this.ReceiveAllVerDtCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveAllVerDtCompleted(this, new ReceiveAllVerDtCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetDbId", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long GetDbId() {
            object[] results = this.Invoke("GetDbId", new object[0]);
            return ((long)(results[0]));
        }
        
        public void GetDbIdAsync() {
            this.GetDbIdAsync(null);
        }
        
        public void GetDbIdAsync(object userState) {
            if ((this.GetDbIdOperationCompleted == null)) {
                this.GetDbIdOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetDbIdOperationCompleted);
            }
            this.InvokeAsync("GetDbId", new object[0], this.GetDbIdOperationCompleted, userState);
        }
        
        private void OnGetDbIdOperationCompleted(object arg) {
            if ((this.GetDbIdCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetDbIdCompleted(this, new GetDbIdCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/AssistStats", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void AssistStats(string license, string fromIp, string toIp, System.DateTime startDate, System.DateTime endDate) {
            this.Invoke("AssistStats", new object[] {
                        license,
                        fromIp,
                        toIp,
                        startDate,
                        endDate});
        }
        
        public void AssistStatsAsync(string license, string fromIp, string toIp, System.DateTime startDate, System.DateTime endDate) {
            this.AssistStatsAsync(license, fromIp, toIp, startDate, endDate, null);
        }
        
        public void AssistStatsAsync(string license, string fromIp, string toIp, System.DateTime startDate, System.DateTime endDate, object userState) {
            if ((this.AssistStatsOperationCompleted == null)) {
                this.AssistStatsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAssistStatsOperationCompleted);
            }
            this.InvokeAsync("AssistStats", new object[] {
                        license,
                        fromIp,
                        toIp,
                        startDate,
                        endDate}, this.AssistStatsOperationCompleted, userState);
        }
        
        private void OnAssistStatsOperationCompleted(object arg) {
            if ((this.AssistStatsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AssistStatsCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/MyIp", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string MyIp() {
            object[] results = this.Invoke("MyIp", new object[0]);
            return ((string)(results[0]));
        }
        
        public void MyIpAsync() {
            this.MyIpAsync(null);
        }
        
        public void MyIpAsync(object userState) {
            if ((this.MyIpOperationCompleted == null)) {
                this.MyIpOperationCompleted = new System.Threading.SendOrPostCallback(this.OnMyIpOperationCompleted);
            }
            this.InvokeAsync("MyIp", new object[0], this.MyIpOperationCompleted, userState);
        }
        
        private void OnMyIpOperationCompleted(object arg) {
            if ((this.MyIpCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.MyIpCompleted(this, new MyIpCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendDocConf", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendDocConf(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    string prgType, string charCode, int handleDefault, string prgId, SendClient[] sendClient) {
            object[] results = this.Invoke("SendDocConf", new object[] {
                        signedId,
                        prgType,
                        charCode,
                        handleDefault,
                        prgId,
                        sendClient});
            return ((int)(results[0]));
        }
        
        public void SendDocConfAsync(byte[] signedId, string prgType, string charCode, int handleDefault, string prgId, SendClient[] sendClient) {
            this.SendDocConfAsync(signedId, prgType, charCode, handleDefault, prgId, sendClient, null);
        }
        
        public void SendDocConfAsync(byte[] signedId, string prgType, string charCode, int handleDefault, string prgId, SendClient[] sendClient, object userState) {
            if ((this.SendDocConfOperationCompleted == null)) {
                this.SendDocConfOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendDocConfOperationCompleted);
            }
            this.InvokeAsync("SendDocConf", new object[] {
                        signedId,
                        prgType,
                        charCode,
                        handleDefault,
                        prgId,
                        sendClient}, this.SendDocConfOperationCompleted, userState);
        }
        
        private void OnSendDocConfOperationCompleted(object arg) {
            if ((this.SendDocConfCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendDocConfCompleted(this, new SendDocConfCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/RcvDocConf", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int RcvDocConf(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    string prgType, out string charCode, out int rcvDefault, out SendClient[] sendClient) {
            object[] results = this.Invoke("RcvDocConf", new object[] {
                        signedId,
                        prgType});
            charCode = ((string)(results[1]));
            rcvDefault = ((int)(results[2]));
            sendClient = ((SendClient[])(results[3]));
            return ((int)(results[0]));
        }
        
        public void RcvDocConfAsync(byte[] signedId, string prgType) {
            this.RcvDocConfAsync(signedId, prgType, null);
        }
        
        public void RcvDocConfAsync(byte[] signedId, string prgType, object userState) {
            if ((this.RcvDocConfOperationCompleted == null)) {
                this.RcvDocConfOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRcvDocConfOperationCompleted);
            }
            this.InvokeAsync("RcvDocConf", new object[] {
                        signedId,
                        prgType}, this.RcvDocConfOperationCompleted, userState);
        }
        
        private void OnRcvDocConfOperationCompleted(object arg) {
            if ((this.RcvDocConfCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RcvDocConfCompleted(this, new RcvDocConfCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/RcvDocConfCH", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int RcvDocConfCH(string edrpou, string[] charCode, out DocsConfig[] listCh) {
            object[] results = this.Invoke("RcvDocConfCH", new object[] {
                        edrpou,
                        charCode});
            listCh = ((DocsConfig[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void RcvDocConfCHAsync(string edrpou, string[] charCode) {
            this.RcvDocConfCHAsync(edrpou, charCode, null);
        }
        
        public void RcvDocConfCHAsync(string edrpou, string[] charCode, object userState) {
            if ((this.RcvDocConfCHOperationCompleted == null)) {
                this.RcvDocConfCHOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRcvDocConfCHOperationCompleted);
            }
            this.InvokeAsync("RcvDocConfCH", new object[] {
                        edrpou,
                        charCode}, this.RcvDocConfCHOperationCompleted, userState);
        }
        
        private void OnRcvDocConfCHOperationCompleted(object arg) {
            if ((this.RcvDocConfCHCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RcvDocConfCHCompleted(this, new RcvDocConfCHCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/PublishGlobalTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PublishGlobalTemplate(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] ediMessage, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xmlRes) {
            object[] results = this.Invoke("PublishGlobalTemplate", new object[] {
                        ediMessage});
            xmlRes = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void PublishGlobalTemplateAsync(byte[] ediMessage) {
            this.PublishGlobalTemplateAsync(ediMessage, null);
        }
        
        public void PublishGlobalTemplateAsync(byte[] ediMessage, object userState) {
            if ((this.PublishGlobalTemplateOperationCompleted == null)) {
                this.PublishGlobalTemplateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPublishGlobalTemplateOperationCompleted);
            }
            this.InvokeAsync("PublishGlobalTemplate", new object[] {
                        ediMessage}, this.PublishGlobalTemplateOperationCompleted, userState);
        }
        
        private void OnPublishGlobalTemplateOperationCompleted(object arg) {
            if ((this.PublishGlobalTemplateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.PublishGlobalTemplateCompleted(this, new PublishGlobalTemplateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SynchListTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SynchListTemplate(long TmplVer, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xml) {
            object[] results = this.Invoke("SynchListTemplate", new object[] {
                        TmplVer});
            xml = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void SynchListTemplateAsync(long TmplVer) {
            this.SynchListTemplateAsync(TmplVer, null);
        }
        
        public void SynchListTemplateAsync(long TmplVer, object userState) {
            if ((this.SynchListTemplateOperationCompleted == null)) {
                this.SynchListTemplateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSynchListTemplateOperationCompleted);
            }
            this.InvokeAsync("SynchListTemplate", new object[] {
                        TmplVer}, this.SynchListTemplateOperationCompleted, userState);
        }
        
        private void OnSynchListTemplateOperationCompleted(object arg) {
            if ((this.SynchListTemplateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SynchListTemplateCompleted(this, new SynchListTemplateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SynchListTemplateArh", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SynchListTemplateArh(long TmplVer, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xml) {
            object[] results = this.Invoke("SynchListTemplateArh", new object[] {
                        TmplVer});
            xml = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void SynchListTemplateArhAsync(long TmplVer) {
            this.SynchListTemplateArhAsync(TmplVer, null);
        }
        
        public void SynchListTemplateArhAsync(long TmplVer, object userState) {
            if ((this.SynchListTemplateArhOperationCompleted == null)) {
                this.SynchListTemplateArhOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSynchListTemplateArhOperationCompleted);
            }
            this.InvokeAsync("SynchListTemplateArh", new object[] {
                        TmplVer}, this.SynchListTemplateArhOperationCompleted, userState);
        }
        
        private void OnSynchListTemplateArhOperationCompleted(object arg) {
            if ((this.SynchListTemplateArhCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SynchListTemplateArhCompleted(this, new SynchListTemplateArhCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetTemplate(string pGlobalId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ediMessage) {
            object[] results = this.Invoke("GetTemplate", new object[] {
                        pGlobalId});
            ediMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetTemplateAsync(string pGlobalId) {
            this.GetTemplateAsync(pGlobalId, null);
        }
        
        public void GetTemplateAsync(string pGlobalId, object userState) {
            if ((this.GetTemplateOperationCompleted == null)) {
                this.GetTemplateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetTemplateOperationCompleted);
            }
            this.InvokeAsync("GetTemplate", new object[] {
                        pGlobalId}, this.GetTemplateOperationCompleted, userState);
        }
        
        private void OnGetTemplateOperationCompleted(object arg) {
            if ((this.GetTemplateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetTemplateCompleted(this, new GetTemplateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetActualTemplate", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetActualTemplate(string globalId, string gEdrpou, string charcode, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] outEdiMessage) {
            object[] results = this.Invoke("GetActualTemplate", new object[] {
                        globalId,
                        gEdrpou,
                        charcode});
            outEdiMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetActualTemplateAsync(string globalId, string gEdrpou, string charcode) {
            this.GetActualTemplateAsync(globalId, gEdrpou, charcode, null);
        }
        
        public void GetActualTemplateAsync(string globalId, string gEdrpou, string charcode, object userState) {
            if ((this.GetActualTemplateOperationCompleted == null)) {
                this.GetActualTemplateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetActualTemplateOperationCompleted);
            }
            this.InvokeAsync("GetActualTemplate", new object[] {
                        globalId,
                        gEdrpou,
                        charcode}, this.GetActualTemplateOperationCompleted, userState);
        }
        
        private void OnGetActualTemplateOperationCompleted(object arg) {
            if ((this.GetActualTemplateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetActualTemplateCompleted(this, new GetActualTemplateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/PublishGlobalTemplateAdm", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int PublishGlobalTemplateAdm(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] ediMessage, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xmlRes) {
            object[] results = this.Invoke("PublishGlobalTemplateAdm", new object[] {
                        ediMessage});
            xmlRes = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void PublishGlobalTemplateAdmAsync(byte[] ediMessage) {
            this.PublishGlobalTemplateAdmAsync(ediMessage, null);
        }
        
        public void PublishGlobalTemplateAdmAsync(byte[] ediMessage, object userState) {
            if ((this.PublishGlobalTemplateAdmOperationCompleted == null)) {
                this.PublishGlobalTemplateAdmOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPublishGlobalTemplateAdmOperationCompleted);
            }
            this.InvokeAsync("PublishGlobalTemplateAdm", new object[] {
                        ediMessage}, this.PublishGlobalTemplateAdmOperationCompleted, userState);
        }
        
        private void OnPublishGlobalTemplateAdmOperationCompleted(object arg) {
            if ((this.PublishGlobalTemplateAdmCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.PublishGlobalTemplateAdmCompleted(this, new PublishGlobalTemplateAdmCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetXSDByGuid", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetXSDByGuid(string pGlobalId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ediMessage) {
            object[] results = this.Invoke("GetXSDByGuid", new object[] {
                        pGlobalId});
            ediMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetXSDByGuidAsync(string pGlobalId) {
            this.GetXSDByGuidAsync(pGlobalId, null);
        }
        
        public void GetXSDByGuidAsync(string pGlobalId, object userState) {
            if ((this.GetXSDByGuidOperationCompleted == null)) {
                this.GetXSDByGuidOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetXSDByGuidOperationCompleted);
            }
            this.InvokeAsync("GetXSDByGuid", new object[] {
                        pGlobalId}, this.GetXSDByGuidOperationCompleted, userState);
        }
        
        private void OnGetXSDByGuidOperationCompleted(object arg) {
            if ((this.GetXSDByGuidCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetXSDByGuidCompleted(this, new GetXSDByGuidCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetPDFByGuid", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetPDFByGuid(string pGlobalId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ediMessage) {
            object[] results = this.Invoke("GetPDFByGuid", new object[] {
                        pGlobalId});
            ediMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetPDFByGuidAsync(string pGlobalId) {
            this.GetPDFByGuidAsync(pGlobalId, null);
        }
        
        public void GetPDFByGuidAsync(string pGlobalId, object userState) {
            if ((this.GetPDFByGuidOperationCompleted == null)) {
                this.GetPDFByGuidOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetPDFByGuidOperationCompleted);
            }
            this.InvokeAsync("GetPDFByGuid", new object[] {
                        pGlobalId}, this.GetPDFByGuidOperationCompleted, userState);
        }
        
        private void OnGetPDFByGuidOperationCompleted(object arg) {
            if ((this.GetPDFByGuidCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetPDFByGuidCompleted(this, new GetPDFByGuidCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetXSDByOwnerEdprou", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetXSDByOwnerEdprou(string gEdrpou, string charcode, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] outEdiMessage) {
            object[] results = this.Invoke("GetXSDByOwnerEdprou", new object[] {
                        gEdrpou,
                        charcode});
            outEdiMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetXSDByOwnerEdprouAsync(string gEdrpou, string charcode) {
            this.GetXSDByOwnerEdprouAsync(gEdrpou, charcode, null);
        }
        
        public void GetXSDByOwnerEdprouAsync(string gEdrpou, string charcode, object userState) {
            if ((this.GetXSDByOwnerEdprouOperationCompleted == null)) {
                this.GetXSDByOwnerEdprouOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetXSDByOwnerEdprouOperationCompleted);
            }
            this.InvokeAsync("GetXSDByOwnerEdprou", new object[] {
                        gEdrpou,
                        charcode}, this.GetXSDByOwnerEdprouOperationCompleted, userState);
        }
        
        private void OnGetXSDByOwnerEdprouOperationCompleted(object arg) {
            if ((this.GetXSDByOwnerEdprouCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetXSDByOwnerEdprouCompleted(this, new GetXSDByOwnerEdprouCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetPDFByOwnerEdprou", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetPDFByOwnerEdprou(string gEdrpou, string charcode, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] outEdiMessage) {
            object[] results = this.Invoke("GetPDFByOwnerEdprou", new object[] {
                        gEdrpou,
                        charcode});
            outEdiMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetPDFByOwnerEdprouAsync(string gEdrpou, string charcode) {
            this.GetPDFByOwnerEdprouAsync(gEdrpou, charcode, null);
        }
        
        public void GetPDFByOwnerEdprouAsync(string gEdrpou, string charcode, object userState) {
            if ((this.GetPDFByOwnerEdprouOperationCompleted == null)) {
                this.GetPDFByOwnerEdprouOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetPDFByOwnerEdprouOperationCompleted);
            }
            this.InvokeAsync("GetPDFByOwnerEdprou", new object[] {
                        gEdrpou,
                        charcode}, this.GetPDFByOwnerEdprouOperationCompleted, userState);
        }
        
        private void OnGetPDFByOwnerEdprouOperationCompleted(object arg) {
            if ((this.GetPDFByOwnerEdprouCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetPDFByOwnerEdprouCompleted(this, new GetPDFByOwnerEdprouCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetTemplateAllInfo", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetTemplateAllInfo(string pGlobalId, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] ediMessage) {
            object[] results = this.Invoke("GetTemplateAllInfo", new object[] {
                        pGlobalId});
            ediMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetTemplateAllInfoAsync(string pGlobalId) {
            this.GetTemplateAllInfoAsync(pGlobalId, null);
        }
        
        public void GetTemplateAllInfoAsync(string pGlobalId, object userState) {
            if ((this.GetTemplateAllInfoOperationCompleted == null)) {
                this.GetTemplateAllInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetTemplateAllInfoOperationCompleted);
            }
            this.InvokeAsync("GetTemplateAllInfo", new object[] {
                        pGlobalId}, this.GetTemplateAllInfoOperationCompleted, userState);
        }
        
        private void OnGetTemplateAllInfoOperationCompleted(object arg) {
            if ((this.GetTemplateAllInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetTemplateAllInfoCompleted(this, new GetTemplateAllInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetActualTemplateAllInfo", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetActualTemplateAllInfo(string globalId, string gEdrpou, string charcode, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] outEdiMessage) {
            object[] results = this.Invoke("GetActualTemplateAllInfo", new object[] {
                        globalId,
                        gEdrpou,
                        charcode});
            outEdiMessage = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetActualTemplateAllInfoAsync(string globalId, string gEdrpou, string charcode) {
            this.GetActualTemplateAllInfoAsync(globalId, gEdrpou, charcode, null);
        }
        
        public void GetActualTemplateAllInfoAsync(string globalId, string gEdrpou, string charcode, object userState) {
            if ((this.GetActualTemplateAllInfoOperationCompleted == null)) {
                this.GetActualTemplateAllInfoOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetActualTemplateAllInfoOperationCompleted);
            }
            this.InvokeAsync("GetActualTemplateAllInfo", new object[] {
                        globalId,
                        gEdrpou,
                        charcode}, this.GetActualTemplateAllInfoOperationCompleted, userState);
        }
        
        private void OnGetActualTemplateAllInfoOperationCompleted(object arg) {
            if ((this.GetActualTemplateAllInfoCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetActualTemplateAllInfoCompleted(this, new GetActualTemplateAllInfoCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/GetPrgId", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetPrgId(string edrpou, string prgType, out string[] prgId) {
            object[] results = this.Invoke("GetPrgId", new object[] {
                        edrpou,
                        prgType});
            prgId = ((string[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void GetPrgIdAsync(string edrpou, string prgType) {
            this.GetPrgIdAsync(edrpou, prgType, null);
        }
        
        public void GetPrgIdAsync(string edrpou, string prgType, object userState) {
            if ((this.GetPrgIdOperationCompleted == null)) {
                this.GetPrgIdOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetPrgIdOperationCompleted);
            }
            this.InvokeAsync("GetPrgId", new object[] {
                        edrpou,
                        prgType}, this.GetPrgIdOperationCompleted, userState);
        }
        
        private void OnGetPrgIdOperationCompleted(object arg) {
            if ((this.GetPrgIdCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetPrgIdCompleted(this, new GetPrgIdCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/RcvDocPrms", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int RcvDocPrms([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] xml) {
            object[] results = this.Invoke("RcvDocPrms", new object[0]);
            xml = ((byte[])(results[1]));
            return ((int)(results[0]));
        }
        
        public void RcvDocPrmsAsync() {
            this.RcvDocPrmsAsync(null);
        }
        
        public void RcvDocPrmsAsync(object userState) {
            if ((this.RcvDocPrmsOperationCompleted == null)) {
                this.RcvDocPrmsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRcvDocPrmsOperationCompleted);
            }
            this.InvokeAsync("RcvDocPrms", new object[0], this.RcvDocPrmsOperationCompleted, userState);
        }
        
        private void OnRcvDocPrmsOperationCompleted(object arg) {
            if ((this.RcvDocPrmsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RcvDocPrmsCompleted(this, new RcvDocPrmsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendWebDoc", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendWebDoc(string docId, Contact[] mailList, out string urlLink) {
            object[] results = this.Invoke("SendWebDoc", new object[] {
                        docId,
                        mailList});
            urlLink = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        public void SendWebDocAsync(string docId, Contact[] mailList) {
            this.SendWebDocAsync(docId, mailList, null);
        }
        
        public void SendWebDocAsync(string docId, Contact[] mailList, object userState) {
            if ((this.SendWebDocOperationCompleted == null)) {
                this.SendWebDocOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendWebDocOperationCompleted);
            }
            this.InvokeAsync("SendWebDoc", new object[] {
                        docId,
                        mailList}, this.SendWebDocOperationCompleted, userState);
        }
        
        private void OnSendWebDocOperationCompleted(object arg) {
            if ((this.SendWebDocCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendWebDocCompleted(this, new SendWebDocCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveWebDoc", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveWebDoc(
                    string docId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] docData, 
                    out byte[][] docDataKvtList, out System.DateTime timeToStore, out long verData) {
            object[] results = this.Invoke("ReceiveWebDoc", new object[] {
                        docId});
            docData = ((byte[])(results[1]));
            docDataKvtList = ((byte[][])(results[2]));
            timeToStore = ((System.DateTime)(results[3]));
            verData = ((long)(results[4]));
            return ((int)(results[0]));
        }
        
        public void ReceiveWebDocAsync(string docId) {
            this.ReceiveWebDocAsync(docId, null);
        }
        
        public void ReceiveWebDocAsync(string docId, object userState) {
            if ((this.ReceiveWebDocOperationCompleted == null)) {
                this.ReceiveWebDocOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveWebDocOperationCompleted);
            }
            this.InvokeAsync("ReceiveWebDoc", new object[] {
                        docId}, this.ReceiveWebDocOperationCompleted, userState);
        }
        
        private void OnReceiveWebDocOperationCompleted(object arg) {
            if ((this.ReceiveWebDocCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveWebDocCompleted(this, new ReceiveWebDocCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveWebDocKvtSnd", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveWebDocKvtSnd(
                    string docId, 
                    string edrpou, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] docData, 
                    out byte[][] docDataKvtList, out System.DateTime timeToStore, out long verData) {
            object[] results = this.Invoke("ReceiveWebDocKvtSnd", new object[] {
                        docId,
                        edrpou});
            docData = ((byte[])(results[1]));
            docDataKvtList = ((byte[][])(results[2]));
            timeToStore = ((System.DateTime)(results[3]));
            verData = ((long)(results[4]));
            return ((int)(results[0]));
        }
        
        public void ReceiveWebDocKvtSndAsync(string docId, string edrpou) {
            this.ReceiveWebDocKvtSndAsync(docId, edrpou, null);
        }
        
        public void ReceiveWebDocKvtSndAsync(string docId, string edrpou, object userState) {
            if ((this.ReceiveWebDocKvtSndOperationCompleted == null)) {
                this.ReceiveWebDocKvtSndOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveWebDocKvtSndOperationCompleted);
            }
            this.InvokeAsync("ReceiveWebDocKvtSnd", new object[] {
                        docId,
                        edrpou}, this.ReceiveWebDocKvtSndOperationCompleted, userState);
        }
        
        private void OnReceiveWebDocKvtSndOperationCompleted(object arg) {
            if ((this.ReceiveWebDocKvtSndCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveWebDocKvtSndCompleted(this, new ReceiveWebDocKvtSndCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendUrl", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendUrl(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signedId, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] messageOut, 
                    Contact[] contactList, out string textError, out long verData, out string urlDoc) {
            object[] results = this.Invoke("SendUrl", new object[] {
                        signedId,
                        messageOut,
                        contactList});
            textError = ((string)(results[1]));
            verData = ((long)(results[2]));
            urlDoc = ((string)(results[3]));
            return ((int)(results[0]));
        }
        
        public void SendUrlAsync(byte[] signedId, byte[] messageOut, Contact[] contactList) {
            this.SendUrlAsync(signedId, messageOut, contactList, null);
        }
        
        public void SendUrlAsync(byte[] signedId, byte[] messageOut, Contact[] contactList, object userState) {
            if ((this.SendUrlOperationCompleted == null)) {
                this.SendUrlOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendUrlOperationCompleted);
            }
            this.InvokeAsync("SendUrl", new object[] {
                        signedId,
                        messageOut,
                        contactList}, this.SendUrlOperationCompleted, userState);
        }
        
        private void OnSendUrlOperationCompleted(object arg) {
            if ((this.SendUrlCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendUrlCompleted(this, new SendUrlCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/CountOfDoc", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long CountOfDoc(string edrpou) {
            object[] results = this.Invoke("CountOfDoc", new object[] {
                        edrpou});
            return ((long)(results[0]));
        }
        
        public void CountOfDocAsync(string edrpou) {
            this.CountOfDocAsync(edrpou, null);
        }
        
        public void CountOfDocAsync(string edrpou, object userState) {
            if ((this.CountOfDocOperationCompleted == null)) {
                this.CountOfDocOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCountOfDocOperationCompleted);
            }
            this.InvokeAsync("CountOfDoc", new object[] {
                        edrpou}, this.CountOfDocOperationCompleted, userState);
        }
        
        private void OnCountOfDocOperationCompleted(object arg) {
            if ((this.CountOfDocCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CountOfDocCompleted(this, new CountOfDocCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/CanSendCountOfDoc", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public long CanSendCountOfDoc(string edrpou, Client client) {
            object[] results = this.Invoke("CanSendCountOfDoc", new object[] {
                        edrpou,
                        client});
            return ((long)(results[0]));
        }
        
        public void CanSendCountOfDocAsync(string edrpou, Client client) {
            this.CanSendCountOfDocAsync(edrpou, client, null);
        }
        
        public void CanSendCountOfDocAsync(string edrpou, Client client, object userState) {
            if ((this.CanSendCountOfDocOperationCompleted == null)) {
                this.CanSendCountOfDocOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCanSendCountOfDocOperationCompleted);
            }
            this.InvokeAsync("CanSendCountOfDoc", new object[] {
                        edrpou,
                        client}, this.CanSendCountOfDocOperationCompleted, userState);
        }
        
        private void OnCanSendCountOfDocOperationCompleted(object arg) {
            if ((this.CanSendCountOfDocCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CanSendCountOfDocCompleted(this, new CanSendCountOfDocCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/SendETTN", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int SendETTN(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Header, 
                    string CommandIn, 
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Doc, 
                    string Type, out int HttpStatusCode, out string TextResult, out string Command) {
            object[] results = this.Invoke("SendETTN", new object[] {
                        Header,
                        CommandIn,
                        Doc,
                        Type});
            HttpStatusCode = ((int)(results[1]));
            TextResult = ((string)(results[2]));
            Command = ((string)(results[3]));
            return ((int)(results[0]));
        }
        
        public void SendETTNAsync(byte[] Header, string CommandIn, byte[] Doc, string Type) {
            this.SendETTNAsync(Header, CommandIn, Doc, Type, null);
        }
        
        public void SendETTNAsync(byte[] Header, string CommandIn, byte[] Doc, string Type, object userState) {
            if ((this.SendETTNOperationCompleted == null)) {
                this.SendETTNOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSendETTNOperationCompleted);
            }
            this.InvokeAsync("SendETTN", new object[] {
                        Header,
                        CommandIn,
                        Doc,
                        Type}, this.SendETTNOperationCompleted, userState);
        }
        
        private void OnSendETTNOperationCompleted(object arg) {
            if ((this.SendETTNCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SendETTNCompleted(this, new SendETTNCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://localhost/ReceiveETTN", RequestNamespace="http://localhost", ResponseNamespace="http://localhost", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ReceiveETTN(
                    [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Header, 
                    string Type, string Params, string Body, out int HttpStatusCode, out string TextResult, out string Command) {
            object[] results = this.Invoke("ReceiveETTN", new object[] {
                        Header,
                        Type,
                        Params,
                        Body});
            HttpStatusCode = ((int)(results[1]));
            TextResult = ((string)(results[2]));
            Command = ((string)(results[3]));
            return ((int)(results[0]));
        }
        
        public void ReceiveETTNAsync(byte[] Header, string Type, string Params, string Body) {
            this.ReceiveETTNAsync(Header, Type, Params, Body, null);
        }
        
        public void ReceiveETTNAsync(byte[] Header, string Type, string Params, string Body, object userState) {
            if ((this.ReceiveETTNOperationCompleted == null)) {
                this.ReceiveETTNOperationCompleted = new System.Threading.SendOrPostCallback(this.OnReceiveETTNOperationCompleted);
            }
            this.InvokeAsync("ReceiveETTN", new object[] {
                        Header,
                        Type,
                        Params,
                        Body}, this.ReceiveETTNOperationCompleted, userState);
        }
        
        private void OnReceiveETTNOperationCompleted(object arg) {
            if ((this.ReceiveETTNCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ReceiveETTNCompleted(this, new ReceiveETTNCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}

#pragma warning restore 1591
