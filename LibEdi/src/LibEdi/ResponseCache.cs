using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Edi.Models;

namespace LibEdi
{
	/// <summary>
	/// Timestamps got for signing, kept for a few minutes so that the same data signed again (or
	/// a retry) does not ask the timestamp server again.
	/// </summary>
	public static class TSPResponseCache
	{
		public enum TSPMethod
		{
			/// <summary>Timestamp token over the content (index -1).</summary>
			Content,
			/// <summary>The container with a timestamp added to the signature at index.</summary>
			Signature,
			/// <summary>As Signature, for a signature just made.</summary>
			NewSignature,
			/// <summary>A signed file of the older format with its timestamp added.</summary>
			File
		}

		static readonly TimeSpan cLifeTime = TimeSpan.FromMinutes(5);
		static readonly Dictionary<string, Tuple<DateTime, byte[]>> _Cache = new Dictionary<string, Tuple<DateTime, byte[]>>();

		/// <summary>
		/// Returns the library result. use tells the caller whether the result counts: true on
		/// success, and on a failure when required is set; false for a failure that signing may
		/// pass over.
		/// </summary>
		public static int Get(long userId, byte[] data, byte[] cert, bool required, int index, TSPMethod method, out byte[] result, out bool use)
		{
			string key;
			using (var sha = SHA256.Create())
				key = userId + "/" + method + "/" + index + "/" + Convert.ToBase64String(sha.ComputeHash(data));
			lock (_Cache)
			{
				Tuple<DateTime, byte[]> item;
				if (_Cache.TryGetValue(key, out item) && DateTime.Now - item.Item1 < cLifeTime)
				{
					result = item.Item2;
					use = true;
					return 0;
				}
			}

			int res;
			string host, hostUrl;
			int wsa;
			switch (method)
			{
				case TSPMethod.Content:
					res = UniCryptWrapper.CadesGetContentTS(userId, data, cert, out result, out hostUrl, out host, out wsa);
					break;
				case TSPMethod.File:
					res = UniCryptWrapper.UA1_AddTimestamp(userId, data, cert, out result, out wsa, out host, out hostUrl);
					break;
				default:
					TTSSrvErrCdBits srvResp;
					res = UniCryptWrapper.Timestamp_MakeP(userId, UniCryptWrapper.NmrDefaultCryptLib, data, out result, out srvResp, out wsa, 5, true, index, cert, out host, out hostUrl);
					break;
			}

			use = res == 0 || required;
			if (res == 0)
			{
				lock (_Cache)
					_Cache[key] = Tuple.Create(DateTime.Now, result);
			}
			return res;
		}
	}

	/// <summary>
	/// OCSP answers for certificates, kept for a few minutes per certificate.
	/// </summary>
	public static class OCSPResponseCache
	{
		static readonly TimeSpan cLifeTime = TimeSpan.FromMinutes(5);
		static readonly Dictionary<string, Tuple<DateTime, OcspCertInfo, byte[]>> _Cache = new Dictionary<string, Tuple<DateTime, OcspCertInfo, byte[]>>();

		/// <summary>
		/// Returns 0 with the status and the raw response; 3 when the certificate is revoked. A
		/// certificate naming no OCSP address gives 0 with DisableOCSP set. With required unset a
		/// failed request gives 0 with DisableOCSP set as well.
		/// </summary>
		public static int Get(long userId, byte[] cert, bool required, out OcspCertInfo info, out byte[] ocspResponse)
		{
			var key = Convert.ToBase64String(cert);
			lock (_Cache)
			{
				Tuple<DateTime, OcspCertInfo, byte[]> item;
				if (_Cache.TryGetValue(key, out item) && DateTime.Now - item.Item1 < cLifeTime)
				{
					info = item.Item2;
					ocspResponse = item.Item3;
					return info.Status == OcspCertStatus.Revoked ? 3 : 0;
				}
			}

			int wsa;
			var res = UniCryptWrapper.OCSP_Get(userId, cert, out info, out ocspResponse, out wsa);
			if (res != 0)
			{
				if (required)
					return res;
				info = new OcspCertInfo { DisableOCSP = true };
				return 0;
			}
			if (ocspResponse == null)
				info.DisableOCSP = true;
			lock (_Cache)
				_Cache[key] = Tuple.Create(DateTime.Now, info, ocspResponse);
			return info.Status == OcspCertStatus.Revoked ? 3 : 0;
		}
	}
}
