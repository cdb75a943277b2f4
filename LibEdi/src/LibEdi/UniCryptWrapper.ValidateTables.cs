/*
 * Wraps a native cryptographic library behind static methods and holds the state those wrappers
 * share. The methods merge several detached signatures into one container and attach a document,
 * hash data, check a certificate's end date, flag signers by issuer key and timestamp, and verify
 * a signed buffer. Most native calls follow a two-call pattern. The first call passes a null
 * output buffer so the library reports the size it needs, the second fills a buffer of that size,
 * and the result is then trimmed to the length actually written. The rest of the class declares
 * the delegate types and function table for the library, shared constants, caches, the timestamp
 * host list, and the table for recognising buffer types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace LibEdi
{
	public static partial class UniCryptWrapper
	{
		/// <summary>
		/// With two or more signatures, each is copied to unmanaged memory and the library merges
		/// them. A single signature is used as it is, and an empty sequence returns 1 at once. On
		/// success the document is then added as content. The return value is 0 on success or the
		/// library's code from the first failing call, and container holds usable data only when it
		/// is 0.
		/// </summary>
		public static int MergeSignedData(byte[] doc, IEnumerable<byte[]> p7sSigns, bool checkGostHash, out byte[] container)
		{
			int lResult = 0;
			UARecord[] buffers;
			int len = 0;

			container = null;

			// Count() and First() each enumerate p7sSigns, so a lazy sequence must produce the
			// same items every time it is walked.
			if (p7sSigns.Count() > 1)
			{
				buffers = new UARecord[p7sSigns.Count()];
				int i = 0;
				foreach (byte[] p7s in p7sSigns)
				{
					// Each UARecord carries a raw pointer and length, so every signature needs its
					// own unmanaged copy; the copies must outlive both merge calls.
					buffers[i].data = Marshal.AllocHGlobal(p7s.Length);
					Marshal.Copy(p7s, 0, buffers[i].data, p7s.Length);
					buffers[i].datalen = p7s.Length;
					i++;
				}
				// The sizing call writes only the required length into len. For example, if len
				// comes back as 4096, a 4096-byte buffer is allocated and passed to the second
				// call.
				lResult = UCLCTX_MergeSignedData(buffers, buffers.Length, checkGostHash, null, ref len);
				if (lResult == 0)
				{
					container = new byte[len];
					lResult = UCLCTX_MergeSignedData(buffers, buffers.Length, checkGostHash, container, ref len);
					// The library may write fewer bytes than it first reported, so the array is
					// shrunk to the final len.
					if (lResult == 0 && len != container.Length)
						Array.Resize(ref container, len);
				}

				// The copies are released after the merge whatever its result, because the loop
				// above allocated one for every signature.
				foreach (UARecord ua in buffers)
					Marshal.FreeHGlobal(ua.data);
			}
			else if (p7sSigns.Count() == 1)
				// Нет смысла мержить контейнер с единственным подписантом, если мы его и так знаем
				container = p7sSigns.First();
			else
				return 1;

			// Нет контента, либо happy-path
			if (lResult == 0)
			{
				// The merged (or single) container stays in p7scont as input while container is
				// replaced by the output. On the single-signer path this is the caller's own
				// array.
				byte[] p7scont = container;
				// len still holds the merged size here, so it is reset before the sizing call.
				len = 0;
				// The sizing call for adding content, with the same two-pass pattern as the merge.
				lResult = UCLCTX_AddContent(p7scont, p7scont.Length, doc, doc.Length, null, ref len);
				if (lResult == 0)
				{
					container = new byte[len];
					lResult = UCLCTX_AddContent(p7scont, p7scont.Length, doc, doc.Length, container, ref len);
					if (lResult == 0 && len != container.Length)
						Array.Resize(ref container, len);
				}
			}
			return lResult;
		}

		/// <summary>
		/// Hashes data with whatever the library selects from the given certificate, using the
		/// sizing call then the filling call. On any nonzero code, hash is null and that code is
		/// returned. On success, hash is trimmed to the length the library reported.
		/// </summary>
		public static int HashDataAlg(byte[] data, byte[] cert, out byte[] hash)
		{
			int lSize = 0;
			int lResult = UCLCTX_HashData(data, data.Length, cert, cert.Length, null, ref lSize);

			if (lResult != 0)
			{
				hash = null;
				return lResult;
			}

			hash = new byte[lSize];
			lResult = UCLCTX_HashData(data, data.Length, cert, cert.Length, hash, ref lSize);
			if (lResult != 0)
			{
				hash = null;
				return lResult;
			}

			// The second call may report a smaller size than the first, so the array is cut to
			// lSize.
			if (hash.Length != lSize)
				Array.Resize(ref hash, lSize);

			return lResult;
		}

		/// <summary>
		/// Returns the parse error unchanged if the certificate cannot be read, 70 if its end date
		/// is before today, and 0 otherwise.
		/// </summary>
		public static int CertCheckExpired(byte[] Cert)
		{
			UACertInfo lCertInfo = new UACertInfo();
			int lResult = UCL_Cert_GetStructB(Cert, out lCertInfo);
			// DateTime.Today is midnight, so a certificate whose end date falls on today does not
			// count as expired.
			if (lResult == 0 && lCertInfo.GetDateEnd < DateTime.Today)
				lResult = 70;

			return lResult;
		}

		/// <summary>
		/// isValid starts at 1 and drops to 0 when any signer passes two checks: its certificate's
		/// authority key identifier, upper-cased, equals the class field authorityKeyIdentifier,
		/// and its signature timestamp was generated at or after a fixed cutoff. With
		/// getExtendedInfo, each such signer's extended certificate info is appended, so the list
		/// must not be null then. Any exception also sets isValid to 0.
		/// </summary>
		public static int ValidateSK(byte[] inBuf, bool getExtendedInfo, out int isValid, ref List<UAExtCertInfo> lstInvalidCertInfo)
		{
			isValid = 1;
			var lError = 0;
			try
			{
				UACADESInfo[] lCadesInfos;
				lError = CadesGetInfo(inBuf, out lCadesInfos);
				if (lError == (int)RCTenErrors.TENERR_NOERROR)
				{
					foreach (var lCadesInfo in lCadesInfos)
					{
						// The signer certificate lives in unmanaged memory referenced by the CAdES
						// info, so it is copied into a managed array before parsing.
						byte[] lCertBuf = new byte[lCadesInfo.signerCert.datalen];
						Marshal.Copy(lCadesInfo.signerCert.data, lCertBuf, 0, lCertBuf.Length);
						UAExtCertInfo lCertInfo1;
						// Only the parsed identifier is upper-cased, so the stored
						// authorityKeyIdentifier must already be upper case to match.
						if (UCL_Cert_GetExtStructB(lCertBuf, out lCertInfo1) == 0 && lCertInfo1.authorityKeyIdentifier.ToUpper() == authorityKeyIdentifier)
						{
							UATSInfo lTSInfo = new UATSInfo();
							// lError takes the result of this lookup, so the method returns the
							// code from the last matching signer's timestamp call rather than from
							// CadesGetInfo.
							lError = UCLCTX_GetTimestampInfoPtr(lCadesInfo.signatureTS.data, lCadesInfo.signatureTS.datalen, ref lTSInfo);
							// A matching signer timestamped before the cutoff leaves isValid
							// unchanged.
							if (lTSInfo.GetGenTime >= new DateTime(2022, 11, 1, 17, 47, 0))
							{
								if (getExtendedInfo)
								{
									UACertInfo lCertInfo;
									UCL_Cert_GetStructB(lCertBuf, out lCertInfo);
									lstInvalidCertInfo.Add(lCertInfo1);
								}
								isValid = 0;
							}
						}
					}
				}
				return lError;
			}
			catch (Exception)
			{
				// An exception is treated as invalid, and lError is returned as it stood when the
				// exception occurred.
				isValid = 0;
				return lError;
			}
		}

		/// <summary>
		/// A null buffer gives -1. Otherwise the library verifies it with room for 256 per-signer
		/// results. Only the translated return code comes back, and the result array is discarded.
		/// </summary>
		public static int CadesSignVerify(byte[] inBuff)
		{
			if (inBuff == null)
				return -1;

			int[] lResult = new int[256];
			// lCount tells the library how many slots lResult has, and it must agree with that
			// array's length.
			int lCount = 256;
			return TranslateError(UCLCTX_Verify(inBuff, inBuff.Length, lResult, ref lCount));
		}

		private static int isUniCryptInited = 0;
		private static int _UniCryptTokenInits = 0;
		private static int _NmrDefaultCryptLib = 9;
		/// <summary>
		/// Starts null; the native entry points are reached through this table once it is filled.
		/// </summary>
		static TUCLD _UCLD = null;
		static int _UniCryptCPId = 0;
		static int roRemoveSignerCertificate = 1;

		/// <summary>
		/// These names are ASCII with a trailing NUL, so they can be passed as C strings, and each
		/// array length includes the terminator.
		/// </summary>
		public static byte[] cEDI_MEDOC_XCHG = Encoding.ASCII.GetBytes("MEDOC_XCHG" + '\0');
		public static byte[] cEDI_DATA = Encoding.ASCII.GetBytes("DATA" + '\0');
		public static byte[] cUA1_SIGN = Encoding.ASCII.GetBytes("UA1_SIGN" + '\0');

		static byte[] cDisChkRoot = Encoding.ASCII.GetBytes("$$$DisChkRoot$$$" + '\0');
		static byte[] cCERTCRYPT = Encoding.ASCII.GetBytes("CERTCRYPT" + '\0');
		static byte[] cTRANSPORTABLE = Encoding.ASCII.GetBytes("TRANSPORTABLE" + '\0');
		static byte[] cPACKED_XML = Encoding.ASCII.GetBytes("PACKED_XML" + '\0');
		/// <summary>
		/// CRLF separator used as a string, not as a byte array like the neighbouring constants.
		/// </summary>
		static readonly string cZPTRANS_HD_DLM = "\r\n";
		static byte[] cZPOSTTRANSPORTABLE = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE" + '\0');
		/// <summary>
		/// Unlike the other byte constants, it has no NUL terminator: these are the two bytes that
		/// begin a ZIP archive, meant for a prefix comparison.
		/// </summary>
		static byte[] cZIP_FILE = Encoding.ASCII.GetBytes("PK");
		/// <summary>
		/// Shared lock object for the static state in this class.
		/// </summary>
		static object _locker = new object();

		/// <summary>
		/// Holding the delegate in a static field keeps it reachable, which matters if native code
		/// keeps the function pointer made from it.
		/// </summary>
		private static TUCLD_Logger _LoggerDelegate = new TUCLD_Logger(DLogger);

		/// <summary>
		/// Static caches keyed by string and shared by all callers; Dictionary is not safe for
		/// concurrent writes without outside locking.
		/// </summary>
		static readonly Dictionary<string, byte[]> Certs = new Dictionary<string, byte[]>();
		static readonly Dictionary<string, UAExtCertInfo> CertInfos = new Dictionary<string, UAExtCertInfo>();

		static Dictionary<string, int> certACSK = new Dictionary<string, int>();

		#region Delegates

		/// <summary>
		/// Sequential layout with Pack = 1 makes the fields line up one after another with the
		/// native table of function pointers. Their order must match that table exactly, because
		/// inserting or reordering a field would bind every later delegate to the wrong function.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		class TUCLD
		{
			public TUCLD_InitF UCLD_InitF;
			public TUCLD_InitM UCLD_InitM;
			public TUCLD_Term UCLD_Term;
			public TUCLD_ThrdInit UCLD_ThrdInit;
			public TUCLD_ThrdTerm UCLD_ThrdTerm;
			public TUCLD_Buffer_GetType UCLD_Buffer_GetType;
			public TUCLD_Buffer_GetNmr UCLD_Buffer_GetNmr;
			public TUCLD_CheckLibNmr UCLD_CheckLibNmr;
			public TUCLD_CheckLibName UCLD_CheckLibName;
			public TUCLD_CheckLibIdx UCLD_CheckLibIdx;
			public TUCLD_GetLibIdxR UCLD_GetLibIdxR;
			public TUCLD_GetLibIdxN UCLD_GetLibIdxN;
			public TUCLD_GetLibNmr UCLD_GetLibNmr;
			public TUCLD_GetLibCSKName UCLD_GetLibCSKName;
			public TUCLD_GetLibCanChkSgnCompl UCLD_GetLibCanChkSgnCompl;
			public TUCLD_Sign_MakeP UCLD_Sign_MakeP;
			public TUCLD_Sign_CheckValidP UCLD_Sign_CheckValidP;
			public TUCLD_Crypt_EncryptP UCLD_Crypt_EncryptP;
			public TUCLD_Crypt_DecryptP UCLD_Crypt_DecryptP;
			public TUCLD_Cert_CheckSKMatchB UCLD_Cert_CheckSKMatchB;
			public TUCLD_Cert_GetStructB UCLD_Cert_GetStructB;
			public TUCLD_Sign_MakeIntSignsP UCLD_Sign_MakeIntSignsP;
			public TUCLD_Sign_RemoveIntSignsP UCLD_Sign_RemoveIntSignsP;
			public TUCLD_Sign_CheckIntSignsP UCLD_Sign_CheckIntSignsP;
			public TUCLD_Sign_CheckDecrSignsP UCLD_Sign_CheckDecrSignsP;
			public TUCLD_Crypt_GetHashP UCLD_Crypt_GetHashP;
			public TUCLD_Crypt_GetHashSignP UCLD_Crypt_GetHashSignP;
			public TUCLD_Crypt_GetHashCryptP UCLD_Crypt_GetHashCryptP;
			public TUCLD_FreeBlk UCLD_FreeBlk;
			public TUCLD_Timestamp_MakeP UCLD_Timestamp_MakeP;
			public TUCLD_Timestamp_MakeHP UCLD_Timestamp_MakeHP;
			public TUCLD_Timestamp_RemoveP UCLD_Timestamp_RemoveP;
			public TUCLD_Timestamp_CheckValidP UCLD_Timestamp_CheckValidP;
			public TUCLD_Timestamp_GetP UCLD_Timestamp_GetP;
			public TUCLD_Timestamp_GetDataP UCLD_Timestamp_GetDataP;
			public TUCLD_OCSP_Check UCLD_OCSP_Check;
			public TUCLD_Symmetric UCLD_Symmetric;
			public TUCLD_StreamEncryptionInit UCLD_StreamEncryptionInit;
			public TUCLD_StreamEncryptionProcess UCLD_StreamEncryptionProcess;
			public TUCLD_StreamEncryptionEnd UCLD_StreamEncryptionEnd;
			public TUCLD_GetRandom UCLD_GetRandom;
			public TUCLD_CreateSimpleCertRequest UCLD_CreateSimpleCertRequest;
			public TUCLD_Crypt_EncryptExP UCLD_Crypt_EncryptExP;
			public TUCLD_ChangeKeyPassword UCLD_ChangeKeyPassword;
			public TUCLD_Cert_Verify UCLD_Cert_Verify;
			public TUCLD_Crypt_EncryptGrp UCLD_Crypt_EncryptGrp;
			public TUCLD_CRL_GetInfo UCLD_CRL_GetInfo;
			public TUCLD_CRL_Verify UCLD_CRL_Verify;
			public TUCLD_Cert_GetExtStructB UCLD_Cert_GetExtStructB;
			public TUCLD_Crypt_MULTI_Encrypt UCLD_Crypt_MULTI_Encrypt;
			public TUCLD_Crypt_MULTI_GetCerts UCLD_Crypt_MULTI_GetCerts;
			public TUCLD_Sign_MakeExt UCLD_Sign_MakeExt;
			public TUCLD_Sign_CheckValidExt UCLD_Sign_CheckValidExt;
			public TUCLD_Crypt_EnumRecipients UCLD_Crypt_EnumRecipients;
			public TUCLD_ConvertKeyContainerQLToIIT UCLD_ConvertKeyContainerQLToIIT;
			public TUCLD_SetupLogger UCLD_SetupLogger;
		}

		#endregion

		#region TS

		/// <summary>
		/// A timestamp server endpoint. It counts as enabled only while ErrorDate is
		/// DateTime.MinValue, so storing any error time turns it off until the value is reset.
		/// </summary>
		private class TSHost
		{
			public string Host;
			public ushort Port;
			public DateTime ErrorDate;

			public bool Enabled
			{
				get
				{
					return ErrorDate == DateTime.MinValue;
				}
			}
		}

		/// <summary>
		/// Shared timestamp-server state, starting null, with _LastAllTSDisabled starting at
		/// DateTime.MinValue.
		/// </summary>
		static Random TSRandom = null;
		static List<TSHost> _TSHosts = null;
		static DateTime _LastAllTSDisabled = DateTime.MinValue;

		#endregion
		/// <summary>
		/// All native delegates use StdCall, and CharSet.Ansi makes their string parameters marshal
		/// as ANSI C strings.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TQLCTX_GetCertsFromPBContainer(byte[] PBKey, int PBKeyLen, [In, Out]UARecord[] Certs, ref int CertsCnt, int bOnlyUserCerts);

		/// <summary>
		/// requestIdHex is an output buffer marshalled as exactly 65 bytes, so callers must pass an
		/// array of at least that length.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_CADESAddSignatureRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, byte[] signeddata, int signeddataLen, byte[] data, int dataLen, ref UACADESInfo fieldsToWrite);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_CreateCADESRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, byte[] data, int dataLen, ref UACADESInfo fieldsToWrite, [MarshalAs(UnmanagedType.Bool)] bool storeContent);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_CreateRemoteContext(byte[] cert, int certLen, out IntPtr pContext);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_DecryptDataRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, byte[] certOriginator, int certOriginatorLen, byte[] envelope, int envelopeLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_DeleteRemoteContext(IntPtr ctx);

		/// <summary>
		/// SizeParamIndex = 3 takes the marshalled length of recipients from recipientsNum, which
		/// must equal the array length.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_EncryptDataRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] UARecord[] recipients, int recipientsNum, byte[] data, int dataLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_GetRemoteCADES(IntPtr remoteContext, byte[] requestIdHex, byte[] sign, ref int signLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_GetRemoteDecrypted(IntPtr remoteContext, byte[] requestIdHex, byte[] data, ref int dataLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_GetRemoteEncrypted(IntPtr remoteContext, byte[] requestIdHex, byte[] envelope, ref int envelopeLen);

		/// <summary>
		/// requestLen and pEffectiveRequestsCount are passed by reference, so the library reads and
		/// writes them.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_GetRemoteRequest(IntPtr remoteContext, byte[] request, ref int requestLen, ref int pEffectiveRequestsCount);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_LoadRemoteResponse(IntPtr remoteContext, byte[] response, int responseLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TQLRMT_ProcessRemoteRequest(byte[] request, int requestLen, byte[] privateKey, int privateKeyLen, string password, byte[] response, ref int responseLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void TUCCertStorage_SetDays(int certSign, int OcspTsp, int keyAgreement, int other);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate void TUCCertStorage_Setup(string path);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCErrors_GetLastCSPError();

		/// <summary>
		/// The message comes back as a raw byte pointer, so calling this delegate needs an unsafe
		/// context.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		unsafe delegate byte* TUCErrors_GetLastCSPMessage();

		/// <summary>
		/// The delegate behind UCLCTX_AddContent above; a null container with containerLen 0 is the
		/// sizing call.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_AddContent(byte[] origContainer, int origContainerLen, byte[] data, int dataLen, byte[] container, ref int containerLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_AddSignature(byte[] origContainer, int origContainerLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_AddTimestamp(byte[] origContainer, int origContainerLen, int signIndex, byte[] cert, int certLen, byte[] container, ref int containerLen, ref UATSInfo info, out int WSAResponse, string host, int port, int timeout);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_AddTimestampExt(byte[] origContainer, int origContainerLen, int signIndex, byte[] timestamp, int timestampLen, byte[] container, ref int containerLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_CheckKeyPair(byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_CheckSignatureCertificate(byte[] cert, int certLen, byte[] certIssuer, int certIssuerLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_CreateContainer(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_CreateRequestTimestamp(byte[] data, int dataLen, byte[] cert, int certLen, byte[] request, ref int requestLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_CreateSelfSignedCertificate(IntPtr certInfo, TenSigningScheme paramsId, string password, byte[] privateKey, ref int privateKeyLen, byte[] certNew, ref int certNewLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_CreateSimpleCertRequest(ref UAReqInfo request1Info, IntPtr request2Info, string password, byte[] privateKey, ref int privateKeyLen, byte[] request1, ref int request1Len, byte[] request2, ref int request2Len);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_DecryptData(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certOriginator, int certOriginatorLen, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_DecryptDataSSC(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certOriginator, int certOriginatorLen, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen);

		/// <summary>
		/// SizeParamIndex = 8 points to recipientCertsNum, the zero-based ninth parameter, which
		/// must equal the length of recipientCerts.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_EncryptDataForRecipients(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] UARecord[] recipientCerts, int recipientCertsNum, byte[] envelope, ref int envelopeLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_EncryptDataSSCForRecipients(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 8)] UARecord[] recipientCerts, int recipientCertsNum, byte[] envelope, ref int envelopeLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_EnumerateRecipients(byte[] envelope, int envelopeLen, [In, Out]IntPtr recipients, ref int recipientsCount);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_GetCertInfo(byte[] cert, int certLen, out UAExtCertInfo info);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetContainerInfo(byte[] container, int containerLen, int signIndex, ref UACADESInfo info);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetContainerInfoPtr(IntPtr container, int containerLen, int signIndex, ref UACADESInfo info);

		/// <summary>
		/// info is an output-only array that the library fills, and signerCount passes its capacity
		/// in and the count written out.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetContainerInfos(byte[] container, int containerLen, [Out] UACADESInfo[] info, ref int signerCount, UARecordP commonBuffer);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetEnvelopeType(byte[] envelope, int envelopeLen, out int envelopeType);

		/// <summary>
		/// certs and keys are marshalled both ways, and keysCnt and unprocCnt are in/out counts for
		/// the keys array and the unproc pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetKeysFromPBContainer(byte[] pbKey, int pbKeyLen, string password, [In, Out] UARecord[] certs, int certsCnt, [In, Out] UARecord[] keys, ref int keysCnt, [In, Out] IntPtr unproc, ref int unprocCnt);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetOCSPResponseInfo(IntPtr response, int responseLen, ref UAOCSPBasicResponseInfo responseInfo, [In, Out] UAOCSPCertInfo[] certInfo, ref int certCount);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetOriginatorCertificate(byte[] envelope, int envelopeLen, int certIndex, byte[] cert, ref int certLen);

		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetSignedDataCertificate(byte[] signedData, int signedDataLen, int certIndex, byte[] cert, ref int certLen);

		/// <summary>
		/// These are keys for buffer type recognition. The entries that start with an underscore
		/// look like suffixes rather than whole names. The mapped values must stay in step with
		/// VALRERELBuffType.
		/// </summary>
		static Dictionary<string, VALRERELBuffType> _BufTypeSignatures = new Dictionary<string, VALRERELBuffType>
		{
			{ "TRANSPORTABLE", VALRERELBuffType.BUF_TRANSPORTABLE },
			{ "IVK_CRYPT", VALRERELBuffType.BUF_IVK_CRYPT },
			{ "IVK_SIGN", VALRERELBuffType.BUF_IVK_SIGN },
			{ "PACKED_XML", VALRERELBuffType.BUF_PACKED },
			{ "ZPOSTTRANSPORTABLE", VALRERELBuffType.BUF_ZPOSTTRANSPORTABLE },
			{ "LST_SGNPROP", VALRERELBuffType.BUF_LST_SGNPROP },
			{ "RCV_TIME", VALRERELBuffType.BUF_RCV_TIME },
			{ "DOC_PRM", VALRERELBuffType.BUF_DOC_PRM },

			{ "_CRYPT", VALRERELBuffType.BUF_UNI_CRYPT },
			{ "_SIGN", VALRERELBuffType.BUF_UNI_SIGN },
			{ "_STAMP", VALRERELBuffType.BUF_UNI_STAMP },
			{ "_INTSIGNS", VALRERELBuffType.BUF_UNI_INTSIGNS },
			{ "_INTSTAMP", VALRERELBuffType.BUF_UNI_INTSTAMP },

			{ "CERTCRYPT", VALRERELBuffType.BUF_VALREREL_CERTCRYPT }
		};
	}

}
