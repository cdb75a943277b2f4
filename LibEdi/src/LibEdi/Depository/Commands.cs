/*
 * Depository command codes; three requests each pair with a Result code one higher.
 */
namespace LibEdi.Depository
{
	public enum Commands
	{
		ServerState = 0,

		GetEncryptCert = 1,

		GenerateKeys = 2,

		GenerateKeysResult = 3,

		ChangeKeysPassword = 4,

		ChangeKeysPasswordResult = 5,

		DoOperations = 6,

		DoOperationsResult = 7
	}
}
