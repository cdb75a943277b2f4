/*
 * Turns an ErrorCode into its user-facing text through an extension method, so callers can write
 * code.ErrorMessage(). Ok maps to a fixed literal, and the other listed codes map to strings held
 * in Msg.
 */
namespace LibEdi.Depository
{
    public static class ErrorHelper
    {
        public static string? ErrorMessage(this ErrorCode code)
        {
            switch (code)
            {
                case ErrorCode.Ok: return "Ok";
                case ErrorCode.RequestProcessing: return Msg.MsgRequestProcessed;
                case ErrorCode.WaitingForUserConfirmation: return Msg.MsgWaitForUserConfirm;
                case ErrorCode.CrytographyError: return Msg.MsgCryptoError;
                case ErrorCode.RequestNotFound: return Msg.MsgRequestNotregistered;
                case ErrorCode.DataValidationError: return Msg.MsgDataValidationErr;
                case ErrorCode.InvalidQueryParameter: return Msg.MsgIncorrectQueryParam;
                case ErrorCode.AccessNotGranted: return Msg.MsgNoAccess;
                case ErrorCode.CertificateNotFound: return Msg.MsgCertNotRegistered;
                case ErrorCode.PrivateKeyNotFound: return Msg.MsgPrivateKeyNotRegistred;
                case ErrorCode.InvalidPrivateKeyPassword: return Msg.MsgIncorrectPrivateKeyPwd;
                case ErrorCode.InvalidPasswordAttemptsExceeded: return Msg.MsgMaxPwdEnter;
                // Any code without a case here yields null, including a value cast from an unknown
                // integer, so callers must handle a missing message.
                default: return null;
            }    
        }
    }
}
