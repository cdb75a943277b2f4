#pragma warning disable 1591

namespace Edi.SDOService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    // The generated half of the SdoWebServices proxy: the data types its operations carry, and the
    // event handler and event arguments of each asynchronous call, in the proxy's own pattern
    // (the arguments keep the results of the call; nothing here reads them yet).
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class Message {
        /// <summary>
        /// Serialized as a text element named after the property; XmlSerializer enforces no format
        /// on it, so any rule about names or paths is up to the code that fills it.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// DataType base64Binary makes XmlSerializer write the array as base64 text, which is about
        /// a third larger: a 300-byte body is sent as 400 characters, and a 1-byte body as 4
        /// characters including padding.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] Body { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class SendResult {
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class Contact {
        /// <summary>
        /// Held as plain text, like the two properties below, so the type enforces no e-mail format
        /// and the value is sent exactly as set.
        /// </summary>
        public string EMail { get; set; }
        /// <summary>
        /// A string rather than System.Guid, so the serializer accepts any text here and nothing at
        /// this level checks that it parses as a GUID.
        /// </summary>
        public string EmailGuid { get; set; }
        /// <summary>
        /// Kept as text, so a leading zero or a leading plus sign survives serialization where a
        /// numeric type would drop it.
        /// </summary>
        public string Phone { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class Client {
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class SendClient {
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://localhost")]
    public partial class DocsConfig {
        public string PrgType { get; set; }
    }
    
    /// <summary>
    /// A method of this shape takes the sender and a SendCompletedEventArgs; it should read e.Error
    /// and e.Cancelled before anything else, because the base sets them apart from the stored
    /// results.
    /// </summary>
    public delegate void SendCompletedEventHandler(object sender, SendCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        /// <summary>
        /// The call's raw outcome as an object array; it is private, so only members of this class
        /// can reach it.
        /// </summary>
        private object[] results;
        
        /// <summary>
        /// Internal, so only code in this assembly can create these arguments; exception, cancelled
        /// and userState go straight to the base, which exposes them as Error, Cancelled and
        /// UserState.
        /// </summary>
        internal SendCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            // Keeps the reference it is given, not a copy, so later changes to the caller's array
            // show through here; a null array is stored without a check.
            this.results = results;
        }
    }
    
    /// <summary>
    /// Bound to SendVerDtCompletedEventArgs; a method whose second parameter is the arguments type
    /// of another operation cannot be assigned to this delegate.
    /// </summary>
    public delegate void SendVerDtCompletedEventHandler(object sender, SendVerDtCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendVerDtCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// DebuggerStepThrough on the class makes the debugger step over this constructor rather
        /// than into it.
        /// </summary>
        internal SendVerDtCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            // The array's length and contents are not validated here.
            this.results = results;
        }
    }
    
    /// <summary>
    /// Completion handler type for SendAll; e holds the base's status fields as well as the stored
    /// array.
    /// </summary>
    public delegate void SendAllCompletedEventHandler(object sender, SendAllCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendAllCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// When exception is non-null, the base's RaiseExceptionIfNecessary throws a
        /// TargetInvocationException that wraps it; otherwise, when cancelled is true, it throws
        /// InvalidOperationException.
        /// </summary>
        internal SendAllCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SendAllVerDt completions, with its own arguments class like every other
    /// operation here except AssistStats.
    /// </summary>
    public delegate void SendAllVerDtCompletedEventHandler(object sender, SendAllVerDtCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendAllVerDtCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// userState comes back unchanged as UserState, so a caller that starts several
        /// SendAllVerDt calls at once can match each completion to the request that started it.
        /// </summary>
        internal SendAllVerDtCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for Receive; because each operation has its own arguments type, a handler
    /// written for ReceiveCompletedEventArgs cannot be attached where ReceiveAll's type is
    /// expected.
    /// </summary>
    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// Same constructor shape as the other arguments classes in this file: results, exception,
        /// cancelled and userState, in that order.
        /// </summary>
        internal ReceiveCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for ReceiveAll completions; the sender parameter is typed only as object.
    /// </summary>
    public delegate void ReceiveAllCompletedEventHandler(object sender, ReceiveAllCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveAllCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// Exception and cancelled can both be set; RaiseExceptionIfNecessary checks Error first,
        /// so the wrapped exception is thrown in that case.
        /// </summary>
        internal ReceiveAllCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for ReceiveAllVer; like ReceiveAll, its arguments carry the base's status
    /// fields and the stored array.
    /// </summary>
    public delegate void ReceiveAllVerCompletedEventHandler(object sender, ReceiveAllVerCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveAllVerCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ReceiveAllVerCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Despite the separate arguments types, a method whose second parameter is the base
    /// AsyncCompletedEventArgs can bind to this and to every other handler type here through
    /// delegate parameter contravariance, so one method can watch all completions for errors.
    /// </summary>
    public delegate void ReceiveAllVerDtCompletedEventHandler(object sender, ReceiveAllVerDtCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveAllVerDtCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// The stored results stay reachable for as long as these arguments are.
        /// </summary>
        internal ReceiveAllVerDtCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetDbId completions.
    /// </summary>
    public delegate void GetDbIdCompletedEventHandler(object sender, GetDbIdCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetDbIdCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetDbIdCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// No dedicated arguments class: this handler takes the base AsyncCompletedEventArgs itself, so
    /// an AssistStats completion reports only Error, Cancelled and UserState and carries no results
    /// array.
    /// </summary>
    public delegate void AssistStatsCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <summary>
    /// Handler type for MyIp; its arguments keep the call's result array, as the other operations'
    /// arguments do.
    /// </summary>
    public delegate void MyIpCompletedEventHandler(object sender, MyIpCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class MyIpCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// With cancelled true and exception null, Error stays null, so a handler must test
        /// Cancelled to tell a cancelled call from a successful one.
        /// </summary>
        internal MyIpCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SendDocConf completions.
    /// </summary>
    public delegate void SendDocConfCompletedEventHandler(object sender, SendDocConfCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendDocConfCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SendDocConfCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for RcvDocConf completions.
    /// </summary>
    public delegate void RcvDocConfCompletedEventHandler(object sender, RcvDocConfCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class RcvDocConfCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal RcvDocConfCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// A separate handler type from RcvDocConf's, although the two arguments classes hold the same
    /// fields.
    /// </summary>
    public delegate void RcvDocConfCHCompletedEventHandler(object sender, RcvDocConfCHCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class RcvDocConfCHCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal RcvDocConfCHCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for PublishGlobalTemplate completions.
    /// </summary>
    public delegate void PublishGlobalTemplateCompletedEventHandler(object sender, PublishGlobalTemplateCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class PublishGlobalTemplateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        /// <summary>
        /// As in the other constructors, userState may be null; the base keeps it as given.
        /// </summary>
        internal PublishGlobalTemplateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SynchListTemplate; SynchListTemplateArh below has its own handler and
    /// arguments type.
    /// </summary>
    public delegate void SynchListTemplateCompletedEventHandler(object sender, SynchListTemplateCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SynchListTemplateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SynchListTemplateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SynchListTemplateArh completions.
    /// </summary>
    public delegate void SynchListTemplateArhCompletedEventHandler(object sender, SynchListTemplateArhCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SynchListTemplateArhCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SynchListTemplateArhCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetTemplate completions, separate from GetActualTemplate's below.
    /// </summary>
    public delegate void GetTemplateCompletedEventHandler(object sender, GetTemplateCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetTemplateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetTemplateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetActualTemplate completions.
    /// </summary>
    public delegate void GetActualTemplateCompletedEventHandler(object sender, GetActualTemplateCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetActualTemplateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetActualTemplateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for PublishGlobalTemplateAdm, distinct from PublishGlobalTemplate's even though
    /// both arguments classes have the same shape.
    /// </summary>
    public delegate void PublishGlobalTemplateAdmCompletedEventHandler(object sender, PublishGlobalTemplateAdmCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class PublishGlobalTemplateAdmCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal PublishGlobalTemplateAdmCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetXSDByGuid completions.
    /// </summary>
    public delegate void GetXSDByGuidCompletedEventHandler(object sender, GetXSDByGuidCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetXSDByGuidCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetXSDByGuidCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetPDFByGuid completions.
    /// </summary>
    public delegate void GetPDFByGuidCompletedEventHandler(object sender, GetPDFByGuidCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetPDFByGuidCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetPDFByGuidCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetXSDByOwnerEdprou completions.
    /// </summary>
    public delegate void GetXSDByOwnerEdprouCompletedEventHandler(object sender, GetXSDByOwnerEdprouCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetXSDByOwnerEdprouCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetXSDByOwnerEdprouCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetPDFByOwnerEdprou completions.
    /// </summary>
    public delegate void GetPDFByOwnerEdprouCompletedEventHandler(object sender, GetPDFByOwnerEdprouCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetPDFByOwnerEdprouCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetPDFByOwnerEdprouCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetTemplateAllInfo completions.
    /// </summary>
    public delegate void GetTemplateAllInfoCompletedEventHandler(object sender, GetTemplateAllInfoCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetTemplateAllInfoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetTemplateAllInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetActualTemplateAllInfo completions.
    /// </summary>
    public delegate void GetActualTemplateAllInfoCompletedEventHandler(object sender, GetActualTemplateAllInfoCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetActualTemplateAllInfoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetActualTemplateAllInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for GetPrgId completions.
    /// </summary>
    public delegate void GetPrgIdCompletedEventHandler(object sender, GetPrgIdCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetPrgIdCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetPrgIdCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for RcvDocPrms completions.
    /// </summary>
    public delegate void RcvDocPrmsCompletedEventHandler(object sender, RcvDocPrmsCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class RcvDocPrmsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal RcvDocPrmsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SendWebDoc completions.
    /// </summary>
    public delegate void SendWebDocCompletedEventHandler(object sender, SendWebDocCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendWebDocCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SendWebDocCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for ReceiveWebDoc; ReceiveWebDocKvtSnd below has its own handler and arguments
    /// type.
    /// </summary>
    public delegate void ReceiveWebDocCompletedEventHandler(object sender, ReceiveWebDocCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveWebDocCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ReceiveWebDocCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for ReceiveWebDocKvtSnd completions.
    /// </summary>
    public delegate void ReceiveWebDocKvtSndCompletedEventHandler(object sender, ReceiveWebDocKvtSndCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveWebDocKvtSndCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ReceiveWebDocKvtSndCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SendUrl completions.
    /// </summary>
    public delegate void SendUrlCompletedEventHandler(object sender, SendUrlCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendUrlCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SendUrlCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for CountOfDoc completions.
    /// </summary>
    public delegate void CountOfDocCompletedEventHandler(object sender, CountOfDocCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CountOfDocCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CountOfDocCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for CanSendCountOfDoc, kept apart from CountOfDoc's handler type.
    /// </summary>
    public delegate void CanSendCountOfDocCompletedEventHandler(object sender, CanSendCountOfDocCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class CanSendCountOfDocCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal CanSendCountOfDocCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for SendETTN completions.
    /// </summary>
    public delegate void SendETTNCompletedEventHandler(object sender, SendETTNCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SendETTNCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SendETTNCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
    }
    
    /// <summary>
    /// Handler type for ReceiveETTN completions.
    /// </summary>
    public delegate void ReceiveETTNCompletedEventHandler(object sender, ReceiveETTNCompletedEventArgs e);
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ReceiveETTNCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ReceiveETTNCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            // As in every arguments class here, the array is stored as passed, whether or not the
            // call failed or was cancelled.
            this.results = results;
        }
    }
}

#pragma warning restore 1591
