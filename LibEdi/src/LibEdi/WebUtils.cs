/*
 * Sets a versioned user agent on HTTP requests and leaves other request types unchanged.
 */
using System.Net;
using System.Reflection;

namespace LibEdi
{
	public class WebUtils
	{
		public static void SetUserAgent(WebRequest req)
		{
			if (req is HttpWebRequest webrequest)
			{
				var version = typeof(WebUtils).Assembly.GetName().Version;

				// Minor and revision numbers are ignored, so version 2.1.45 appends 2045 after the
				// prefix.
				webrequest.UserAgent = "APIPTAH" + version.Major + version.Build.ToString().PadLeft(3, '0');
			}
		}
	}
}
