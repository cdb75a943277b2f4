// Stand-in for the cloud-key services (crypt@smartIdUrl, crypt@valrerelOfficeApiUrl in
// edi.exe.config), which can't be had here: a sign-in service that keeps no cloud keys. Every
// smart-id command is answered in the service's JSON form with AccessNotGranted; the office
// API refuses with HTTP 403.
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.X509;

namespace CaServer
{
	static class CloudKey
	{
		public const string SmartIdPath = "/smartid";
		public const string OfficePath = "/office";

		public static bool Handles(string path)
		{
			return path.StartsWith(SmartIdPath) || path.StartsWith(OfficePath);
		}

		/// <summary>
		/// The answer body and its type, or null for a refusal by HTTP status.
		/// </summary>
		public static byte[] Answer(string path, string contentEncoding, byte[] body, X509Certificate caCert, out string type)
		{
			type = "application/json";
			if (!path.StartsWith(SmartIdPath))
				return null;
			if (contentEncoding == "gzip")
				using (var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
				using (var ms = new MemoryStream())
				{
					gz.CopyTo(ms);
					body = ms.ToArray();
				}
			var command = Regex.Match(Encoding.UTF8.GetString(body), "\"Command\"\\s*:\\s*\"(\\w+)\"").Groups[1].Value;
			return Encoding.UTF8.GetBytes("{\"ErrorCode\":\"AccessNotGranted\",\"ErrorMessage\":\"No cloud keys are kept here (" + command + ")\"}");
		}
	}
}
