/*
 * Wraps a native crypto library for CAdES containers, timestamp requests, key containers,
 * self-signed keys with encryption, and hardware token (dongle) handling. Each method returns an
 * integer status, and a nonzero status stops the method. Most native calls run twice: the first
 * call, with a null output buffer, reports the size needed; the method then allocates that size,
 * calls again, and trims the result if the reported length shrank. Container-info reads pin a
 * scratch array, so the returned records can point into it while fields are copied out. Dongle
 * code shares the _UniCryptTokenInits counter under _locker, and key operations connect, act, and
 * disconnect in a finally block.
 */
using EUSignCP.Document;
using EUSignCP.Signer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LibEdi
{
	public static partial class UniCryptWrapper
	{
		/// <summary>
		/// Reads the originator certificate at index 0 from InBuf in two passes. If the first pass
		/// fails, SenderCertBuf stays null. If the second pass fails, SenderCertBuf holds the
		/// allocated but unfilled array.
		/// </summary>
		public static int CadesGetCryptCert(byte[] InBuf, out byte[] SenderCertBuf)
		{
			int i;
			int nSenderCertLen = 0;

			SenderCertBuf = null;

			// With a null buffer the call only writes the required length into nSenderCertLen.
			i = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, null, ref nSenderCertLen);
			if (i != 0)
				return i;

			SenderCertBuf = new byte[nSenderCertLen];

			i = UCLCTX_GetOriginatorCertificate(InBuf, InBuf.Length, 0, SenderCertBuf, ref nSenderCertLen);
			if (i != 0)
				return i;

			// The second pass may report fewer bytes than the first, so the array is cut to the
			// written length.
			if (SenderCertBuf.Length != nSenderCertLen)
			{
				Array.Resize<byte>(ref SenderCertBuf, nSenderCertLen);
			}

			return i;
		}

		/// <summary>
		/// Splits a multi-signer container into one detached container per signer. origBuf gets the
		/// embedded content as reported in the first signer's info. The content is then removed
		/// once, and for each signer every other signature is removed, in order, from a copy.
		/// </summary>
		public unsafe static int P7SFromCades(byte[] inBuf, out byte[] origBuf, out List<byte[]> p7sBuf)
		{
			origBuf = null;
			p7sBuf = null;

			int i;
			UACADESInfo[] Infos = null;
			int infosCnt = 0;
			i = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, null, ref infosCnt, null);
			if (i != 0)
				return i;

			// A container with no signers returns status 0 with origBuf and p7sBuf both null.
			if (infosCnt == 0)
				return i;

			UARecordP recordP;

			// The scratch array has infosCnt times the input length, for example 3 signers in a
			// 1000-byte container give 3000 bytes. The library can place record data there, and
			// fixed keeps it from moving while Infos points into it.
			fixed (byte* pbData = new byte[infosCnt * inBuf.Length])
			{
				recordP = new UARecordP();
				recordP.data = (IntPtr)pbData;
				recordP.datalen = infosCnt * inBuf.Length;

				Infos = new UACADESInfo[infosCnt];
				i = UCLCTX_GetContainerInfos(inBuf, inBuf.Length, Infos, ref infosCnt, recordP);

				// The content is copied while the scratch array is still pinned. A zero length
				// leaves origBuf null.
				if (Infos[0].content.datalen > 0)
				{
					origBuf = new byte[Infos[0].content.datalen];
					Marshal.Copy(Infos[0].content.data, origBuf, 0, origBuf.Length);
				}
			}

			int removedContentLen = 0;
			// This builds the content-free container that every per-signer copy starts from.
			i = UCLCTX_RemoveContent(inBuf, inBuf.Length, null, ref removedContentLen);
			if (i != 0)
				return i;

			byte[] bufRemovedContent = new byte[removedContentLen];
			i = UCLCTX_RemoveContent(inBuf, inBuf.Length, bufRemovedContent, ref removedContentLen);
			if (i != 0)
				return i;
			if (bufRemovedContent.Length != removedContentLen)
				Array.Resize<byte>(ref bufRemovedContent, removedContentLen);


			// For signer k, newBuf starts as the shared content-free array. Each removal writes
			// into a new array, so the shared one is never modified. With one signer the inner
			// loop does nothing, and the content-free container itself is added.
			for (int k = 0; k < infosCnt; k++)
			{
				byte[] newBuf = bufRemovedContent;
				for (int j = 0; j < infosCnt; j++)
				{
					if (j != k)
					{
						// Indices passed, traced for infosCnt = 3: with k = 0, j = 1 passes 2 and
						// j = 2 passes 1; with k = 1, j = 0 passes 0 and j = 2 passes 1; with k =
						// 2, both j = 0 and j = 1 pass 0.
						int signerIndex = (j > k) ? infosCnt - j : 0;
						int newBufForP7sLen = 0;
						i = UCLCTX_RemoveSignature(newBuf, newBuf.Length, signerIndex, roRemoveSignerCertificate, null, ref newBufForP7sLen);
						if (i != 0)
							return i;
						byte[] newBufForP7s = new byte[newBufForP7sLen];

						i = UCLCTX_RemoveSignature(newBuf, newBuf.Length, signerIndex, roRemoveSignerCertificate, newBufForP7s, ref newBufForP7sLen);
						if (i != 0)
							return i;
						if (newBufForP7s.Length != newBufForP7sLen)
							Array.Resize<byte>(ref newBufForP7s, newBufForP7sLen);
						// Each removal feeds the next, so the signatures are removed one after
						// another from the same evolving container.
						newBuf = newBufForP7s;
					}
				}

				if (p7sBuf == null)
					p7sBuf = new List<byte[]>();
				p7sBuf.Add(newBuf);
			}

			return i;
		}

		/// <summary>
		/// Builds a timestamp request over data and sends it through CryptSrvReq. cert may be null,
		/// in which case its length is passed as 0.
		/// </summary>
		public static int RequestTimestamp(long? userId, byte[] data, byte[] cert, out byte[] timestamp, out int WSAResponse, string host, int port, int timeout)
		{
			int res;

			timestamp = null;
			WSAResponse = 0;

			int len = 0;
			res = UCLCTX_CreateRequestTimestamp(data, data.Length, cert, cert == null ? 0 : cert.Length, null, ref len);
			if (res != 0)
				return res;

			byte[] tsqu = new byte[len];
			if ((res = UCLCTX_CreateRequestTimestamp(data, data.Length, cert, cert == null ? 0 : cert.Length, tsqu, ref len)) != 0)
				return res;

			if (tsqu.Length != len)
				Array.Resize(ref tsqu, len);

			// When userId is given, the target is built by MakeUrl from userId, host and port.
			// Otherwise host is passed as it stands. The port is narrowed to ushort.
			res = CryptSrvReq.CTX_RequestTimestampExt(tsqu, out timestamp, out WSAResponse, 
				userId != null ? MakeUrl(userId.Value, host, port) : host, (ushort)port, 
				timeout);

			return res;
		}

		/// <summary>
		/// Picks a timestamp server and gets a timestamp for data. The configured default server is
		/// replaced by the accessTimeStamping URL in the certificate when one is present. The
		/// method then tries each host index from GetTSHosts in order and stops at the first
		/// success. hostUrlName and hostName are set only from that certificate URL.
		/// </summary>
		public static int CadesGetContentTS(long userId, byte[] data, byte[] cert, out byte[] timestamp, out string hostUrlName, out string hostName, out int pWSAResp)
		{
			string hostNameTS = string.Empty;
			hostUrlName = string.Empty;
			hostName = string.Empty;
			ushort hostPortTS = 0;
			timestamp = null;
			// -1 marks that no socket response was received, and the error log below needs a value
			// above -1.
			pWSAResp = -1;

			int result = UniCryptSrvReq.GetTSPSERVERData(NmrDefaultCryptLib, ref hostNameTS, ref hostPortTS);

			UAExtCertInfo extCertInfo = new UAExtCertInfo();
			if (cert != null)
			{
				result = _UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, cert, cert.Length, ref extCertInfo);
				if (result == 0)
				{
					if (!string.IsNullOrEmpty(extCertInfo.accessTimeStamping))
					{
						// The stored host is the URI host and path joined without the scheme. A
						// scheme's default port is mapped to 80, and any other port is cast to
						// ushort.
						Uri uri = new Uri(extCertInfo.accessTimeStamping);
						hostNameTS = uri.Host + uri.AbsolutePath;
						hostUrlName = hostNameTS;
						hostName = uri.Host;
						if (uri.IsDefaultPort)
							hostPortTS = 80;
						else
							hostPortTS = (ushort)uri.Port;
					}
				}
			}

			var indices = GetTSHosts(hostNameTS, hostPortTS);
			// Preset so that an empty host list returns 25 rather than the status of the
			// certificate lookup.
			result = 25;
			foreach (int index in indices)
			{
				TSHost item = _TSHosts[index];

				// Every host attempt uses a fixed timeout of 5.
				result = RequestTimestamp(userId, data, cert, out timestamp, out pWSAResp, item.Host, item.Port, 5);
				if (result == (int)CryptErrors.CRYPT_OK)
				{
					// Success re-enables the host and ends the loop. Each failure disables that
					// host before the next index is tried.
					EnableTSHost(index, true);
					break;
				}

				EnableTSHost(index, false);
				// Only connection errors with a filled socket response are logged. Other failures
				// just move on to the next host.
				if (IsTSPConnectError(result) && pWSAResp > -1)
				{
					CryptErrors err = (CryptErrors)result;
					EdiLogger.LogError(string.Format(Msg.MsgConnectionTspErr, err.ToString(), result, item.Host, pWSAResp.ToString()));
				}
			}

			return result;
		}

        /// <summary>
        /// Same as the overload below, with a timeout of 10.
        /// </summary>
        public static int CadesAddSignsTS(long userId, byte[] signedData, string orgEdrpou, out byte[] outData)
        {
            return CadesAddSignsTS(userId, signedData, orgEdrpou, 10, out outData);
            
        }
        /// <summary>
        /// Adds a timestamp to each signer whose certificate matches orgEdrpou and that has no
        /// timestamp yet. Each timestamp is embedded into the output of the previous step. On a
        /// failure after the container info is read, outData keeps the timestamps already added.
        /// With no signers, the input is returned unchanged with status 0.
        /// </summary>
        public unsafe static int CadesAddSignsTS(long userId, byte[] signedData, string orgEdrpou, int timeout, out byte[] outData)
		{
			int i;
			UACADESInfo[] Infos;
			int infosCnt;
			string tsHost = string.Empty;
			ushort tsPort = 0;

			outData = null;
			infosCnt = 0;
			i = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref infosCnt, null);
			if (i != 0)
				return i;

			if (infosCnt == 0)
			{
				outData = signedData;
				return i;
			}

            UARecordP recordP;

			fixed (byte* pbData = new byte[infosCnt * signedData.Length])
			{
				recordP = new UARecordP();
				recordP.data = (IntPtr)pbData;
				recordP.datalen = infosCnt * signedData.Length;

				Infos = new UACADESInfo[infosCnt];
				i = UCLCTX_GetContainerInfos(signedData, signedData.Length, Infos, ref infosCnt, recordP);
				if (i != 0)
					return i;

				outData = signedData;

				// These are the defaults. A certificate URL overrides them, and the override stays
				// in effect for later signers whose certificates have no URL.
				UniCryptSrvReq.GetTSPSERVERData(NmrDefaultCryptLib, ref tsHost, ref tsPort);

				for (int j = 0; j < Infos.Length; j++)
				{
					// Infos holds pointers into the scratch buffer, which stays pinned until the
					// loop ends. The signer certificate and signature are read through those
					// pointers.
					UACADESInfo si = Infos[j];
                    // Signers with no certificate, or with an existing signature timestamp, are
                    // skipped.
                    if (si.signerCert.datalen != 0 && si.signatureTS.datalen == 0)
					{
						byte[] cert = new byte[si.signerCert.datalen];
						Marshal.Copy(si.signerCert.data, cert, 0, si.signerCert.datalen);

                        UACertInfo info;
						i = UCL_Cert_GetStructB(cert, out info);
						if (i != 0)
							return i;

						// The organisation code is the certificate's EDRPOU, or DRFO when EDRPOU
						// is empty. Signers belonging to another organisation are skipped.
						if ((string.IsNullOrEmpty(info.EDRPOU) ? info.DRFO : info.EDRPOU) != orgEdrpou)
							continue;

						byte[] timestamp;
						int WSAResponse;

						if (cert != null)
						{
							UAExtCertInfo extCertInfo = new UAExtCertInfo();

							if (_UCLD.UCLD_Cert_GetExtStructB(_UniLib, _NmrDefaultCryptLib, cert, cert.Length, ref extCertInfo) == 0)
							{
								if (!string.IsNullOrEmpty(extCertInfo.accessTimeStamping))
								{
									Uri uri = new Uri(extCertInfo.accessTimeStamping);
									tsHost = uri.Host + uri.AbsolutePath;
									if (uri.IsDefaultPort)
										tsPort = 80;
									else
										tsPort = (ushort)uri.Port;
								}
							}
						}

						// A missing signature value stops the whole method with CRYPT_E_NOMEM.
						if (si.signature.data == IntPtr.Zero || si.signature.datalen == 0)
							return (int)CryptErrors.CRYPT_E_NOMEM;

						byte[] sign = new byte[si.signature.datalen];
						Marshal.Copy(si.signature.data, sign, 0, sign.Length);

                        // The timestamp covers the signature bytes, not the signed content.
                        i = RequestTimestamp(userId, sign, cert, out timestamp, out WSAResponse, tsHost, tsPort, timeout);
						if (i != 0)
							return i;

						int outDataLen = 0;
						// j is used as the signer index in the container. Adding a timestamp is
						// assumed to keep signer order, so later indices stay valid.
						i = UCLCTX_AddTimestampExt(outData, outData.Length, j, timestamp, timestamp.Length, null, ref outDataLen);
						if (i != 0)
							return i;
						// signedData is reused as the new output array. The caller's array is not
						// changed, and the scratch array keeps the size computed from the original
						// length.
						signedData = new byte[outDataLen];
						i = UCLCTX_AddTimestampExt(outData, outData.Length, j, timestamp, timestamp.Length, signedData, ref outDataLen);
						if (i != 0)
							return i;

                        if (signedData.Length != outDataLen)
                            Array.Resize(ref signedData, outDataLen);

						outData = signedData;
					}
				}
			}

            return i;
		}

		/// <summary>
		/// Returns the signer certificates in signer order. A signer without a certificate gets a
		/// null entry, so indices match the container's signer indices. With no signers, certs
		/// stays null.
		/// </summary>
		public unsafe static int CadesGetSignersCert(byte[] signedData, out List<byte[]> certs)
		{
			certs = null;

			int i;
			UACADESInfo[] Infos = null;
			int infosCnt = 0;
			i = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref infosCnt, null);
			if (i != 0)
				return i;

			if (infosCnt == 0)
				return i;


            UARecordP recordP;

			fixed (byte* pbData = new byte[infosCnt * signedData.Length])
			{
				recordP = new UARecordP();
				recordP.data = (IntPtr)pbData;
				recordP.datalen = infosCnt * signedData.Length;

				Infos = new UACADESInfo[infosCnt];
				i = UCLCTX_GetContainerInfos(signedData, signedData.Length, Infos, ref infosCnt, recordP);
				if (i != 0)
					return i;


				for (int j = 0; j < Infos.Length; j++)
				{
					UACADESInfo si = Infos[j];
					if (certs == null)
						certs = new List<byte[]>();

					if (si.signerCert.datalen != 0)
					{
						byte[] encSignerCert = new byte[si.signerCert.datalen];
						Marshal.Copy(si.signerCert.data, encSignerCert, 0, si.signerCert.datalen);
						certs.Add(encSignerCert);
					}
					else
						certs.Add(null);
				}
			}

			return i;
		}

		/// <summary>
		/// Отримати інформацію про параметри CAdES підпису
		/// </summary>
		public unsafe static int CadesGetInfo(byte[] signedData, out UACADESInfo[] infos)
		{
			// With no signers, infos stays null and the status is 0. Otherwise the status of the
			// second pass is returned.
			infos = null;

			int i;
			int infosCnt = 0;
			i = UCLCTX_GetContainerInfos(signedData, signedData.Length, null, ref infosCnt, null);
			if (i != 0)
				return i;

			if (infosCnt == 0)
				return i;

            UARecordP recordP;

			fixed (byte* pbData = new byte[infosCnt * signedData.Length])
			{
				recordP = new UARecordP();
				recordP.data = (IntPtr)pbData;
				recordP.datalen = infosCnt * signedData.Length;

				infos = new UACADESInfo[infosCnt];

				i = UCLCTX_GetContainerInfos(signedData, signedData.Length, infos, ref infosCnt, recordP);
			}

			return i;
		}
		/// <summary>
		/// Attaches one OCSP response to signer signIndex. It passes a single complete-info record
		/// whose first OCSP slot points at the response, while the other nine OCSP and ten CRL
		/// slots stay zeroed.
		/// </summary>
		public unsafe static int CadesAddOCSP(byte[] signedData, int signIndex, byte[] ocspResponse, out byte[] outData)
		{
			int i;
			UACADESCompleteCertInfo[] ci = new UACADESCompleteCertInfo[1];

			int outDataLen = 0;

			ci[0] = new UACADESCompleteCertInfo();
			ci[0].crls = new UARecord[10];
			ci[0].ocsps = new UARecord[10];

			// The response stays pinned across both passes because the record holds a raw pointer
			// to it.
			fixed (byte* pbOcspResponse = ocspResponse)
			{
				ci[0].ocsps[0].data = (IntPtr)pbOcspResponse;
				ci[0].ocsps[0].datalen = ocspResponse.Length;

				i = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, ci, 1, null, ref outDataLen);
				if (i != 0)
				{
					outData = null;
					return i;
				}
				outData = new byte[outDataLen];

				i = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, ci, 1, outData, ref outDataLen);
			}

			// If the second pass fails, outData still holds the allocated, unfilled array.
			if (i != 0)
				return i;

			if (outData.Length != outDataLen)
			{
				Array.Resize<byte>(ref outData, outDataLen);
			}

			return i;
		}

		public static int RequestCMP(long userId, string keyId, string cmpHost, int cmpPort, out byte[] cert)
		{
			return CryptSrvReq.RequestCMP(userId, keyId, cmpHost, cmpPort, out cert);
		}

		/// <summary>
		/// Three passes are made: the first gets the certificate count, the second fills in each
		/// length, and the third copies the data into unmanaged buffers allocated here. No
		/// certificates returns status 0 with certs null.
		/// </summary>
		public static int GetCertsFromPBContainer(byte[] pbKey, out byte[][] certs, bool onlyUserCerts)
		{
            certs = null;
			int i;

			UARecord[] arrUserCertInfo;
			int cnt = 0;

			i = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, null, ref cnt, onlyUserCerts ? 1 : 0);
			if (i != 0)
				return i;

			if (cnt == 0)
				return i;

			arrUserCertInfo = new UARecord[cnt];
			i = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, arrUserCertInfo, ref cnt, onlyUserCerts ? 1 : 0);
			if (i != 0)
				return i;

			try
			{
				for (int j = 0; j < cnt; j++)
				{
					// Only entries with a nonzero length get a buffer, so empty entries end up as
					// null elements in certs.
					if (arrUserCertInfo[j].datalen != 0)
						arrUserCertInfo[j].data = Marshal.AllocHGlobal(arrUserCertInfo[j].datalen);
				}

				i = UCLCTX_GetCertsFromPBContainer(pbKey, pbKey.Length, arrUserCertInfo, ref cnt, onlyUserCerts ? 1 : 0);
				if (i != 0)
				return i;

                    certs = new byte[cnt][];

				for (int j = 0; j < cnt; j++)
				{
					if (arrUserCertInfo[j].datalen != 0)
					{
						certs[j] = new byte[arrUserCertInfo[j].datalen];
						
						Marshal.Copy(arrUserCertInfo[j].data, certs[j], 0, arrUserCertInfo[j].datalen);
					}
				}
			}
			finally
			{
				// Every allocated buffer is freed, even when the third pass fails or an exception
				// is thrown.
				for (int j = 0; j < cnt; j++)
				{
					if (arrUserCertInfo[j].datalen != 0 && arrUserCertInfo[j].data != IntPtr.Zero)
						Marshal.FreeHGlobal(arrUserCertInfo[j].data);
				}
			}

			return i;
		}

		/// <summary>
		/// User certificates are collected first. A failure there only leaves certs null and does
		/// not stop the key read. Keys then follow the same three-pass scheme as certificates, with
		/// the password passed on each pass.
		/// </summary>
		public static int GetKeysFromPBContainer(byte[] jksData, string password, out byte[][] certs, out byte[][] keys)
		{
			certs = null;
			keys = null;

			int i;


			byte[][] userCerts;
			i = GetCertsFromPBContainer(jksData, out userCerts, true);
			if (i != 0)
				userCerts = null;

			if (userCerts != null && userCerts.Length > 0)
			{
				certs = new byte[userCerts.Length][];
				for (int j = 0; j < userCerts.Length; j++)
					certs[j] = userCerts[j];
			}


			UARecord[] arrKeyInfo;
			int cnt;


			int keyCnt = 0;
			int secKeysExtraMem = 0;

			// secKeysExtraMem is reset to 0 before every pass.
			i = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, null, ref keyCnt, IntPtr.Zero, ref secKeysExtraMem);
			if (i != 0)
				return i;

			if (keyCnt == 0)
				return i;

			arrKeyInfo = new UARecord[keyCnt];
			for (int j = 0; j < keyCnt; j++)
				arrKeyInfo[j] = new UARecord();

			// cnt keeps the number of records allocated, so the finally block visits each one even
			// if a later pass changes keyCnt.
			cnt = keyCnt;
			secKeysExtraMem = 0;

			i = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, arrKeyInfo, ref keyCnt, IntPtr.Zero, ref secKeysExtraMem);
			if (i != 0)
				return i;

			if (keyCnt == 0)
				return i;

			try
			{
				for (int j = 0; j < keyCnt; j++)
				{
					if (arrKeyInfo[j].datalen != 0)
						arrKeyInfo[j].data = Marshal.AllocHGlobal(arrKeyInfo[j].datalen);
				}


				cnt = keyCnt;
				secKeysExtraMem = 0;

				i = UCLCTX_GetKeysFromPBContainer(jksData, jksData.Length, password, null, 0, arrKeyInfo, ref keyCnt, IntPtr.Zero, ref secKeysExtraMem);
				if (i != 0)
					return i;
                
                if (keyCnt == 0)
					return i;

				// Keys with zero length stay null, keeping indices aligned with the container's
				// key order.
				keys = new byte[keyCnt][];
				for (int j = 0; j < keyCnt; j++)
				{
					if (arrKeyInfo[j].datalen != 0)
					{
						keys[j] = new byte[arrKeyInfo[j].datalen];
						Marshal.Copy(arrKeyInfo[j].data, keys[j], 0, arrKeyInfo[j].datalen);
					}
					else
						keys[j] = null;
				}
			}
			finally
			{
				for (int j = 0; j < cnt; j++)
				{
					if (arrKeyInfo[j].data != IntPtr.Zero)
						Marshal.FreeHGlobal(arrKeyInfo[j].data);
				}
			}

			return i;
		}

		//////////////////////////////////////////////////////////////////////////////////////////
		// DSaaS
		//////////////////////////////////////////////////////////////////////////////////////////
		public static int CreateSelfSignedCertificate(string password, out byte[] privateKey, out byte[] certNew)
		{
			// Both the private key and the certificate are sized in one pass and filled in the
			// next, using the enDSTU4145_KUPINA_PB6 scheme. On a failed second pass both outputs
			// hold untrimmed arrays.
			int privKeyLen = 0, certLen = 0;

			int i = UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, password, null, ref privKeyLen, null, ref certLen);
			if (i != 0)
			{
				privateKey = null;
				certNew = null;
				return i;
			}
			privateKey = new byte[privKeyLen];
			certNew = new byte[certLen];

			i = UCLCTX_CreateSelfSignedCertificate(IntPtr.Zero, TenSigningScheme.enDSTU4145_KUPINA_PB6, password, privateKey, ref privKeyLen, certNew, ref certLen);
			if (i == 0)
			{
				if (privateKey.Length != privKeyLen) Array.Resize<byte>(ref privateKey, privKeyLen);
				if (certNew.Length != certLen) Array.Resize<byte>(ref certNew, certLen);
			}

			return i;
		}

		public static int EncryptDataSSCForRecipients(byte[] data, byte[] cert, byte[] privateKey, string password, List<byte[]> recipientCerts, out byte[] envelope)
		{
			// Each recipient certificate is copied into unmanaged memory for the native call.
			// These copies are freed after both passes, whether or not they succeed.
			UARecord[] recRecipientCerts = new UARecord[recipientCerts.Count];
			int j = 0;
			foreach (byte[] recipientCert in recipientCerts)
			{
				recRecipientCerts[j].data = Marshal.AllocHGlobal(recipientCert.Length);
				Marshal.Copy(recipientCert, 0, recRecipientCerts[j].data, recipientCert.Length);
				recRecipientCerts[j].datalen = recipientCert.Length;
				j++;
			}

			int i, envelopeLen = 0;

			envelope = null;
			i = UCLCTX_EncryptDataSSCForRecipients(data, data.Length, cert, cert.Length, privateKey, privateKey.Length, password,
				recRecipientCerts, recRecipientCerts.Length,
				null, ref envelopeLen);

			if (i == 0)
			{
				envelope = new byte[envelopeLen];
				i = UCLCTX_EncryptDataSSCForRecipients(data, data.Length, cert, cert.Length, privateKey, privateKey.Length, password,
				recRecipientCerts, recRecipientCerts.Length,
				envelope, ref envelopeLen);

				if ((i == 0) && (envelopeLen != envelope.Length)) Array.Resize<byte>(ref envelope, envelopeLen);
			}

			foreach (UARecord arrUser in recRecipientCerts)
				Marshal.FreeHGlobal(arrUser.data);

			return i;
		}

		public static int DecryptDataSSC(byte[] envelope, byte[] privateKey, string password, byte[] cert, byte[] certOriginator, out byte[] data)
		{
			int i, dataLen = 0;

			data = null;
			// certOriginator is optional, and null is passed with length 0. cert is required.
			i = UCLCTX_DecryptDataSSC(envelope, envelope.Length, privateKey, privateKey.Length, password, certOriginator, certOriginator != null ? certOriginator.Length : 0,
				cert, cert.Length, null, ref dataLen);

			if (i == 0)
			{
				data = new byte[dataLen];
				i = UCLCTX_DecryptDataSSC(envelope, envelope.Length, privateKey, privateKey.Length, password, certOriginator, certOriginator != null ? certOriginator.Length : 0,
					cert, cert.Length, data, ref dataLen);
				if ((i == 0) && (dataLen != data.Length)) Array.Resize<byte>(ref data, dataLen);
			}

			return i;
		}

		public static int Dongles_Init(out int errProviderNum)
		{
			// The init counter is reference-counted. Only the call that raises it to 1 initialises
			// the native library. Later calls return 0 with errProviderNum 0. The native init
			// itself runs outside the lock.
			lock (_locker)
			{
				_UniCryptTokenInits++;
				if (_UniCryptTokenInits != 1)
				{
					errProviderNum = 0;
					return 0;
				}
			}

			return UCLDongles_Init(out errProviderNum);
		}

		public static int Dongles_Term()
		{
			lock (_locker)
			{
				// Only the call that brings the counter back to 0 terminates the native library.
				// Dongles_Init and Dongles_Term must therefore be called in pairs.
				_UniCryptTokenInits--;
				if (_UniCryptTokenInits != 0)
					return 0;
			}

			return UCLDongles_Term();
		}

		public static int Dongles_EnumTokens(out UADonglesTokenInfo[] tokens)
		{
			int i;
			int cnt = 0;
			i = TranslateError(UCLDongles_EnumTokens(null, ref cnt));
			// With no local carrier the server's carriers are still listed below.
			if (i != 0)
			{
				tokens = null;
				return i;
			}

			tokens = new UADonglesTokenInfo[cnt];
			i = TranslateError(UCLDongles_EnumTokens(tokens, ref cnt));
			// A failed fill or a zero count leaves tokens null, and the method still goes on to
			// merge the server tokens.
			if (i != 0 || cnt == 0)
			{
				tokens = null;
			}
			else
			{
				if (cnt != tokens.Length)
					Array.Resize(ref tokens, cnt);
			}

			UADonglesTokenInfo[] serverTokens;
			if (ServerToken != null && ServerToken.Dongles_EnumTokens(out serverTokens) == 0 && serverTokens != null)
			{
				List<UADonglesTokenInfo> newTokens = new List<UADonglesTokenInfo>();
				if (tokens == null)
				{
					// With no local tokens, the server array is used as it stands.
					tokens = serverTokens;
				}
				else
				{
					foreach (var st in serverTokens)
					{
						bool exists = false;
						foreach (var t in tokens)
						{
							// A server token is a duplicate when both its manufacturer ID and its
							// serial number equal those of a local token.
							if ((String.Compare(st.TokenManufacturerID, t.TokenManufacturerID) == 0) && (String.Compare(st.TokenSerialNumber, t.TokenSerialNumber) == 0))
							{
								exists = true;
								break;
							}
						}
						if (!exists)
							newTokens.Add(st);
					}

					if (newTokens.Count > 0)
					{
						// Server-only tokens are appended after the local ones. For example, 2
						// local tokens and 1 new server token give an array of 3, with the server
						// token at index 2.
						Array.Resize(ref tokens, newTokens.Count + (tokens == null ? 0 : tokens.Length));

						Array.Copy(newTokens.ToArray(), 0, tokens, (tokens == null ? 0 : tokens.Length) - newTokens.Count, newTokens.Count);
					}
				}
			}

			// The status of the local enumeration is returned, even when server tokens were
			// merged.
			return i;
		}

		public static int Dongles_GetTokenInfo(UADongleId id, out UADonglesTokenInfo tokenInfo)
		{
			// Remote slots go to ServerToken when it is set. A null SlotId is sent to the native
			// library as slot 0.
			if (id.RemoteSlot && ServerToken != null)
				return ServerToken.Dongles_GetTokenInfo(id, out tokenInfo);

			tokenInfo = new UADonglesTokenInfo();

			return TranslateError(UCLDongles_GetTokenInfo(id.ProviderName, id.SlotId ?? 0, ref tokenInfo));
		}
		
		/// <summary>
		/// Key listing connects without a password, enumerates in two passes, and always
		/// disconnects in the finally block.
		/// </summary>
		public static int Dongles_EnumTokenKeys(UADongleId id, out UADonglesKeyInfo[] keys)
		{
			int i;
			int cnt = 0;
			if (id.RemoteSlot && ServerToken != null)
			{
				i = ServerToken.Dongles_EnumTokenKeys(id, out keys);
				return i;
			}

			int keyTag;
			i = Dongles_ConnectKey(id, null, out keyTag);
			try
			{
			
				i = TranslateError(UCLDongles_EnumTokenKeys(keyTag, null, ref cnt));
				if (i != 0 || cnt == 0)
				{
					keys = null;
					return i;
				}

				keys = new UADonglesKeyInfo[cnt];
				i = TranslateError(UCLDongles_EnumTokenKeys(keyTag, keys, ref cnt));
				if (i != 0 || cnt == 0)
				{
					keys = null;
				}
				else
				{
					if (cnt != keys.Length)
						Array.Resize(ref keys, cnt);
				}


				
			}
			finally
			{
				Dongles_DisconnectKey(keyTag);
			}

			return i;
		}

		/// <summary>
		/// A token counts as present when any local or server token has the same serial number.
		/// Manufacturer ID is not compared here.
		/// </summary>
		public static bool Dongles_Exists(UADongleId id)
		{
			UADonglesTokenInfo[] tokens;
			if (Dongles_EnumTokens(out tokens) != 0)
				return false;
			if (tokens == null)
				return false;

			foreach (UADonglesTokenInfo t in tokens)
				if (t.TokenSerialNumber == id.TokenSerialNumber)
					return true;

			return false;
		}

		/// <summary>
		/// Connects to a token found by serial number in a fresh enumeration. Any enumeration
		/// failure, or no match, is reported as UCLDONGLES_ERROR_TOKEN_NOT_PRESENT.
		/// </summary>
		public static int Dongles_ConnectKey(UADongleId id, string password, out int keyTag)
		{
			UADonglesTokenInfo[] tokens;
			int i = Dongles_EnumTokens(out tokens);
			bool exists = false;
			keyTag = 0;

			if (i != 0)
				return (int)TErrorCode.UCLDONGLES_ERROR_TOKEN_NOT_PRESENT;

			if (tokens != null)
			{
				foreach (UADonglesTokenInfo t in tokens)
				{
					if (t.TokenSerialNumber == id.TokenSerialNumber)
					{
						// token exists
						exists = true;
						// The caller's id is replaced by the one built from the enumerated token,
						// so the provider name and slot come from the current enumeration.
						id = UADongleId.FromInfo(t);
						break;
					}
				}
			}

			if (!exists)
				return (int)TErrorCode.UCLDONGLES_ERROR_TOKEN_NOT_PRESENT;

			return TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId ?? 0, password, out keyTag));
		}

		public static int Dongles_DisconnectKey(int keyTag)
		{
			return TranslateError(UCLDongles_DisconnectKey(keyTag));
		}

		public static int Dongles_InitSlot(UADongleId id, string userPassword)
		{
			int i;
			UADonglesTokenInfo ti;

			// The current token label is read first so it can be passed back to the slot
			// initialisation. An empty string goes in the position before the user password.
			i = Dongles_GetTokenInfo(id, out ti);
			if (i != 0)
				return i;


			i = TranslateError(UCLDongles_InitSlot(id.ProviderName, id.SlotId ?? 0, string.Empty, userPassword, ti.TokenLabel));
			return i;
		}

		public static int Dongles_ChangePassword(UADongleId id, string oldPassword, string newPassword)
		{
			return TranslateError((UCLDongles_ChangePassword(id.ProviderName, id.SlotId ?? 0, oldPassword, newPassword)));
		}

		public static int Dongles_GetKeyLabel(UADongleId id, string keyId, out string label)
		{
			int i;
			// The native call writes at most sb.Capacity characters, here 256. label is set only
			// when the call succeeds.
			StringBuilder sb = new StringBuilder(256);

			label = null;

			int keyTag;
			i = Dongles_ConnectKey(id, null, out keyTag);
			if (i != 0)
				return i;

			try
			{
				i = TranslateError(UCLDongles_GetKeyLabel(keyTag, keyId, sb, sb.Capacity));
			}
			finally
			{
				Dongles_DisconnectKey(keyTag);
			}

			if (i == 0)
				label = sb.ToString();

			return i;
		}

		public static int Dongles_SetKeyLabel(UADongleId id, string password, string keyId, string label)
		{
			int i;

			int keyTag;
			// Connecting with the password is required before the change. The key is disconnected
			// even if the change fails.
			i = Dongles_ConnectKey(id, password, out keyTag);
			if (i != 0)
				return i;

			try
			{
				i = TranslateError(UCLDongles_SetKeyLabel(keyTag, keyId, label));
			}
			finally
			{
				Dongles_DisconnectKey(keyTag);
			}

			return i;
		}

		public static int Dongles_DeleteKey(UADongleId id, string password, string keyId)
		{
			int i;

			int keyTag;
			i = Dongles_ConnectKey(id, password, out keyTag);
			if (i != 0)
				return i;

			try
			{
				i = TranslateError(UCLDongles_DeleteKey(keyTag, keyId));
			}
			finally
			{
				Dongles_DisconnectKey(keyTag);
			}

			return i;
		}

		/// <summary>
		/// Plain connect-key handling applies exactly when the id does not use named keys.
		/// </summary>
		private static bool Dongles_UseConnectKey(UADongleId id)
		{
			return !id.UseNamedKeys;
		}

		/// <summary>
		/// For named keys, builds user, then "##", then tokenPass, then a CRLF line break, then
		/// keyPass, dropping the user part or the key part when empty. For example, "u", "t", "k"
		/// give "u##t\r\nk". Without named keys, only keyPass is returned.
		/// </summary>
		public static string Dongles_Pass(bool useNamedKeys, string user, string tokenPass, string keyPass)
		{
			if (useNamedKeys)
			{
				StringBuilder sb = new StringBuilder();
				if (!String.IsNullOrEmpty(user))
				{
					sb.Append(user);
					sb.Append("##");
				}
				sb.Append(tokenPass);
				if (!String.IsNullOrEmpty(keyPass))
				{
					sb.Append("\r\n");
					sb.Append(keyPass);
				}
				return sb.ToString();
			}

			return keyPass;
		}

		public unsafe static bool Dongles_NamedKeyExists(UADongleId id, string subjectKeyId)
		{
			if (id.RemoteSlot && ServerToken != null)
			{
				return ServerToken.Dongles_NamedKeyExists(id, subjectKeyId);
			}

			int i;
			int tag;

			// This connects directly through the native call, without the serial-number lookup in
			// Dongles_ConnectKey.
			i = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId ?? 0, null, out tag));
			// After a token error, the token list is enumerated once and the connection is retried
			// a single time. The enumeration result itself is ignored.
			if (i == (int)TErrorCode.UCLDONGLES_ERROR_TOKEN || i == (int)CryptErrors.CRYPT_E_TOKEN)
			{
				UADonglesTokenInfo[] tokens;
				Dongles_EnumTokens(out tokens);
				i = TranslateError(UCLDongles_ConnectKey(id.ProviderName, id.SlotId ?? 0, null, out tag));
			}

			if (i != 0)
				return false;

			// The 256-byte buffer only receives the search output. Just the status decides the
			// result, and the buffer is discarded.
			byte[] buff = new byte[256];
			fixed (byte* pBuf = buff)
				i = UCLDongles_FindNamedKey(tag, subjectKeyId, (IntPtr)pBuf, 256);
			UCLDongles_DisconnectKey(tag);
			return i == 0;
		}


		public static string GetErrorStr(CryptErrors err)
		{
			return GetErrorStr((int)err);
		}

		/// <summary>
		/// Maps status codes from CryptErrors, TErrorCode and SIGNER_STATUS to message text. C#
		/// requires the case values to be distinct, so these enums cannot share a numeric code
		/// here. CRYPT_E_ASN1 and CRYPT_E_SIGNATURE share one message. Unknown codes return
		/// MsgErrorNumber followed by the number.
		/// </summary>
		public static string GetErrorStr(int err)
		{
			switch(err)
			{
				case (int)CryptErrors.CRYPT_OK:
					return Msg.MsgSuccessfully;
				case (int)CryptErrors.CRYPT_E_NOMEM:
					return Msg.MsgBuffEmpty;
				case (int)CryptErrors.CRYPT_E_NOT_INITIALIZED:
					return Msg.MsgNoCryptoLibInit;
				case (int)CryptErrors.CRYPT_E_ISSUER_INFO:
					return Msg.MsgUnableGetCertInfo;
				case (int)CryptErrors.CRYPT_E_KEYUSAGE:
					return Msg.MsgCerCannotBeUsed;
				case (int)CryptErrors.CRYPT_E_CANCELED:
					return Msg.MsgPwdEnterCancel;
				case (int)CryptErrors.CRYPT_E_NOTMATCH_CERTIFICATE_KEY:
					return Msg.ECryptSkNotMatch;
				case (int)CryptErrors.CRYPT_E_KEY:
					return Msg.MsgIncorrectPrivateKeyFormat;
				case (int)CryptErrors.CRYPT_E_BADPASS:
					return Msg.ECryptBadPassword;
				case (int)CryptErrors.CRYPT_E_ASN1:
					return Msg.MsgIncorrectBuffFormat;
				case (int)CryptErrors.CRYPT_E_SIGNATURE:
					return Msg.MsgIncorrectBuffFormat;
				case (int)CryptErrors.CRYPT_E_INVALID_DATA:
					return Msg.MsgInvalidSign;
				case (int)CryptErrors.CRYPT_E_UNKNOWN:
					return Msg.MsgInternalErr;
				case (int)CryptErrors.CRYPT_E_FILE:
					return Msg.MsgBufferCorrupted;
				case (int)CryptErrors.CRYPT_E_UNSUPPORTED:
					return Msg.MsgFunctionNotSupported;
				case (int)CryptErrors.CRYPT_E_GET_CERT_FAILED:
					return Msg.MsgCertVerifByRoot;
				case (int)CryptErrors.CRYPT_E_TOKEN:
					// The token error message is formatted with an empty argument.
					return string.Format(Msg.ECryptTokenErr, "");
				case (int)CryptErrors.CRYPT_E_NO_MSG_DIGEST:
					return Msg.MsgHashCodeMissing;
				case (int)CryptErrors.CRYPT_E_HASH_UNSUPPORTED:
					return Msg.MsgHashNotSupported;
				case (int)CryptErrors.CRYPT_E_ENCODE:
					return Msg.MsgRequestEncodingError;
				case (int)CryptErrors.CRYPT_E_SHELL_ENCODE:
					return Msg.MsgShellEncodingError;
				case (int)CryptErrors.CRYPT_E_CONNECT:
					return Msg.MsgConnectionError;
				case (int)CryptErrors.CRYPT_E_TSP_BAD_RESPONSE:
					return Msg.MsgServerRespErr;
				case (int)CryptErrors.CRYPT_E_TSP_TIMESTAMP_NOT_MATCH:
					return Msg.MsgTimeStampNotMatch;
				case (int)CryptErrors.CRYPT_E_CERT_REVOKED:
					return Msg.MsgCertRevoked;
				case (int)TErrorCode.UCLDONGLES_ERROR_TOKEN:
					return Msg.MsgTockenError;
				case (int)TErrorCode.UCLDONGLES_ERROR_TOKEN_NOT_PRESENT:
					return Msg.MsgTockenNotPresentError;
				case (int)SIGNER_STATUS.SIGNER_STATUS_SERVER_ERROR:
					return Msg.MSG_SMARTID_SERVER_ERROR;
				case (int)SIGNER_STATUS.SIGNER_STATUS_REQUEST_PROCESSING:
					return Msg.MSG_SMARTID_REQUEST_PROCESSING;
				case (int)SIGNER_STATUS.SIGNER_STATUS_WAINTING_FOR_USER_CONFIRMATION:
					return Msg.MSG_SMARTID_WAITING_FOR_USER_CONFIRMATION;
				case (int)SIGNER_STATUS.SIGNER_STATUS_CRYTOGRAPHY_ERROR:
					return Msg.MSG_SMARTID_CRYTOGRAPHY_ERROR;
				case (int)SIGNER_STATUS.SIGNER_STATUS_REQUEST_NOT_FOUND:
					return Msg.MSG_SMARTID_REQUEST_NOT_FOUND;
				case (int)SIGNER_STATUS.SIGNER_STATUS_REQUEST_VALIDATION_ERROR:
					return Msg.MSG_SMARTID_DATA_VALIDATION_ERROR;
				case (int)SIGNER_STATUS.SIGNER_STATUS_INVALID_QUERY_PARAMETER:
					return Msg.MSG_SMARTID_INVALID_QUERY_PARAMETER;
				case (int)SIGNER_STATUS.SIGNER_STATUS_ACCESS_NOT_GRANTED:
					return Msg.MSG_SMARTID_ACCESS_NOT_GRANTED;
				case (int)SIGNER_STATUS.SIGNER_STATUS_CERTIFICATE_NOT_FOUND:
					return Msg.MSG_SMARTID_CERTIFICATE_NOT_FOUND;
				case (int)SIGNER_STATUS.SIGNER_STATUS_PRIVATE_KEY_NOT_FOUND:
					return Msg.MSG_SMARTID_PRIVATE_KEY_NOT_FOUND;
				case (int)SIGNER_STATUS.SIGNER_STATUS_INVALID_PRIVATE_KEY_PASSWORD:
					return Msg.MSG_SMARTID_INVALID_PRIVATE_KEY_PASSWORD;
				default:
					return Msg.MsgErrorNumber + err.ToString();
			}
		}
    }
}
