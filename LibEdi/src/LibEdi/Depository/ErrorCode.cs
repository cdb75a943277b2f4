/*
 * Depository status codes; Success aliases Ok at zero, so a check against either name matches the
 * same value.
 */
namespace LibEdi.Depository
{
	public enum ErrorCode
	{
		Ok = 0,
		Success = Ok,
		RequestProcessing = 1,
		WaitingForUserConfirmation = 2,
		CrytographyError = 3,
		RequestNotFound = 4,
		DataValidationError = 5,
		InvalidQueryParameter = 6,
		AccessNotGranted = 7,
		CertificateNotFound = 8,
		PrivateKeyNotFound = 9,
		InvalidPrivateKeyPassword = 10,
		InvalidPasswordAttemptsExceeded = 11
	}
}
