/*
 * Logging contract with level, directory, prefix and file-count settings. It also has enter and
 * leave, error, trace and exception helpers, plus Start, Stop and Flush controls.
 */
using System;
using System.Net;

namespace LibEdi
{
	/// <summary>
	/// Values run from 0 to 5 in declaration order, so INFO is numerically below ERROR and WARNING.
	/// </summary>
	public enum EdiLogLevel
	{
		OFF,
		INFO,
		ERROR,
		WARNING,
		DEBUG,
		TRACE
	};


	public interface IEdiLogger
	{
		EdiLogLevel     LogLevel  { get; set; }
		string          LogDir    { get; set; }
		string          LogPrefix { get; set; }
		int?            MaxFiles  { get; set; }
		bool            DecryptDisable { get; set; }

		void Write(EdiLogLevel level, string msg, params object[] args);

		void LogEnter(string method);
		void LogLeave(string method);
		/// <summary>
		/// Takes the value being returned and yields a T, so a call can sit inside a return
		/// statement.
		/// </summary>
		T    LogLeave<T>(string method, T ret);
    void LogException(string method, Exception e);
    void LogWebException(string method, WebException e);
    void LogError(string method, string s);
    void LogError(string s);
    void LogTrace(string method, string s);
    void LogTrace(string method, string s, params object[] args);

    void Flush();
		void Start();
		void Stop();

	}
}
