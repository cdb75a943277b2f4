namespace LibEdi
{
	/// <summary>Result codes of the cloud-key signing calls (TORVITO), in the crypto library's numbering.</summary>
	public static class UAError
	{
		public enum Result
		{
			OK = 0,
		}

		public enum TORVITOError
		{
			TORVITO_ERROR = 0x30001,
			TORVITO_KEY_NOT_FOUND = 0x30002,
			TORVITO_EDS_FILE_NO_LOCATED_IN_STORAGE = 0x30003,
		}
	}
}
