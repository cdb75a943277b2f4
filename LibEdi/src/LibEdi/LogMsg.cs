namespace LibEdi
{
	/// <summary>Format strings of the log lines that EdiLoggerImpl writes.</summary>
	internal static class LogMsg
	{
		public const string MethodEnter = "-> {0}";
		public const string MethodLeaveVoid = "<- {0}";
		public const string MethodLeave = "<- {0}: {1}";
		public const string MethodTrace = "{0}";
		public const string Exception = "{0}";
		public const string WebException = "{0}";
	}
}
