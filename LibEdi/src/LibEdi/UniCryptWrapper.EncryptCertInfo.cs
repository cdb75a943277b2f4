/*
 * Wraps a native crypto library to encrypt data for one or more recipient certificates, decrypt
 * it, check that a private key matches a certificate, read certificate fields, query OCSP status
 * and classify buffers by their leading bytes. The public encrypt, decrypt and key-check methods
 * first pick a route from the UADongleId token: TORVITO smart signing, a remote server token, a
 * depository, or a local dongle. A dongle key is connected before the private worker runs and
 * disconnected in a finally block after it. Most native calls run twice: a first call with a null
 * output buffer reports the needed length, a second fills a buffer of that size, and the array is
 * then trimmed to the final length. Unmanaged memory allocated for recipient records and
 * certificate lists is freed before the methods return normally.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Edi.Models;

namespace LibEdi
{
	public static partial class UniCryptWrapper
	{
		#region Crypt APIs для КЕП в форматі CADES

		//функции для расширенного формата депозитария
		public static int Crypt_MULTI_EncryptStream(
			byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf,
			string Pwd, out byte[] OutBuf, bool cadesCrypt)
		{
			// The literal 0 binds to the private int keyTag overload, so no token routing happens
			// and the key comes from SKBuf alone.
			return Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, 0, Pwd, out OutBuf, cadesCrypt);
		}

		/// <summary>
		/// Routes encryption by token kind, checked in this order: TORVITO smart sign, remote slot
		/// when ServerToken is set, depository, then a local dongle. With a null token it falls
		/// through to the native worker with SKBuf and key tag 0.
		/// </summary>
		public static int Crypt_MULTI_EncryptStream(
			byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf,
			UADongleId token, string Pwd, out byte[] OutBuf, bool cadesCrypt)
		{
			CheckSkDonglePair(SKBuf, token);

			// Stays 0 unless a dongle key is connected; the worker passes it in the key-length
			// argument when SKBuf is null.
			var keyTag = 0;
			if (token != null)
			{
				if (token.TORVITOSmartSign)
				{
					return Edi.Models.TORVITO.Encrypt(-1L, InBuf, out OutBuf, RcpCerts, CertSignerBuf, Pwd, cadesCrypt);
				}

				if (token.RemoteSlot && ServerToken != null)
				{
					return ServerToken.Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, token, Pwd,
						out OutBuf,
						cadesCrypt);
				}

				if (token.IsDepository)
				{
					// Depository encryption always gets true for its last argument here, whatever
					// cadesCrypt holds.
					return UniCryptDepository.Encrypt(0, InBuf, CertSignerBuf, Pwd,
						RcpCerts, out OutBuf, true);
				}
				if (Dongles_UseConnectKey(token))
				{
					var result = Dongles_ConnectKey(token, Pwd, out keyTag);
					if (result != (int)UniLibDCRes.UCLD_OK)
					{
						OutBuf = null;
						return result;
					}
				}
				try
				{
					// Clearing SKBuf makes the worker send keyTag in place of a key length, so the
					// connected token key is used rather than any key buffer passed in.
					SKBuf = null;
					return Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, keyTag, Pwd, out OutBuf, cadesCrypt);
				}
				finally
				{
					// Disconnect runs even if encryption throws; it tests Dongles_UseConnectKey
					// again so it matches the branch that connected.
					if (Dongles_UseConnectKey(token))
					{
						Dongles_DisconnectKey(keyTag);
					}
				}
			}

			return Crypt_MULTI_EncryptStream(InBuf, RcpCerts, CertSignerBuf, SKBuf, keyTag, Pwd, out OutBuf, cadesCrypt);
		}

		private static int Crypt_MULTI_EncryptStream(
			byte[] InBuf, List<byte[]> RcpCerts, byte[] CertSignerBuf, byte[] SKBuf, int keyTag,
			string Pwd, out byte[] OutBuf, bool cadesCrypt)
		{
			int buflen = 0;
			int DLLerr;

			cadesCrypt = true;

			OutBuf = null;

			// Each recipient certificate is copied to unmanaged memory because the native call
			// takes pointer and length records; e.g. three certificates give three UARecord
			// entries, each freed in the loop after the native passes.
			UARecord[] RcpsCertInfo = new UARecord[RcpCerts.Count];
			for (var rindex = 0; rindex < RcpCerts.Count; rindex++)
			{
				RcpsCertInfo[rindex].data = Marshal.AllocHGlobal(RcpCerts[rindex].Length);
				Marshal.Copy(RcpCerts[rindex], 0, RcpsCertInfo[rindex].data, RcpCerts[rindex].Length);
				RcpsCertInfo[rindex].datalen = RcpCerts[rindex].Length;
			}

			// First pass with a null output buffer only fills buflen with the required size; when
			// SKBuf is null the length argument carries keyTag.
			DLLerr = TranslateError(UCLCTX_EncryptDataForRecipients(InBuf, InBuf.Length, CertSignerBuf, CertSignerBuf.Length,
					SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, RcpsCertInfo, RcpsCertInfo.Length, null, ref buflen));
			if (DLLerr == (int) UniLibDCRes.UCLD_OK)
			{
				OutBuf = new byte[buflen];
				DLLerr = TranslateError(UCLCTX_EncryptDataForRecipients(InBuf, InBuf.Length, CertSignerBuf, CertSignerBuf.Length,
						SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, RcpsCertInfo, RcpsCertInfo.Length, OutBuf, ref buflen));
			}

			// Recipient buffers are released after both native passes, since both read the
			// records, and before the error check so failures release them too.
			for (var rindex = 0; rindex < RcpCerts.Count; rindex++)
			{
				Marshal.FreeHGlobal(RcpsCertInfo[rindex].data);
			}

			if (DLLerr != (int) UniLibDCRes.UCLD_OK)
			{
				TraceErrorMessage(DLLerr, CertSignerBuf);
				return DLLerr;
			}

			// The second pass may report fewer bytes than the first estimate, so the array is
			// trimmed; e.g. an estimate of 4096 and a result of 4000 leaves 4000 bytes.
			if (OutBuf.Length != buflen)
			{
				Array.Resize(ref OutBuf, buflen);
			}
			return DLLerr;
		}
		#endregion

		/// <summary>
		/// Encrypts for one recipient. Depository requests go to UniCryptDepository with the
		/// receiver wrapped in a one-item list, CADES requests use the recipients API, and the
		/// other path uses UCLDUA1_Encrypt with the sender certificate.
		/// </summary>
		private static unsafe int CryptEncrypt(byte[] InBuf, out byte[] OutBuf,
			byte[] RcvCertBuf, byte[] SenderCertBuf, byte[] SenderSKBuf, int keyTag,
			string SenderPwd, bool cadesCrypt, bool isDepository)
		{
			int DLLerr;
			int buflen = 0;
			OutBuf = null;

			if (isDepository)
			{
				return UniCryptDepository.Encrypt(-1, InBuf, SenderCertBuf, SenderPwd,
					new List<byte[]> {RcvCertBuf},
					out OutBuf, cadesCrypt);
			}

			if (cadesCrypt)
			{
				UARecord[] RcpsCertInfo;

				// The receiver certificate is pinned so its address can go straight into the
				// record without an unmanaged copy; taking element 0 needs a non-empty array. Both
				// native passes stay inside the fixed block because the pointer is valid only
				// there.
				fixed (byte* rcvcrt = &RcvCertBuf[0])
				{
					RcpsCertInfo = new UARecord[1];
					RcpsCertInfo[0].data = (IntPtr)rcvcrt;
					RcpsCertInfo[0].datalen = RcvCertBuf.Length;
					DLLerr = TranslateError(UCLCTX_EncryptDataForRecipients(InBuf, InBuf.Length, SenderCertBuf,
						SenderCertBuf.Length,
						SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd,
						RcpsCertInfo, RcpsCertInfo.Length, null, ref buflen));
					if (DLLerr != (int) UniLibDCRes.UCLD_OK)
					{
						// выводим причину ошибки
						TraceErrorMessage(DLLerr, SenderCertBuf);
						return DLLerr;
					}

					OutBuf = new byte[buflen];
					DLLerr = TranslateError(UCLCTX_EncryptDataForRecipients(InBuf, InBuf.Length, SenderCertBuf,
						SenderCertBuf.Length,
						SenderSKBuf, SenderSKBuf == null ? keyTag : SenderSKBuf.Length, SenderPwd,
						RcpsCertInfo, RcpsCertInfo.Length, OutBuf, ref buflen));
				}

				if (DLLerr == (int) UniLibDCRes.UCLD_OK && OutBuf.Length != buflen)
				{
					Array.Resize(ref OutBuf, buflen);
				}
			}
			else
			{
				var retParams = new UAExtCertInfo();
				DLLerr = UCL_Cert_GetExtStructB(SenderCertBuf, out retParams);
				if (DLLerr == 0)
				{
					// With no key buffer, the sender certificate's subject key identifier as ASCII
					// bytes stands in for the key and keyTag for its length.
					var SenderKeyID = Encoding.ASCII.GetBytes(retParams.subjectKeyIdentifier);
					//try to get size of the output buffer
					DLLerr = TranslateError(UCLDUA1_Encrypt(InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length,
						(SenderSKBuf == null) ? SenderKeyID : SenderSKBuf, (SenderSKBuf == null) ? keyTag : SenderSKBuf.Length,
						SenderPwd, RcvCertBuf, RcvCertBuf.Length, null, ref buflen));

					if (DLLerr == (int)UniLibDCRes.UCLD_OK)
					{
						//encrypt data
						OutBuf = new byte[buflen];
						DLLerr = TranslateError(UCLDUA1_Encrypt(InBuf, InBuf.Length, SenderCertBuf, SenderCertBuf.Length,
							(SenderSKBuf == null)?SenderKeyID:SenderSKBuf, (SenderSKBuf == null)?keyTag:SenderSKBuf.Length,
							SenderPwd, RcvCertBuf, RcvCertBuf.Length, OutBuf, ref buflen));

						if (DLLerr == (int)UniLibDCRes.UCLD_OK)
						{
							if (OutBuf.Length != buflen)
							{
								Array.Resize<byte>(ref OutBuf, buflen);
							}
						}
					}
				}
			}

			// Every path that reaches here passes its final code, success included, to
			// TraceErrorMessage with the sender certificate.
			TraceErrorMessage(DLLerr, SenderCertBuf);

			return DLLerr;
		}

		/// <summary>
		/// Uses the same token routing as encryption. The depository and dongle branches pass a
		/// null key buffer, so the worker sends the certificate key identifier with either 0 or
		/// keyTag; the no-token branch uses SKBuf with key tag 0.
		/// </summary>
		public static int CryptDecrypt(byte[] InBuf, out byte[] OutBuf,
			byte[] certBuf, byte[] SKBuf, UADongleId token, string Pwd, byte[] senderCertBuf)
		{
			CheckSkDonglePair(SKBuf, token);

			int DLLerr;
			if (token != null)
			{
				if (token.TORVITOSmartSign)
				{
					// TORVITO decryption always gets a null sender certificate, so no sender chain
					// is supplied on this route.
					senderCertBuf = null;
					return Edi.Models.TORVITO.Decrypt(-1, InBuf, out OutBuf, certBuf, Pwd, senderCertBuf);
				}
				if (token.RemoteSlot && ServerToken != null)
				{
					return ServerToken.CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf,
						token, Pwd, senderCertBuf);
				}

				if (token.IsDepository)
				{
					return CryptDecrypt(InBuf, out OutBuf, certBuf, null, 0, Pwd,
						senderCertBuf, true);
				}

				int keyTag = 0;
				if (Dongles_UseConnectKey(token))
				{
					DLLerr = Dongles_ConnectKey(token, Pwd, out keyTag);
					if (DLLerr != (int)UniLibDCRes.UCLD_OK)
					{
						OutBuf = null;
						return DLLerr;
					}
				}

				try
				{
					DLLerr = CryptDecrypt(InBuf, out OutBuf, certBuf, null, keyTag, Pwd,
						senderCertBuf, false);
				}
				finally
				{
					if (Dongles_UseConnectKey(token))
					{
						Dongles_DisconnectKey(keyTag);
					}
				}
			}
			else
			{
				DLLerr = CryptDecrypt(InBuf, out OutBuf, certBuf, SKBuf, 0, Pwd,
					senderCertBuf, false);
			}

			return DLLerr;
		}

		private static int CryptDecrypt(byte[] InBuf, out byte[] OutBuf,
			byte[] certBuf, byte[] SKBuf, int keyTag, string Pwd, byte[] senderCertBuf, bool isDepository)
		{
			int DLLerr;
			int buflen = 0;
			UAExtCertInfo extCertInfo;

			// subjKeyID stays null when certBuf is null, and then a null SKBuf leaves the native
			// call with no key identifier at all.
			byte[] subjKeyID = null;
			if (certBuf != null)
			{
				DLLerr = UCL_Cert_GetExtStructB(certBuf, out extCertInfo);
				if (DLLerr != (int) UniLibDCRes.UCLD_OK)
				{
					OutBuf = null;
					return DLLerr;
				}
				subjKeyID = Encoding.ASCII.GetBytes(extCertInfo.subjectKeyIdentifier);
			}

			//добавляем цепочку сертификатов отправителя в буфер если это CADES BES
			if (Buffer_GetType(InBuf) == VALRERELBuffType.BUF_UNI_CRYPT && senderCertBuf != null)
			{
				// AddCertCrypt may replace the local InBuf reference, and every later step,
				// including the length passed to native calls, uses that result.
				AddCertCrypt(senderCertBuf, ref InBuf, InBuf.Length);
			}

			if (isDepository)
			{
				DLLerr = UniCryptDepository.Decrypt(-1, InBuf, Pwd, null,
					certBuf, out OutBuf, false);
				// buflen mirrors the returned array so the shared trim check below leaves it as
				// is.
				buflen = (OutBuf == null) ? 0 : OutBuf.Length;
			}
			else
			{
				//try to get size of the output buffer
				DLLerr = TranslateError(UCLDUA1_Decrypt(InBuf, InBuf.Length, (SKBuf == null) ? subjKeyID : SKBuf,
					(SKBuf == null) ? keyTag : SKBuf.Length, Pwd, certBuf, (certBuf == null) ? 0 : certBuf.Length,
					null, ref buflen));
				// UCLD_E_KEY_NO_CERT_TO_DECODE is handled like success: a buffer is still
				// allocated and filled, and that code is what the method returns if the second
				// pass also ends with it.
				switch (DLLerr)
				{
					case (int) UniLibDCRes.UCLD_OK:
					case (int) UniLibDCRes.UCLD_E_KEY_NO_CERT_TO_DECODE:
						//decrypt data
						OutBuf = new byte[buflen];
						DLLerr = TranslateError(UCLDUA1_Decrypt(InBuf, InBuf.Length,
							(SKBuf == null) ? subjKeyID : SKBuf, (SKBuf == null) ? keyTag : SKBuf.Length, Pwd, certBuf,
							(certBuf == null) ? 0 : certBuf.Length, OutBuf, ref buflen));
						break;
					default:
						OutBuf = null;
						TraceErrorMessage(DLLerr, senderCertBuf);
						return DLLerr;
				}
			}

			// Serves both routes: on success or the no-cert code the buffer is trimmed to buflen;
			// any other code nulls OutBuf and is traced.
			switch (DLLerr)
			{
				case (int) UniLibDCRes.UCLD_OK:
				case (int) UniLibDCRes.UCLD_E_KEY_NO_CERT_TO_DECODE:
					if (OutBuf.Length != buflen)
					{
						Array.Resize<byte>(ref OutBuf, buflen);
					}
					break;
				default:
					OutBuf = null;
					TraceErrorMessage(DLLerr, senderCertBuf);
					return DLLerr;
			}

			return DLLerr;
		}

		/// <summary>
		/// Splits a BUF_VALREREL_CERTCRYPT buffer into a 14-byte header whose bytes at offset 10
		/// hold the certificate length in machine byte order, then the certificate, then the
		/// payload. E.g. a 114-byte buffer with length 40 gives cert bytes 14 to 53, and buf
		/// becomes the remaining 60 bytes. On any error buf is left unchanged and cryptCert is
		/// null.
		/// </summary>
		public static int GetCryptCert(ref byte[] buf, out byte[] cryptCert)
		{
			const int headerSize = 14;
			if (Buffer_GetType(buf) != VALRERELBuffType.BUF_VALREREL_CERTCRYPT)
			{
				cryptCert = null;
				return (int)UniLibDCRes.UCLD_E_CERT_INVALID;
			}
			var buflen = buf.Length;
			if (headerSize > buflen)
			{
				cryptCert = null;
				return (int)UniLibDCRes.UCLD_E_CERT_READ_ERROR;
			}
			var cryptCertLen = BitConverter.ToInt32(buf, 10);
			// Rejects a negative length or one whose header plus certificate runs past the buffer.
			if (cryptCertLen < 0 || cryptCertLen + headerSize > buflen)
			{
				cryptCert = null;
				return (int)UniLibDCRes.UCLD_E_CERT_READ_ERROR;
			}
			cryptCert = new byte[cryptCertLen];
			Buffer.BlockCopy(buf, headerSize, cryptCert, 0, cryptCertLen);
			buflen -= cryptCertLen + headerSize;
			// Moves the payload to the front of the same array; the resize then drops the leftover
			// tail.
			Buffer.BlockCopy(buf, cryptCertLen + headerSize, buf, 0, buflen);
			Array.Resize(ref buf, buflen);
			return 0;
		}

		public static int GetCryptInfo(byte[] inBuf, out List<UACertInfo> infoLst)
		{
			List<UAExtCertInfo> lstEx;
			return GetCryptInfo(inBuf, out infoLst, out lstEx);
		}

		/// <summary>
		/// Tries the multi-recipient reader first; when it returns false its lists are empty and
		/// UCLD_Crypt_EnumRecipients is queried instead, again sizing first and filling second.
		/// </summary>
		public static int GetCryptInfo(byte[] inBuf, out List<UACertInfo> infoLst, out List<UAExtCertInfo> infoLstExt)
		{
			infoLst = new List<UACertInfo>();
			infoLstExt = new List<UAExtCertInfo>();
			if (GetMultiCryptInfo(_NmrDefaultCryptLib, inBuf, out infoLst, out infoLstExt))
			{
				return 0;
			}

			int retNum = 0;
			int DLLerr = _UCLD.UCLD_Crypt_EnumRecipients(_UniLib, inBuf, inBuf.Length, IntPtr.Zero, ref retNum);
			if (DLLerr != (int)UniLibDCRes.UCLD_OK)
			{
				return DLLerr;
			}

			// One block holds retNum records; e.g. two recipients get twice the marshalled
			// UAExtCertInfo size.
			var nBuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UAExtCertInfo)) * retNum);

			DLLerr = _UCLD.UCLD_Crypt_EnumRecipients(_UniLib, inBuf, inBuf.Length, nBuff, ref retNum);
			if (DLLerr != (int)UniLibDCRes.UCLD_OK)
			{
				Marshal.FreeHGlobal(nBuff);
				return DLLerr;
			}

			var nextPtr = nBuff;
			for (; 0 < retNum; retNum--)
			{
				var t = (UAExtCertInfo)Marshal.PtrToStructure(nextPtr, typeof(UAExtCertInfo));
				UACertInfo info = default(UACertInfo);
				info.IssuerSN = t.issuerID;
				// Serial is the trimmed subject key identifier, while SN holds the certificate
				// serial number.
				info.Serial = CertUtils.TrimPublicKeyId(t.subjectKeyIdentifier);
				info.SN = t.serialNumber;
				infoLst.Add(info);
				infoLstExt.Add(t);
				// The step between records is the marshalled UAExtCertInfo size minus the size of
				// a bool, and the next record is read at that offset.
				nextPtr = (IntPtr)((long)nextPtr + Marshal.SizeOf(typeof(UAExtCertInfo)) - Marshal.SizeOf(typeof(bool)));
			}
			Marshal.FreeHGlobal(nBuff);

			return DLLerr;
		}

		private static bool GetMultiCryptInfo(int Nmr, byte[] inBuf, out List<UACertInfo> retLst)
		{
			List<UAExtCertInfo> retLstEx;
			return GetMultiCryptInfo(Nmr, inBuf, out retLst, out retLstEx);
		}

		/// <summary>
		/// Returns true with filled lists only on success; every false return leaves both lists
		/// empty. CADES buffers are enumerated straight into UAExtCertInfo records, while other
		/// buffers yield raw certificates that are parsed one by one.
		/// </summary>
		private static bool GetMultiCryptInfo(int Nmr, byte[] inBuf, out List<UACertInfo> retLst,
			out List<UAExtCertInfo> retLstEx)
		{
			int DLLerr;
			retLstEx = new List<UAExtCertInfo>();
			int retNum = 0;
			retLst = new List<UACertInfo>();

			if (Buffer_GetType(inBuf) == VALRERELBuffType.BUF_CADES_CRYPT)
			{
				DLLerr = UCLCTX_EnumerateRecipients(inBuf, inBuf.Length, IntPtr.Zero, ref retNum);
				// Zero recipients also counts as failure, so GetCryptInfo falls back to the other
				// API.
				if (DLLerr != (int)UniLibDCRes.UCLD_OK || retNum < 1)
				{
					return false;
				}
				var nBuff = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UAExtCertInfo)) * retNum);
				DLLerr = UCLCTX_EnumerateRecipients(inBuf, inBuf.Length, nBuff, ref retNum);
				if (DLLerr != (int)UniLibDCRes.UCLD_OK || retNum < 1)
				{
					Marshal.FreeHGlobal(nBuff);
					return false;
				}
				var nextPtr = nBuff;
				for (; 0 < retNum; retNum--)
				{
					var t = (UAExtCertInfo)Marshal.PtrToStructure(nextPtr, typeof(UAExtCertInfo));
					retLstEx.Add(t);
					nextPtr = (IntPtr)((long)nextPtr + Marshal.SizeOf(typeof(UAExtCertInfo)) - Marshal.SizeOf(typeof(bool)));
				}
				Marshal.FreeHGlobal(nBuff);
			}
			else
			{
				//first call for getting number of certs
				DLLerr = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, null, ref retNum);
				if (DLLerr != (int)UniLibDCRes.UCLD_OK || retNum < 1)
				{
					return false;
				}
				// Three native passes follow: one for the count, one filling each record's
				// datalen, and one copying certificate bytes into unmanaged buffers allocated to
				// those lengths.
				var RetCertInfos = new UARecord[retNum];

				//init the buffers for certs
				for (int i = 0; i < retNum; i++)
				{
					RetCertInfos[i] = new UARecord();
				}
				//call for getting datalen for all records
				DLLerr = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, RetCertInfos, ref retNum);

				// Pointers are kept in their own list so they are freed even when the last call
				// fails.
				var dataPtrLst = new List<IntPtr>();
				for (int i = 0; i < retNum; i++)
				{
					var ptr = Marshal.AllocHGlobal(RetCertInfos[i].datalen);
					RetCertInfos[i].data = ptr;
					dataPtrLst.Add(ptr);
				}

				//secod call for getting data
				DLLerr = _UCLD.UCLD_Crypt_MULTI_GetCerts(_UniLib, inBuf, inBuf.Length, RetCertInfos, ref retNum);
				if (DLLerr == (int)UniLibDCRes.UCLD_OK)
				{
					foreach (var RetCert in RetCertInfos)
					{
						UAExtCertInfo extInfo;
						var buf = new byte[RetCert.datalen];
						Marshal.Copy(RetCert.data, buf, 0, RetCert.datalen);
						// Certificates that cannot be parsed are skipped, so retLstEx may hold
						// fewer entries than retNum.
						if (UCL_Cert_GetExtStructB(buf, out extInfo) == (int)UniLibDCRes.UCLD_OK)
						{
							retLstEx.Add(extInfo);
						}
					}
				}

				foreach (var d in dataPtrLst)
				{
					Marshal.FreeHGlobal(d);
				}

				if (DLLerr != (int)UniLibDCRes.UCLD_OK)
				{

					return false;
				}
			}

			// Both branches meet here; the short UACertInfo list is built from the extended one in
			// the same order.
			foreach (var r in retLstEx)
			{
				UACertInfo info = default(UACertInfo);
				info.IssuerSN = r.issuerID;
				info.Serial = CertUtils.TrimPublicKeyId(r.subjectKeyIdentifier);
				info.SN = r.serialNumber;
				retLst.Add(info);
			}

			return true;
		}

		/// <summary>
		/// The attribute lets the catch below see corrupted-state exceptions raised in native code
		/// on .NET Framework; they are logged and thrown again.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		public static int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf, string Pwd)
		{
			try
			{
				// A matching key pair alone is not taken as enough: a trial signature over ten
				// fixed bytes is also made, and any signing failure is reported as a password
				// error.
				int DLLerr = UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length,
					SKBuf, SKBuf.Length, Pwd);

				if (DLLerr == 0)
				{
					byte[] outData;

					DLLerr = MakeSign(new byte[] {1, 2, 3, 4, 5, 6, 7, 8, 9, 0}, out outData,
						SKBuf,
						CertBuf, Pwd, false, 0L, null, false, true, PrgInteropMode.Prg1C, false, false);

					if (DLLerr != (int) UniLibDCRes.UCLD_OK)
					{
						DLLerr = (int)UniLibDCRes.UCLD_E_PASSW;
					}
				}
				return DLLerr;
			}
			catch (Exception err)
			{
				EdiLogger.LogError("UniCryptWrapper.CheckSKMatchCert", err.Message);
				throw err; 
			}
			
		}


		/// <summary>
		/// Follows the same route order as encryption. TORVITO is checked by signing a one-byte
		/// buffer, and the depository by a one-byte CADES sign whose result codes are mapped to
		/// password or certificate-not-found codes.
		/// </summary>
		public static int CheckSKMatchCert(UADongleId token, byte[] CertBuf, string pwd)
		{
			if (token.TORVITOSmartSign)
			{
				byte[] resBinWithSign;
				return MakeSignTORVITO(true, new byte[1], CertBuf, pwd, out resBinWithSign);
			}

			if (token.RemoteSlot && ServerToken != null)
			{
				return ServerToken.CheckSKMatchCert(token, CertBuf, pwd);
			}

			if (token.IsDepository)
			{
				// An empty password is refused before the depository is contacted.
				if (string.IsNullOrEmpty(pwd))
				{
					return (int)UniLibDCRes.UCLD_E_PASSW;
				}
				var p = new MakeSignPacketParams
				{
					InBuf = new byte[1], CertBuf = CertBuf, Password = pwd, UseOCSP_TSP = false,
					AllowOtherCSK = true, CadesSign = true, LogErrors = true, RequiredOCSPTSP = false
				};
				// MakeSignDepository writes its outcome into p.Result, which is read after the
				// call.
				MakeSignDepository(-1, new List<MakeSignPacketParams> { p });
				if (p.Result == (int)TfdErr.UNSC_DEPOSITORY_SIGN_KEY_NF)
				{
					return (int)UniLibDCRes.UCLD_E_PASSW;
				}
				if (p.Result == (int)TfdErr.UNSC_DEPOSITORY_SIGN_CERT_NF ||
					p.Result == (int)TfdErr.UNSC_DEPOSITORY_SIGN_CERT_INV)
				{
					return (int)UniLibDCRes.UCLD_E_CERT_NOT_FOUND;
				}
				return p.Result;
			}
			int keyTag = 0;
			if (Dongles_UseConnectKey(token))
			{
				var DLLerr = Dongles_ConnectKey(token, pwd, out keyTag);
				if (DLLerr != (int)UniLibDCRes.UCLD_OK)
				{
					return DLLerr;
				}
			}

			try
			{
				var retVal = UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, null,
					keyTag, pwd);

				// Only when no dongle key was connected and the library reports no data or no
				// record are tokens enumerated and the same check run once more; the second result
				// is returned as is.
				if (keyTag == 0)
				{
					if (retVal == (int) UniLibDCRes.UCLD_E_NO_DATA ||
						retVal == (int) UniLibDCRes.UCLD_E_RECORD_NOTFOUND)
					{
						UADonglesTokenInfo[] tokenArray;
						Dongles_EnumTokens(out tokenArray);
						retVal = UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, null,
							keyTag, pwd);
					}
				}

				return retVal;
			}
			finally
			{
				if (Dongles_UseConnectKey(token))
				{
					Dongles_DisconnectKey(keyTag);
				}
			}
		}

		/// <summary>
		/// Goes to the token overload when a token is given, otherwise to the key-buffer overload
		/// with its trial signature.
		/// </summary>
		public static int CheckSKMatchCert(byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd)
		{
			CheckSkDonglePair(SKBuf, token);

			if (token != null)
			{
				return CheckSKMatchCert(token, CertBuf, Pwd);
			}

			return CheckSKMatchCert(SKBuf, CertBuf, Pwd);
		}

		/// <summary>
		/// Checks only the key pair, with an empty password and no trial signature, unlike the
		/// password overload.
		/// </summary>
		public static int CheckSKMatchCert(byte[] SKBuf, byte[] CertBuf)
		{
			return UCLCTX_CheckKeyPair(CertBuf, CertBuf.Length, SKBuf, SKBuf.Length, String.Empty);
		}

		public static int CheckSKMatchCert(UADongleId token, byte[] CertBuf)
		{
			return CheckSKMatchCert(token, CertBuf, null);
		}

		/// <summary>
		/// Parses with library number 0 first and retries with NmrDefaultCryptLib if that fails. On
		/// success an unknown root becomes root CA, an empty DRFO or EDRPOU is copied from the
		/// other, and both go through ConvertLatinPassport; on failure an empty struct is returned.
		/// The final code is traced either way.
		/// </summary>
		public static int UCL_Cert_GetStructB(byte[] CertBuf, out UACertInfo cert_info)
		{
			int retVal;
			cert_info = new UACertInfo();

			retVal = _UCLD.UCLD_Cert_GetStructB(_UniLib, 0, CertBuf, CertBuf.Length, ref cert_info);
			if (retVal != (int)UniLibDCRes.UCLD_OK)
			{
				retVal = _UCLD.UCLD_Cert_GetStructB(_UniLib, NmrDefaultCryptLib, CertBuf, CertBuf.Length, ref cert_info);
	        }

			if (retVal == (int)UniLibDCRes.UCLD_OK)
			{
				if (cert_info.Type == (int) CertTypes.CT_ROOT_UNKNOWN)
				{
					cert_info.Type = (int) CertTypes.CT_ROOT_CA;
				}
				if (String.IsNullOrEmpty(cert_info.DRFO))
				{
					cert_info.DRFO = cert_info.EDRPOU;
				}
				if (String.IsNullOrEmpty(cert_info.EDRPOU))
				{
					cert_info.EDRPOU = cert_info.DRFO;
				}
                cert_info.DRFO = TextUtil.ConvertLatinPassport(cert_info.DRFO);
                cert_info.EDRPOU = TextUtil.ConvertLatinPassport(cert_info.EDRPOU);
			}
			else
			{
				cert_info = new UACertInfo();
			}
			TraceErrorMessage(retVal, CertBuf, NmrDefaultCryptLib);

			return retVal;
		}

		/// <summary>
		/// Uses only _NmrDefaultCryptLib and maps an unknown root to CT_UNKNOWN, not root CA; that
		/// mapping also runs on the empty struct after a failure. The extended key usage buffer is
		/// allocated before the native call, then parsed and freed whatever the result.
		/// </summary>
		public static int UCL_Cert_GetExtStructB(byte[] CertBuf, out UAExtCertInfo cert_info)
		{
			cert_info = new UAExtCertInfo();

			// A null certificate returns an invalid-parameter code with an empty struct, before
			// any native buffer is allocated.
			if(CertBuf == null)
				return (int)UniLibDCRes.UCLD_E_INVALID_PARAM;

			cert_info.AllocExtKeyUsageExt();
			int retVal = _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, CertBuf, CertBuf.Length, ref cert_info);
			cert_info.ParseExtKeyUsageExt();
			cert_info.FreeExtKeyUsageExt();

			if (retVal == (int)UniLibDCRes.UCLD_OK)
			{
				if (String.IsNullOrEmpty(cert_info.DRFO))
				{
					cert_info.DRFO = cert_info.EDRPOU;
				}
				if (String.IsNullOrEmpty(cert_info.EDRPOU))
				{
					cert_info.EDRPOU = cert_info.DRFO;
				}
                cert_info.DRFO = TextUtil.ConvertLatinPassport(cert_info.DRFO);
                cert_info.EDRPOU = TextUtil.ConvertLatinPassport(cert_info.EDRPOU);
			}
			else
			{
				cert_info = new UAExtCertInfo();
			}

			if (cert_info.Type == (int)CertTypes.CT_ROOT_UNKNOWN)
			{
				cert_info.Type = (int)CertTypes.CT_UNKNOWN;
			}

			return retVal;
		}

		public static int OCSP_Get(long userId, byte[] chkcertbuf,
			out OcspCertInfo info, out byte[] ocspResponse, out int WSAResponse)
		{
			return OCSP_Get(userId, chkcertbuf, 10, out info, out ocspResponse, out WSAResponse);
		}

		/// <summary>
		/// Takes the OCSP address from the certificate extensions, derives host and port, sends the
		/// request through CryptSrvReq and maps the per-certificate status into info. A certificate
		/// with no OCSP address gets Unknown and code 0 without any request.
		/// </summary>
		public static int OCSP_Get(long userId, byte[] chkcertbuf, int timeout,
			out OcspCertInfo info, out byte[] ocspResponse, out int WSAResponse)
		{
			WSAResponse = -1;
			info = new OcspCertInfo();
			ocspResponse = null;
			CtxUaOcspBasicResponseInfo respInfo;
			CtxUaOcspCertInfo certStatus;

			int retVal;
			UAExtCertInfo certInfoEx;

			retVal = UCL_Cert_GetExtStructB(chkcertbuf, out certInfoEx);
			if (retVal != (int)UniLibDCRes.UCLD_OK)
			{
				return retVal;
			}

			if (string.IsNullOrEmpty(certInfoEx.accessOCSP))
			{
				info.Status = OcspCertStatus.Unknown;
				return 0;
			}

			var uri = new Uri(certInfoEx.accessOCSP);
			string host;
			// The path is kept unless it is only a root slash absent from the original text, so
			// the host value carries any service path; e.g. a path of /ocsp gives the host
			// followed by /ocsp.
			if (uri.AbsolutePath == "/" && !certInfoEx.accessOCSP.EndsWith("/"))
			{
				host = uri.Host;
			}
			else
			{
				host = uri.Host + uri.AbsolutePath;
			}

			int port;
			// When the URI uses its scheme's default port, 80 is used.
			if (uri.IsDefaultPort)
			{
				port = 80;
			}
			else
			{
				port = uri.Port;
			}

			// Certificates whose issuer ID starts with this fixed prefix are sent to a fixed
			// service host on port 80, unless the derived host already starts with the given name.
			if (!string.IsNullOrEmpty(certInfoEx.issuerID) && certInfoEx.issuerID.StartsWith("UA-36865753") &&
				!host.StartsWith("ukrkey"))
			{
				host = "uakey.com.ua/services/ocsp";
				port = 80;
			}

			// HostName keeps the plain URI host and HostUrl the derived host, before MakeUrl
			// builds the request address with the user id.
			info.HostName = uri.Host;
			info.HostUrl = host;
			host = MakeUrl(userId, host, port);

			retVal = CryptSrvReq.CTX_RequestOCSP(chkcertbuf,
				out ocspResponse, out respInfo, out certStatus, out WSAResponse, host, port, timeout);
			if (retVal == (int)UniLibDCRes.UCLD_OK)
			{
				info.Status = (OcspCertStatus)certStatus.CertStatus;
				// A revocation date after 2 January 1970 turns a Good status into Revoked; e.g.
				// Good with a revocation date in any later year is reported as Revoked.
				if (certStatus.RevocationDate > new DateTime(1970, 1, 2) && info.Status == OcspCertStatus.Good)
				{
					info.Status = OcspCertStatus.Revoked;
				}
				// Dates in 1970 or earlier count as no revocation date and are stored as null.
				info.RevokationDate = (certStatus.RevocationDate.Year > 1970)?certStatus.RevocationDate:(DateTime?)null;
				info.CrlReason = certStatus.CrlReason;
			}

			return retVal;
		}

		/// <summary>
		/// Skips certificate parsing, so no OCSP address lookup or issuer redirect happens; the
		/// request goes straight to the given host and port with user id 0.
		/// </summary>
		public static int OCSP_CheckUnsigned(byte[] chkcertbuf, string host, ushort port, uint timeout,
			out OcspCertInfo info)
		{
			int WSAResponse;
			byte[] ocspResponse;
			CtxUaOcspBasicResponseInfo respInfo;
			CtxUaOcspCertInfo certStatus;
			var retVal = CryptSrvReq.CTX_RequestOCSP(chkcertbuf,
				out ocspResponse, out respInfo, out certStatus, out WSAResponse,
				MakeUrl(0L, host, port), port, 10);

			// info is created after the request, so on failure it holds only default values.
			info = new OcspCertInfo();
			if (retVal == (int)UniLibDCRes.UCLD_OK)
			{
				// Status here comes from the per-certificate status, as in OCSP_Get.
				info.Status = (OcspCertStatus)certStatus.CertStatus;
				if (certStatus.RevocationDate > new DateTime(1970, 1, 2) && info.Status == OcspCertStatus.Good)
				{
					info.Status = OcspCertStatus.Revoked;
				}
				info.RevokationDate = (certStatus.RevocationDate.Year > 1970) ? certStatus.RevocationDate : (DateTime?)null;
				info.CrlReason = certStatus.CrlReason;
			}

			return retVal;
		}

		/// <summary>
		/// Returns false for a null or shorter array and compares byte by byte from index 0; key
		/// must not be null.
		/// </summary>
		private static bool ArrayStartsWith(byte[] arr, byte[] key)
		{
			if (arr == null || arr.Length < key.Length)
			{
				return false;
			}
			for (var i = 0; i < key.Length; i++)
			{
				if (arr[i] != key[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Визначення типу даних
		/// outType = BUF_TRANSPORTABLE- конверт zip; 
		/// = BUF_PACKED -  цей конверт призначений для передачі підпису (конверт не зи ZIp).
		/// </summary>
		public static VALRERELBuffType Buffer_GetType(byte[] pBuf)
		{
			int avail_len;
			// Prefix checks run only after the native type query succeeds; the type it reports is
			// not used, and the buffer is matched against fixed leading bytes in a set order,
			// first match winning.
			int DLLerr = _UCLD.UCLD_Buffer_GetType(_UniLib, pBuf, pBuf.Length, out avail_len);
			if (DLLerr == (int) UniLibDCRes.UCLD_OK)
			{
				if (ArrayStartsWith(pBuf, cTRANSPORTABLE))
				{
					return VALRERELBuffType.BUF_TRANSPORTABLE;
				}
				if (ArrayStartsWith(pBuf, cCERTCRYPT))
				{
					return VALRERELBuffType.BUF_VALREREL_CERTCRYPT;
				}
				if (ArrayStartsWith(pBuf, cPACKED_XML))
				{
					return VALRERELBuffType.BUF_PACKED;
				}
				if (ArrayStartsWith(pBuf, cZPOSTTRANSPORTABLE))
				{
					return VALRERELBuffType.BUF_ZPOSTTRANSPORTABLE;
				}
				if (ArrayStartsWith(pBuf, cEDI_MEDOC_XCHG))
				{
					return VALRERELBuffType.BUF_EDI_MEDOC_XCHG;
				}
				if (ArrayStartsWith(pBuf, cEDI_DATA))
				{
					return VALRERELBuffType.BUF_EDI_DATA;
				}
				if (ArrayStartsWith(pBuf, cZIP_FILE))
				{
					// A ZIP prefix alone is not enough: the archive is opened and tested, and a
					// failed test falls through to the envelope check.
					using (var ms = new System.IO.MemoryStream(pBuf))
					{
						using (var zipFile = new ZipFile(ms))
						{
							if (zipFile.TestArchive(false))
							{
								return VALRERELBuffType.BUF_PACKED_ZIP;
							}
						}
					}
				}
				int pType;
				// Unsigned and signed envelopes map to their buffer types; any other type, or a
				// failed query, gives BUF_UNKNOWN.
				if(UCLCTX_GetEnvelopeType(pBuf, pBuf.Length, out pType) == (int) UniLibDCRes.UCLD_OK)
				{
					switch (pType)
					{
						case (int)UtilEnvellopeType.UCLD_CR_ENVELOPE_TYPE_UNSIGNED:
							pType = (int)VALRERELBuffType.BUF_ENVELOPED_CRYPTO_MSG;
							break;
						case (int)UtilEnvellopeType.UCLD_CR_ENVELOPE_TYPE_SIGNED:
							pType = (int)VALRERELBuffType.BUF_SIGNED_ENVELOPED_CRYPTO_MSG;
							break;
						default:
							pType = (int)VALRERELBuffType.BUF_UNKNOWN;
							break;
					}
				}
				else
				{
					pType = (int) VALRERELBuffType.BUF_UNKNOWN;
				}

				// Enum.Parse on the number's text yields an enum value for any integer, whether or
				// not the enum defines it.
				return (VALRERELBuffType)Enum.Parse(typeof(VALRERELBuffType), pType.ToString());
			}

			// On native failure the error code itself is returned cast to the buffer type enum, so
			// callers can receive an error number in place of a type.
			return (VALRERELBuffType)Enum.Parse(typeof(VALRERELBuffType), DLLerr.ToString());
		}

		/// <summary>
		/// Classifies like Buffer_GetType but without the ZIP archive test, so a ZIP buffer goes on
		/// to the envelope check.
		/// </summary>
		public static VALRERELBuffType Buffer_GetAttacmentType(byte[] pBuf)
		{
			int avail_len;
			int DLLerr = _UCLD.UCLD_Buffer_GetType(_UniLib, pBuf, pBuf.Length, out avail_len);
			if (DLLerr == (int) UniLibDCRes.UCLD_OK)
			{
				if (ArrayStartsWith(pBuf, cTRANSPORTABLE))
				{
					return VALRERELBuffType.BUF_TRANSPORTABLE;
				}
				if (ArrayStartsWith(pBuf, cCERTCRYPT))
				{
					return VALRERELBuffType.BUF_VALREREL_CERTCRYPT;
				}
				if (ArrayStartsWith(pBuf, cPACKED_XML))
				{
					return VALRERELBuffType.BUF_PACKED;
				}
				if (ArrayStartsWith(pBuf, cZPOSTTRANSPORTABLE))
				{
					return VALRERELBuffType.BUF_ZPOSTTRANSPORTABLE;
				}
				if (ArrayStartsWith(pBuf, cEDI_MEDOC_XCHG))
				{
					return VALRERELBuffType.BUF_EDI_MEDOC_XCHG;
				}
				if (ArrayStartsWith(pBuf, cEDI_DATA))
				{
					return VALRERELBuffType.BUF_EDI_DATA;
				}
				int pType;
				if(UCLCTX_GetEnvelopeType(pBuf, pBuf.Length, out pType) == (int) UniLibDCRes.UCLD_OK)
				{
					switch (pType)
					{
						case (int)UtilEnvellopeType.UCLD_CR_ENVELOPE_TYPE_UNSIGNED:
							pType = (int)VALRERELBuffType.BUF_ENVELOPED_CRYPTO_MSG;
							break;
						case (int)UtilEnvellopeType.UCLD_CR_ENVELOPE_TYPE_SIGNED:
							pType = (int)VALRERELBuffType.BUF_SIGNED_ENVELOPED_CRYPTO_MSG;
							break;
						default:
							pType = (int)VALRERELBuffType.BUF_UNKNOWN;
							break;
					}
				}
				else
				{
					pType = (int) VALRERELBuffType.BUF_UNKNOWN;
				}

				return (VALRERELBuffType)Enum.Parse(typeof(VALRERELBuffType), pType.ToString());
			}

			return (VALRERELBuffType)Enum.Parse(typeof(VALRERELBuffType), DLLerr.ToString());
		}
	}
}
