/*
 * Keeps an in-memory map from subject key identifier to certificate bytes for the files in
 * Cfg.CrtRoot, and checks a certificate against the issuer found there. Reload builds a fresh map
 * and swaps it in whole. Verify looks up by the certificate's authority key identifier and so sees
 * either the old set or the new one. Until Reload has succeeded, Verify finds no issuer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LibEdi.Service.Models
{
	public static class CertsRootCache
	{
		static Dictionary<string, byte[]> _Certs = new Dictionary<string, byte[]>();

		public static void Reload()
		{
			// If the certificate-info function is not available, the current cache is left
			// untouched.
			if (UniCryptWrapper.UCLCTX_GetCertInfo == null) return;

			try
			{
				var certs = new Dictionary<string, byte[]>();

				string[] files = Directory.GetFiles(Cfg.CrtRoot);
				foreach (var file in files)
				{
					try
					{
						byte[] dataBlob;
						using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
						{
							dataBlob = new byte[fs.Length];
							fs.Read(dataBlob, 0, dataBlob.Length);
						}


						// A file that fails parsing is skipped. A second file with an already-seen
						// subject key identifier makes Add throw; the inner catch logs it and
						// skips the file, and the first entry stays.
						if (UniCryptWrapper.UCLCTX_GetCertInfo(dataBlob, dataBlob.Length, out UAExtCertInfo info) == 0)
							certs.Add(info.subjectKeyIdentifier, dataBlob);
					}
					catch (Exception e)
					{
						EdiLogger.LogError("CertsRootCache", Msg.MsgCertProcesingError + file);
						EdiLogger.LogException("CertsRootCache", e);
					}
				}

				Interlocked.Exchange(ref _Certs, certs);
			}
			catch (Exception e)
			{
				EdiLogger.LogException("CertsRootCache", e);
			}
		}


		public static int Verify(byte[] cert)
		{
			UAExtCertInfo info = default(UAExtCertInfo);
			// A null certificate yields 3, the same result returned when no issuer is found.
			var res = cert != null ? UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out info) : 3;
			if (res != 0)
			{
				EdiLogger.LogError("CertsRootCache", Msg.MsgCertFailedCertInfo + ((CryptErrors)res).ToString());
				return res;
			}

			if (_Certs.TryGetValue(info.authorityKeyIdentifier, out byte[] issuerCert))
			{
				res = UniCryptWrapper.UCLCTX_CheckSignatureCertificate(cert, cert.Length, issuerCert, issuerCert.Length);
				if (res != 0)
				{
					EdiLogger.LogError("CertsRootCache", Msg.MsgCertverifError + ((CryptErrors)res).ToString());
					return res;
				}
			}
			else
			{
				EdiLogger.LogError("CertsRootCache", Msg.MsgCertNoIssuerFound);
				return 3;
			}

			return 0;
		}
	}
}
