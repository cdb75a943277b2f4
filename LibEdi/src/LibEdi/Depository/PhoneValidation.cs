/*
 * Request bodies for sending a one-time code to a phone and then checking that code.
 */
namespace LibEdi.Depository
{
    public class PhoneValidationSendCodeReq
    {
        public string? Phone { get; set; }
    }

    public class PhoneValidationCheckCodeReq
    {
        public string? Phone { get; set; }
        public string? OTP { get; set; }
    }
}
