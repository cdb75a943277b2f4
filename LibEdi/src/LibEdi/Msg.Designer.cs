namespace LibEdi
{
    /// <summary>
    ///   A strongly-typed resource class for the message texts in Msg.resx, in the form the
    ///   StronglyTypedResourceBuilder gives; each member returns the string of the same name.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Msg {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Msg() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LibEdi.Msg", typeof(Msg).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string CertExistsInRequest => ResourceManager.GetString("CertExistsInRequest", resourceCulture);
        public static string CertNoCloudKeyMatch => ResourceManager.GetString("CertNoCloudKeyMatch", resourceCulture);
        public static string CertNoFileFullName => ResourceManager.GetString("CertNoFileFullName", resourceCulture);
        public static string CertNoFileName => ResourceManager.GetString("CertNoFileName", resourceCulture);
        public static string CertNoKey => ResourceManager.GetString("CertNoKey", resourceCulture);
        public static string CertNoKeyFileName => ResourceManager.GetString("CertNoKeyFileName", resourceCulture);
        public static string CertNoKeyFullName => ResourceManager.GetString("CertNoKeyFullName", resourceCulture);
        public static string CertNoPwd => ResourceManager.GetString("CertNoPwd", resourceCulture);
        public static string CertNoPwdCloudKey => ResourceManager.GetString("CertNoPwdCloudKey", resourceCulture);
        public static string CertNoSlotID => ResourceManager.GetString("CertNoSlotID", resourceCulture);
        public static string CertNoTokensMatch => ResourceManager.GetString("CertNoTokensMatch", resourceCulture);
        public static string CertNotForEnc => ResourceManager.GetString("CertNotForEnc", resourceCulture);
        public static string CertNotMachEdrpou => ResourceManager.GetString("CertNotMachEdrpou", resourceCulture);
        public static string CertNotMatchKey => ResourceManager.GetString("CertNotMatchKey", resourceCulture);
        public static string CertProcErr => ResourceManager.GetString("CertProcErr", resourceCulture);
        public static string CertWrongPwd => ResourceManager.GetString("CertWrongPwd", resourceCulture);
        public static string EBadPassword => ResourceManager.GetString("EBadPassword", resourceCulture);
        public static string ECertCryptParse => ResourceManager.GetString("ECertCryptParse", resourceCulture);
        public static string ECertEdrpouNEQ => ResourceManager.GetString("ECertEdrpouNEQ", resourceCulture);
        public static string ECertHasExpired => ResourceManager.GetString("ECertHasExpired", resourceCulture);
        public static string ECharCode => ResourceManager.GetString("ECharCode", resourceCulture);
        public static string ECryptBadPassword => ResourceManager.GetString("ECryptBadPassword", resourceCulture);
        public static string ECryptCertNotForCrypt => ResourceManager.GetString("ECryptCertNotForCrypt", resourceCulture);
        public static string ECryptCertNotForSign => ResourceManager.GetString("ECryptCertNotForSign", resourceCulture);
        public static string ECryptCheckSign => ResourceManager.GetString("ECryptCheckSign", resourceCulture);
        public static string ECryptDecryptErr => ResourceManager.GetString("ECryptDecryptErr", resourceCulture);
        public static string ECryptEmptyPassword => ResourceManager.GetString("ECryptEmptyPassword", resourceCulture);
        public static string ECryptEncryptErr => ResourceManager.GetString("ECryptEncryptErr", resourceCulture);
        public static string ECryptEncryptNoCerts => ResourceManager.GetString("ECryptEncryptNoCerts", resourceCulture);
        public static string ECryptSignErr => ResourceManager.GetString("ECryptSignErr", resourceCulture);
        public static string ECryptSkNotMatch => ResourceManager.GetString("ECryptSkNotMatch", resourceCulture);
        public static string ECryptTokenErr => ResourceManager.GetString("ECryptTokenErr", resourceCulture);
        public static string EDocIdMaxLen => ResourceManager.GetString("EDocIdMaxLen", resourceCulture);
        public static string EDocTypeInvalid => ResourceManager.GetString("EDocTypeInvalid", resourceCulture);
        public static string EEDICnvNoSet => ResourceManager.GetString("EEDICnvNoSet", resourceCulture);
        public static string EEDICnvUnsupported => ResourceManager.GetString("EEDICnvUnsupported", resourceCulture);
        public static string EGetCertInfo => ResourceManager.GetString("EGetCertInfo", resourceCulture);
        public static string EGetDbId => ResourceManager.GetString("EGetDbId", resourceCulture);
        public static string EGetDocHref => ResourceManager.GetString("EGetDocHref", resourceCulture);
        public static string EGovRcvErr => ResourceManager.GetString("EGovRcvErr", resourceCulture);
        public static string EGovSendErr => ResourceManager.GetString("EGovSendErr", resourceCulture);
        public static string EHandlerException => ResourceManager.GetString("EHandlerException", resourceCulture);
        public static string EKeyAbsent => ResourceManager.GetString("EKeyAbsent", resourceCulture);
        public static string EKeysGroupAndSiglePresent => ResourceManager.GetString("EKeysGroupAndSiglePresent", resourceCulture);
        public static string ELicInvalid => ResourceManager.GetString("ELicInvalid", resourceCulture);
        public static string EMakePdfError => ResourceManager.GetString("EMakePdfError", resourceCulture);
        public static string EMedocKvtNullMsg => ResourceManager.GetString("EMedocKvtNullMsg", resourceCulture);
        public static string EMedocNoImg => ResourceManager.GetString("EMedocNoImg", resourceCulture);
        public static string EModelError => ResourceManager.GetString("EModelError", resourceCulture);
        public static string ENewsLoad => ResourceManager.GetString("ENewsLoad", resourceCulture);
        public static string ENoEttnLic => ResourceManager.GetString("ENoEttnLic", resourceCulture);
        public static string ENoOCSPHost => ResourceManager.GetString("ENoOCSPHost", resourceCulture);
        public static string ENoSDOHeader => ResourceManager.GetString("ENoSDOHeader", resourceCulture);
        public static string ENoSign => ResourceManager.GetString("ENoSign", resourceCulture);
        public static string ENoSignAttachment => ResourceManager.GetString("ENoSignAttachment", resourceCulture);
        public static string ENoXmlDoc => ResourceManager.GetString("ENoXmlDoc", resourceCulture);
        public static string ENoXmlElementName => ResourceManager.GetString("ENoXmlElementName", resourceCulture);
        public static string EOCSPGetErr => ResourceManager.GetString("EOCSPGetErr", resourceCulture);
        public static string EOCSPReovoked => ResourceManager.GetString("EOCSPReovoked", resourceCulture);
        public static string EOCSPUnknown => ResourceManager.GetString("EOCSPUnknown", resourceCulture);
        public static string EParseLic => ResourceManager.GetString("EParseLic", resourceCulture);
        public static string EPublishTmplError => ResourceManager.GetString("EPublishTmplError", resourceCulture);
        public static string EReadLicFile => ResourceManager.GetString("EReadLicFile", resourceCulture);
        public static string ESdoError => ResourceManager.GetString("ESdoError", resourceCulture);
        public static string ESdoFreeLastMsgActive => ResourceManager.GetString("ESdoFreeLastMsgActive", resourceCulture);
        public static string ESdoFreeMsgActivated => ResourceManager.GetString("ESdoFreeMsgActivated", resourceCulture);
        public static string ESdoFreeMsgLeft => ResourceManager.GetString("ESdoFreeMsgLeft", resourceCulture);
        public static string ESdoFreeMsgOut => ResourceManager.GetString("ESdoFreeMsgOut", resourceCulture);
        public static string ESelectedTokenNotFound => ResourceManager.GetString("ESelectedTokenNotFound", resourceCulture);
        public static string ESendOldVer => ResourceManager.GetString("ESendOldVer", resourceCulture);
        public static string ESendRouteSender => ResourceManager.GetString("ESendRouteSender", resourceCulture);
        public static string ESendRouteSmall => ResourceManager.GetString("ESendRouteSmall", resourceCulture);
        public static string ESignNoVoCert => ResourceManager.GetString("ESignNoVoCert", resourceCulture);
        public static string ESignNoVoName => ResourceManager.GetString("ESignNoVoName", resourceCulture);
        public static string ESwinedLocked => ResourceManager.GetString("ESwinedLocked", resourceCulture);
        public static string ESyncNoDocVer => ResourceManager.GetString("ESyncNoDocVer", resourceCulture);
        public static string ESyncNoLastVer => ResourceManager.GetString("ESyncNoLastVer", resourceCulture);
        public static string ETmplNoCode => ResourceManager.GetString("ETmplNoCode", resourceCulture);
        public static string ETmplNoFile => ResourceManager.GetString("ETmplNoFile", resourceCulture);
        public static string ETmplNotUniqCharCode => ResourceManager.GetString("ETmplNotUniqCharCode", resourceCulture);
        public static string ETmplSyncError => ResourceManager.GetString("ETmplSyncError", resourceCulture);
        public static string ETokenSlotNotFound => ResourceManager.GetString("ETokenSlotNotFound", resourceCulture);
        public static string ETokenSnNotFound => ResourceManager.GetString("ETokenSnNotFound", resourceCulture);
        public static string ETransHdrParse => ResourceManager.GetString("ETransHdrParse", resourceCulture);
        public static string EUnitDataNoEmailMsg => ResourceManager.GetString("EUnitDataNoEmailMsg", resourceCulture);
        public static string ErrSaveConfigClient => ResourceManager.GetString("ErrSaveConfigClient", resourceCulture);
        public static string LCheckSDOCertSkErr => ResourceManager.GetString("LCheckSDOCertSkErr", resourceCulture);
        public static string LReadSDOCertErr => ResourceManager.GetString("LReadSDOCertErr", resourceCulture);
        public static string LReadSDOSkErr => ResourceManager.GetString("LReadSDOSkErr", resourceCulture);
        public static string MSG_SMARTID_ACCESS_NOT_GRANTED => ResourceManager.GetString("MSG_SMARTID_ACCESS_NOT_GRANTED", resourceCulture);
        public static string MSG_SMARTID_CERTIFICATE_NOT_FOUND => ResourceManager.GetString("MSG_SMARTID_CERTIFICATE_NOT_FOUND", resourceCulture);
        public static string MSG_SMARTID_CRYTOGRAPHY_ERROR => ResourceManager.GetString("MSG_SMARTID_CRYTOGRAPHY_ERROR", resourceCulture);
        public static string MSG_SMARTID_DATA_VALIDATION_ERROR => ResourceManager.GetString("MSG_SMARTID_DATA_VALIDATION_ERROR", resourceCulture);
        public static string MSG_SMARTID_INVALID_PRIVATE_KEY_PASSWORD => ResourceManager.GetString("MSG_SMARTID_INVALID_PRIVATE_KEY_PASSWORD", resourceCulture);
        public static string MSG_SMARTID_INVALID_QUERY_PARAMETER => ResourceManager.GetString("MSG_SMARTID_INVALID_QUERY_PARAMETER", resourceCulture);
        public static string MSG_SMARTID_PRIVATE_KEY_NOT_FOUND => ResourceManager.GetString("MSG_SMARTID_PRIVATE_KEY_NOT_FOUND", resourceCulture);
        public static string MSG_SMARTID_REQUEST_NOT_FOUND => ResourceManager.GetString("MSG_SMARTID_REQUEST_NOT_FOUND", resourceCulture);
        public static string MSG_SMARTID_REQUEST_PROCESSING => ResourceManager.GetString("MSG_SMARTID_REQUEST_PROCESSING", resourceCulture);
        public static string MSG_SMARTID_SERVER_ERROR => ResourceManager.GetString("MSG_SMARTID_SERVER_ERROR", resourceCulture);
        public static string MSG_SMARTID_WAITING_FOR_USER_CONFIRMATION => ResourceManager.GetString("MSG_SMARTID_WAITING_FOR_USER_CONFIRMATION", resourceCulture);
        public static string MsgBuffEmpty => ResourceManager.GetString("MsgBuffEmpty", resourceCulture);
        public static string MsgBufferCorrupted => ResourceManager.GetString("MsgBufferCorrupted", resourceCulture);
        public static string MsgCBDCancellationDenied => ResourceManager.GetString("MsgCBDCancellationDenied", resourceCulture);
        public static string MsgCDBRegistrationRefused => ResourceManager.GetString("MsgCDBRegistrationRefused", resourceCulture);
        public static string MsgCbdError => ResourceManager.GetString("MsgCbdError", resourceCulture);
        public static string MsgCerCannotBeUsed => ResourceManager.GetString("MsgCerCannotBeUsed", resourceCulture);
        public static string MsgCertFailedCertInfo => ResourceManager.GetString("MsgCertFailedCertInfo", resourceCulture);
        public static string MsgCertFaultCheckConnectOscp => ResourceManager.GetString("MsgCertFaultCheckConnectOscp", resourceCulture);
        public static string MsgCertFaultCheckConnectSzo => ResourceManager.GetString("MsgCertFaultCheckConnectSzo", resourceCulture);
        public static string MsgCertFaultCheckOscp => ResourceManager.GetString("MsgCertFaultCheckOscp", resourceCulture);
        public static string MsgCertForDecryption => ResourceManager.GetString("MsgCertForDecryption", resourceCulture);
        public static string MsgCertNoIssuerFound => ResourceManager.GetString("MsgCertNoIssuerFound", resourceCulture);
        public static string MsgCertNotRegistered => ResourceManager.GetString("MsgCertNotRegistered", resourceCulture);
        public static string MsgCertProcesingError => ResourceManager.GetString("MsgCertProcesingError", resourceCulture);
        public static string MsgCertRevoked => ResourceManager.GetString("MsgCertRevoked", resourceCulture);
        public static string MsgCertVerifByRoot => ResourceManager.GetString("MsgCertVerifByRoot", resourceCulture);
        public static string MsgCertverifError => ResourceManager.GetString("MsgCertverifError", resourceCulture);
        public static string MsgClarifying => ResourceManager.GetString("MsgClarifying", resourceCulture);
        public static string MsgCloudKeyConnectionError => ResourceManager.GetString("MsgCloudKeyConnectionError", resourceCulture);
        public static string MsgCommonError => ResourceManager.GetString("MsgCommonError", resourceCulture);
        public static string MsgCreateSsl => ResourceManager.GetString("MsgCreateSsl", resourceCulture);
        public static string MsgConnectionError => ResourceManager.GetString("MsgConnectionError", resourceCulture);
        public static string MsgConnectionTspErr => ResourceManager.GetString("MsgConnectionTspErr", resourceCulture);
        public static string MsgCryptoError => ResourceManager.GetString("MsgCryptoError", resourceCulture);
        public static string MsgCurrEdrpou => ResourceManager.GetString("MsgCurrEdrpou", resourceCulture);
        public static string MsgDECLARHEADElementEmpty => ResourceManager.GetString("MsgDECLARHEADElementEmpty", resourceCulture);
        public static string MsgDataValidationErr => ResourceManager.GetString("MsgDataValidationErr", resourceCulture);
        public static string MsgDateTime => ResourceManager.GetString("MsgDateTime", resourceCulture);
        public static string MsgDecodingServRespError => ResourceManager.GetString("MsgDecodingServRespError", resourceCulture);
        public static string MsgDoc => ResourceManager.GetString("MsgDoc", resourceCulture);
        public static string MsgDocAccepted => ResourceManager.GetString("MsgDocAccepted", resourceCulture);
        public static string MsgDocAcceptedCaps => ResourceManager.GetString("MsgDocAcceptedCaps", resourceCulture);
        public static string MsgDocBloced => ResourceManager.GetString("MsgDocBloced", resourceCulture);
        public static string MsgDocDelivered => ResourceManager.GetString("MsgDocDelivered", resourceCulture);
        public static string MsgDocNotForUs => ResourceManager.GetString("MsgDocNotForUs", resourceCulture);
        public static string MsgDocRejected => ResourceManager.GetString("MsgDocRejected", resourceCulture);
        public static string MsgDocRejectedCaps => ResourceManager.GetString("MsgDocRejectedCaps", resourceCulture);
        public static string MsgDocTypeCannotBe => ResourceManager.GetString("MsgDocTypeCannotBe", resourceCulture);
        public static string MsgDocTypeCannotBeSameTime => ResourceManager.GetString("MsgDocTypeCannotBeSameTime", resourceCulture);
        public static string MsgDocresult => ResourceManager.GetString("MsgDocresult", resourceCulture);
        public static string MsgDrfo => ResourceManager.GetString("MsgDrfo", resourceCulture);
        public static string MsgDwnloadCodeFromAddrErr => ResourceManager.GetString("MsgDwnloadCodeFromAddrErr", resourceCulture);
        public static string MsgEncryptedOn => ResourceManager.GetString("MsgEncryptedOn", resourceCulture);
        public static string MsgEncryptedOnCert => ResourceManager.GetString("MsgEncryptedOnCert", resourceCulture);
        public static string MsgErrorNumber => ResourceManager.GetString("MsgErrorNumber", resourceCulture);
        public static string MsgFailureSignTimestamp => ResourceManager.GetString("MsgFailureSignTimestamp", resourceCulture);
        public static string MsgFieldMatchingMissing => ResourceManager.GetString("MsgFieldMatchingMissing", resourceCulture);
        public static string MsgFirstSignMultiside => ResourceManager.GetString("MsgFirstSignMultiside", resourceCulture);
        public static string MsgFldFileMissing => ResourceManager.GetString("MsgFldFileMissing", resourceCulture);
        public static string MsgFormNotFound => ResourceManager.GetString("MsgFormNotFound", resourceCulture);
        public static string MsgFunctionNotSupported => ResourceManager.GetString("MsgFunctionNotSupported", resourceCulture);
        public static string MsgGetDocTimestampError => ResourceManager.GetString("MsgGetDocTimestampError", resourceCulture);
        public static string MsgGetTimestampError => ResourceManager.GetString("MsgGetTimestampError", resourceCulture);
        public static string MsgGettingLinkErr => ResourceManager.GetString("MsgGettingLinkErr", resourceCulture);
        public static string MsgHashCodeMissing => ResourceManager.GetString("MsgHashCodeMissing", resourceCulture);
        public static string MsgHashNotSupported => ResourceManager.GetString("MsgHashNotSupported", resourceCulture);
        public static string MsgIn => ResourceManager.GetString("MsgIn", resourceCulture);
        public static string MsgIncomingError => ResourceManager.GetString("MsgIncomingError", resourceCulture);
        public static string MsgIncomingErrorInvalidBlock => ResourceManager.GetString("MsgIncomingErrorInvalidBlock", resourceCulture);
        public static string MsgIncorrectBuffFormat => ResourceManager.GetString("MsgIncorrectBuffFormat", resourceCulture);
        public static string MsgIncorrectPrivateKeyFormat => ResourceManager.GetString("MsgIncorrectPrivateKeyFormat", resourceCulture);
        public static string MsgIncorrectPrivateKeyPwd => ResourceManager.GetString("MsgIncorrectPrivateKeyPwd", resourceCulture);
        public static string MsgIncorrectQueryParam => ResourceManager.GetString("MsgIncorrectQueryParam", resourceCulture);
        public static string MsgInternalErr => ResourceManager.GetString("MsgInternalErr", resourceCulture);
        public static string MsgInvalidSign => ResourceManager.GetString("MsgInvalidSign", resourceCulture);
        public static string MsgKeystoreError => ResourceManager.GetString("MsgKeystoreError", resourceCulture);
        public static string MsgMaxPwdEnter => ResourceManager.GetString("MsgMaxPwdEnter", resourceCulture);
        public static string MsgMissingCertOrKey => ResourceManager.GetString("MsgMissingCertOrKey", resourceCulture);
        public static string MsgMissingElement => ResourceManager.GetString("MsgMissingElement", resourceCulture);
        public static string MsgMissingElementDECLARHEAD => ResourceManager.GetString("MsgMissingElementDECLARHEAD", resourceCulture);
        public static string MsgName => ResourceManager.GetString("MsgName", resourceCulture);
        public static string MsgNewReportable => ResourceManager.GetString("MsgNewReportable", resourceCulture);
        public static string MsgNoAccess => ResourceManager.GetString("MsgNoAccess", resourceCulture);
        public static string MsgNoBody => ResourceManager.GetString("MsgNoBody", resourceCulture);
        public static string MsgNoCert => ResourceManager.GetString("MsgNoCert", resourceCulture);
        public static string MsgNoCharcode => ResourceManager.GetString("MsgNoCharcode", resourceCulture);
        public static string MsgNoCryptoLibInit => ResourceManager.GetString("MsgNoCryptoLibInit", resourceCulture);
        public static string MsgNoDocContent => ResourceManager.GetString("MsgNoDocContent", resourceCulture);
        public static string MsgNoDocGuid => ResourceManager.GetString("MsgNoDocGuid", resourceCulture);
        public static string MsgNoDocName => ResourceManager.GetString("MsgNoDocName", resourceCulture);
        public static string MsgNoEMail => ResourceManager.GetString("MsgNoEMail", resourceCulture);
        public static string MsgNoEdrpou => ResourceManager.GetString("MsgNoEdrpou", resourceCulture);
        public static string MsgNoFileName => ResourceManager.GetString("MsgNoFileName", resourceCulture);
        public static string MsgNoKeyId => ResourceManager.GetString("MsgNoKeyId", resourceCulture);
        public static string MsgNoKeys => ResourceManager.GetString("MsgNoKeys", resourceCulture);
        public static string MsgNoKvtBody => ResourceManager.GetString("MsgNoKvtBody", resourceCulture);
        public static string MsgNoMsgId => ResourceManager.GetString("MsgNoMsgId", resourceCulture);
        public static string MsgNoOwnerCert => ResourceManager.GetString("MsgNoOwnerCert", resourceCulture);
        public static string MsgNoRcvEdrpou => ResourceManager.GetString("MsgNoRcvEdrpou", resourceCulture);
        public static string MsgNoSndEdrpou => ResourceManager.GetString("MsgNoSndEdrpou", resourceCulture);
        public static string MsgNotDefinedDocType => ResourceManager.GetString("MsgNotDefinedDocType", resourceCulture);
        public static string MsgNotDefinedPrivateKeyID => ResourceManager.GetString("MsgNotDefinedPrivateKeyID", resourceCulture);
        public static string MsgPhoneVerifError => ResourceManager.GetString("MsgPhoneVerifError", resourceCulture);
        public static string MsgPrivateKeyNotRegistred => ResourceManager.GetString("MsgPrivateKeyNotRegistred", resourceCulture);
        public static string MsgPwdEnterCancel => ResourceManager.GetString("MsgPwdEnterCancel", resourceCulture);
        public static string MsgReasonForRefusalCaps => ResourceManager.GetString("MsgReasonForRefusalCaps", resourceCulture);
        public static string MsgRecipient => ResourceManager.GetString("MsgRecipient", resourceCulture);
        public static string MsgReportable => ResourceManager.GetString("MsgReportable", resourceCulture);
        public static string MsgRequestEncodingError => ResourceManager.GetString("MsgRequestEncodingError", resourceCulture);
        public static string MsgRequestNotregistered => ResourceManager.GetString("MsgRequestNotregistered", resourceCulture);
        public static string MsgRequestProcessed => ResourceManager.GetString("MsgRequestProcessed", resourceCulture);
        public static string MsgRequisitesIncorrect => ResourceManager.GetString("MsgRequisitesIncorrect", resourceCulture);
        public static string MsgRequisitesNotFound => ResourceManager.GetString("MsgRequisitesNotFound", resourceCulture);
        public static string MsgResponceParsingError => ResourceManager.GetString("MsgResponceParsingError", resourceCulture);
        public static string MsgRootCertCzoFaultCheckOscp => ResourceManager.GetString("MsgRootCertCzoFaultCheckOscp", resourceCulture);
        public static string MsgRootCertCzoNotFound => ResourceManager.GetString("MsgRootCertCzoNotFound", resourceCulture);
        public static string MsgRootCertFaultCheckConnectOscp => ResourceManager.GetString("MsgRootCertFaultCheckConnectOscp", resourceCulture);
        public static string MsgRootCertNotFound => ResourceManager.GetString("MsgRootCertNotFound", resourceCulture);
        public static string MsgSelctedTestSsl => ResourceManager.GetString("MsgSelctedTestSsl", resourceCulture);
        public static string MsgSender => ResourceManager.GetString("MsgSender", resourceCulture);
        public static string MsgSendingRespResult => ResourceManager.GetString("MsgSendingRespResult", resourceCulture);
        public static string MsgServerCallingErr => ResourceManager.GetString("MsgServerCallingErr", resourceCulture);
        public static string MsgServerError => ResourceManager.GetString("MsgServerError", resourceCulture);
        public static string MsgServerRespEmpty => ResourceManager.GetString("MsgServerRespEmpty", resourceCulture);
        public static string MsgServerRespErr => ResourceManager.GetString("MsgServerRespErr", resourceCulture);
        public static string MsgServerRespError => ResourceManager.GetString("MsgServerRespError", resourceCulture);
        public static string MsgShellEncodingError => ResourceManager.GetString("MsgShellEncodingError", resourceCulture);
        public static string MsgSuccessfully => ResourceManager.GetString("MsgSuccessfully", resourceCulture);
        public static string MsgTimeStampNotMatch => ResourceManager.GetString("MsgTimeStampNotMatch", resourceCulture);
        public static string MsgTockenError => ResourceManager.GetString("MsgTockenError", resourceCulture);
        public static string MsgTockenNotPresentError => ResourceManager.GetString("MsgTockenNotPresentError", resourceCulture);
        public static string MsgTtnEnvMissing => ResourceManager.GetString("MsgTtnEnvMissing", resourceCulture);
        public static string MsgTtnParsingErr => ResourceManager.GetString("MsgTtnParsingErr", resourceCulture);
        public static string MsgTtnStateMissing => ResourceManager.GetString("MsgTtnStateMissing", resourceCulture);
        public static string MsgType => ResourceManager.GetString("MsgType", resourceCulture);
        public static string MsgUnableCloudKeyAccess => ResourceManager.GetString("MsgUnableCloudKeyAccess", resourceCulture);
        public static string MsgUnableGetCertInfo => ResourceManager.GetString("MsgUnableGetCertInfo", resourceCulture);
        public static string MsgUnknownTtnCode => ResourceManager.GetString("MsgUnknownTtnCode", resourceCulture);
        public static string MsgUnknownTtnFormat => ResourceManager.GetString("MsgUnknownTtnFormat", resourceCulture);
        public static string MsgUnpackingError => ResourceManager.GetString("MsgUnpackingError", resourceCulture);
        public static string MsgUser => ResourceManager.GetString("MsgUser", resourceCulture);
        public static string MsgWaitForUserConfirm => ResourceManager.GetString("MsgWaitForUserConfirm", resourceCulture);
        public static string MsgWarningUsingTestSsl => ResourceManager.GetString("MsgWarningUsingTestSsl", resourceCulture);
        public static string MsgXmlDescrMissing => ResourceManager.GetString("MsgXmlDescrMissing", resourceCulture);
        public static string MsgXmlShemaMissing => ResourceManager.GetString("MsgXmlShemaMissing", resourceCulture);
        public static string MsgZipFileDescrMissing => ResourceManager.GetString("MsgZipFileDescrMissing", resourceCulture);
        public static string NoCert => ResourceManager.GetString("NoCert", resourceCulture);
        public static string NoEdrpou => ResourceManager.GetString("NoEdrpou", resourceCulture);
        public static string NoTokens => ResourceManager.GetString("NoTokens", resourceCulture);
        public static string PtnKvtADefaultru => ResourceManager.GetString("PtnKvtADefaultru", resourceCulture);
        public static string PtnKvtADefaultuk => ResourceManager.GetString("PtnKvtADefaultuk", resourceCulture);
        public static string PtnKvtAru => ResourceManager.GetString("PtnKvtAru", resourceCulture);
        public static string PtnKvtAuk => ResourceManager.GetString("PtnKvtAuk", resourceCulture);
        public static string PtnKvtDru => ResourceManager.GetString("PtnKvtDru", resourceCulture);
        public static string PtnKvtDuk => ResourceManager.GetString("PtnKvtDuk", resourceCulture);
        public static string PtnKvtRDefaultru => ResourceManager.GetString("PtnKvtRDefaultru", resourceCulture);
        public static string PtnKvtRDefaultuk => ResourceManager.GetString("PtnKvtRDefaultuk", resourceCulture);
        public static string PtnKvtRevokedDefaultru => ResourceManager.GetString("PtnKvtRevokedDefaultru", resourceCulture);
        public static string PtnKvtRevokedDefaultuk => ResourceManager.GetString("PtnKvtRevokedDefaultuk", resourceCulture);
        public static string PtnKvtRevokedru => ResourceManager.GetString("PtnKvtRevokedru", resourceCulture);
        public static string PtnKvtRevokeduk => ResourceManager.GetString("PtnKvtRevokeduk", resourceCulture);
        public static string PtnKvtRru => ResourceManager.GetString("PtnKvtRru", resourceCulture);
        public static string PtnKvtRuk => ResourceManager.GetString("PtnKvtRuk", resourceCulture);
    }
}
