using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Edi.Models.Xchg;
using LibEdi;

namespace Edi.Models
{
	/// <summary>
	/// Certificates of the service: finding the certificates of given keys, loading a taxpayer's
	/// certificates from the certificate service and publishing one there, and the SSL certificate check.
	/// </summary>
	public static class Cert
	{
		public enum CheckSslResult
		{
			Ok,
			NotFound,
			Invalid,
			/// <summary>The file is the test certificate that the install puts in ssl.pfx (self-signed).</summary>
			HasTestSslPfxInSsl,
		}

		public static CheckSslResult CheckSslCert(string fileName, string password)
		{
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
				return CheckSslResult.NotFound;
			try
			{
				using (var cert = new X509Certificate2(fileName, password ?? string.Empty))
				{
					if (string.Equals(Path.GetFileName(fileName), "ssl.pfx", StringComparison.OrdinalIgnoreCase) && cert.Subject == cert.Issuer)
						return CheckSslResult.HasTestSslPfxInSsl;
					return CheckSslResult.Ok;
				}
			}
			catch (Exception)
			{
				return CheckSslResult.Invalid;
			}
		}

		/// <summary>
		/// The certificates that belong to the given keys (files or tokens): those of the local
		/// certificate store and, when a taxpayer code is given, those the certificate service has for it.
		/// </summary>
		public static SelectCertResp SelectCert(MeCallCtx mc, SelectCertReq req)
		{
			var ret = new SelectCertResp { Info = new List<CertInfoItem>() };
			var certs = new List<byte[]>();
			if (Directory.Exists(Cfg.CertStorage))
				foreach (var f in Directory.GetFiles(Cfg.CertStorage))
					certs.Add(File.ReadAllBytes(f));
			if (!string.IsNullOrEmpty(req.Edrpou))
			{
				LoadCertFromInternet(req.Edrpou, out var loaded);
				if (loaded != null)
					certs.AddRange(loaded);
			}

			foreach (var cert in certs)
			{
				if (UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo info) != 0)
					continue;
				if ((req.ForSign && !Crypto.IsSertForSign(info)) || (req.ForCrypt && !Crypto.IsSertForCrypt(info)))
					continue;
				if (!string.IsNullOrEmpty(req.DRFO) && info.DRFO != req.DRFO)
					continue;
				if (!req.Old && info.GetDateEnd < DateTime.Today)
					continue;
				if (req.Keys != null)
					foreach (var key in req.Keys.Where(k => UniCryptWrapper.CheckSKMatchCert(k, cert, req.Password) == 0))
						ret.Info.Add(new CertInfoItem { Cert = cert, Key = key, CertInfo = info });
				if (req.Tokens != null && req.Tokens.Any(t => UniCryptWrapper.CheckSKMatchCert(t.ToUADongleId(), cert, CryptoTokenId.MakePass(t, req.Password)) == 0))
					ret.Info.Add(new CertInfoItem { Cert = cert, CertInfo = info });
			}
			ret.Code = Errors.OK;
			return ret;
		}

		/// <summary>Where set (the client), certificates are loaded and published through it instead of the certificate service.</summary>
		public static ICertProxy CertProxy { get; set; }

		/// <summary>
		/// The certificates the certificate service holds for a taxpayer code: the list address gives
		/// their file names, one a line, and the load address gives each file.
		/// </summary>
		public static void LoadCertFromInternet(string edrpou, out List<byte[]> certs)
		{
			if (CertProxy != null)
			{
				CertProxy.LoadCertFromInternet(edrpou, out certs);
				return;
			}
			certs = new List<byte[]>();
			using (var wc = new ServiceWebClient())
			{
				string list = null;
				WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Cfg.ExternalApi.CertUakeyList, () => list = wc.DownloadString(Cfg.ExternalApi.CertUakeyList + Uri.EscapeDataString(edrpou)));
				foreach (var name in (list ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					byte[] data = null;
					WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Cfg.ExternalApi.CertUakeyLoad, () => data = wc.DownloadData(Cfg.ExternalApi.CertUakeyLoad + Uri.EscapeDataString(name.Trim())));
					if (data != null && data.Length > 0)
						certs.Add(data);
				}
			}
		}

		/// <summary>Publishes a certificate to the certificate service.</summary>
		public static void UploadCertToInternet(byte[] cert)
		{
			if (CertProxy != null)
			{
				CertProxy.UploadCertToInternet(cert);
				return;
			}
			using (var wc = new ServiceWebClient())
				WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Cfg.ExternalApi.CertMivenoUpload, () => { wc.UploadData(Cfg.ExternalApi.CertMivenoUpload, cert); });
		}

		/// <summary>Whether the certificate is in force today, and, where asked, whether it may sign or encrypt.</summary>
		public static bool IsCertValid(UAExtCertInfo info, bool forSign, bool forCrypt, bool checkDates)
		{
			if (checkDates && (info.GetDateBeg > DateTime.Now || info.GetDateEnd < DateTime.Today))
				return false;
			if (forSign && !Crypto.IsSertForSign(info))
				return false;
			if (forCrypt && !Crypto.IsSertForCrypt(info))
				return false;
			return true;
		}
	}
}
