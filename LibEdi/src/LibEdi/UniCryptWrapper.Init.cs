/*
 * Loads the UniCryptD assembly at run time, binds its static methods to the delegate fields the
 * wrapper calls, and routes sign requests to the right key carrier. Init must succeed before any
 * signing. It fills a local table from the export table by position and the other delegate fields
 * by name, starts the library, and only then publishes _UniLib and _UCLD and raises
 * isUniCryptInited. Terminate clears the handle and the flag under the same lock. The MakeSign
 * overloads fill in defaults and funnel into one method, which checks the key-file and carrier
 * pair and then picks smart-sign, server token, depository or a locally connected token.
 * GetCertACSK caches a certificate's library number by issuer and serial, and TranslateError folds
 * token PIN errors into the wrapper's password codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi
{
	/// <summary>
	/// Loading of the crypto library UniCryptD from the crypt folder, its function table and
	/// exports, and the sign calls that pick the key carrier.
	/// </summary>
	public static partial class UniCryptWrapper
	{
		/// <summary>
		/// Init loads this with Assembly.LoadFrom from its cryptDir, so the library is a managed
		/// assembly whose entry points are static methods of UniCryptD.Exports.
		/// </summary>
		const string cUniCryptLib = "UniCryptD.dll";
		/// <summary>
		/// The library's export that hands out its function table, in the order of TUCLD.
		/// </summary>
		const string cUniCryptFuncTable = "UCLD_GetFunctionTable";

		/// <summary>
		/// Handle returned by UCLD_InitF; every _UCLD call passes it as its first argument, and
		/// Terminate resets it to zero.
		/// </summary>
		static IntPtr _UniLib = IntPtr.Zero;
		/// <summary>
		/// The UniCryptD.Exports type that GetProc searches, so Init must set it before any lookup.
		/// </summary>
		static Type _UniLibExports = null;
		/// <summary>
		/// ThreadStatic gives each thread its own copy, starting at 0 on every thread.
		/// </summary>
		[ThreadStatic]
		static int DontTrace;
		/// <summary>
		/// Authority key identifier of the CA whose signatures ValidateSK checks, from the config's
		/// crypt section; empty there names none.
		/// </summary>
		static string authorityKeyIdentifier => string.IsNullOrEmpty(Cfg.Crypt?.AuthorityKeyIdentifier) ? null : Cfg.Crypt.AuthorityKeyIdentifier;

		public static int NmrDefaultCryptLib { get { return _NmrDefaultCryptLib; } }
		/// <summary>
		/// When set, MakeSign hands calls for a carrier marked RemoteSlot to this object; when
		/// null, such a carrier falls through to the depository and local token checks.
		/// </summary>
		public static IServerToken ServerToken { get; set; }
		public static IUniCryptSrvReq CryptSrvReq { get; set; }

		#region Native declarations

		/// <summary>
		/// Every delegate below uses StdCall and marshals string parameters as ANSI; byte arrays go
		/// as pointers to their data, and a ref int length after a buffer carries its size in and
		/// the written size out, which MakeSignTORVITO relies on with UCLCTX_AddContent.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetSubjectKeyIdentifier(byte[] privateKey, int privateKeyLen, string password, [Out] byte[] keyId1, [Out] byte[] keyId2);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_GetTimestampInfoPtr(IntPtr timestamp, int timestampLen, ref UATSInfo info);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_HashData(byte[] data, int dataLen, byte[] cert, int certLen, byte[] hash, ref int hashLen);
		/// <summary>
		/// MarshalAs Bool sends checkGostHash as a 4-byte Win32 BOOL, and the [In] record array is
		/// copied to native memory only, not back.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_MergeSignedData([In] UARecord[] signedDatas, int signedDatasNum, [MarshalAs(UnmanagedType.Bool)] bool checkGostHash, byte[] container, ref int containerLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_RemoveCompleteInfo(byte[] origContainer, int origContainerLen, int signIndex, byte[] container, ref int containerLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_RemoveContent(byte[] origContainer, int origContainerLen, byte[] container, ref int containerLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_RemoveSignature(byte[] origContainer, int origContainerLen, int signIndex, int options, byte[] container, ref int containerLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_SetCompleteInfo(byte[] origContainer, int origContainerLen, int signIndex, [In] UACADESCompleteCertInfo[] completeInfo, int completeInfoNum, byte[] container, ref int containerLen);
		/// <summary>
		/// [Out] copies what the library writes into results back to the managed array;
		/// resultsCount is by reference, so the library can both read and update it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLCTX_Verify(byte[] container, int containerLen, [Out] int[] results, ref int resultsCount);
		/// <summary>
		/// Public, like the timestamp and CMP delegates below, so code outside the class can hold
		/// and call these signatures; the ref structs responseInfo and certInfo are marshalled in
		/// and back out.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_RequestOCSP([In] UARecord[] certs, int certsNum, byte[] issuerCert, int issuerCertLen, byte[] signerCert, int signerCertLen, byte[] nonce, byte[] response, ref int responseLen, ref UAOCSPBasicResponseInfo responseInfo, ref UAOCSPCertInfo certInfo, ref int WSAResponse, string host, int port, int timeout);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_RequestTimestampExt(byte[] request, int requestLen, byte[] timestamp, ref int timestampLen, IntPtr info, out int WSAResponse, string host, int port, int timeout);
		/// <summary>
		/// [In, Out] on certs copies the record array both ways, so entries the library writes
		/// reach the caller's array.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		public delegate int TUCLCTX_RequestCMP(string keyId, string token, int tokenLen, [In, Out] UARecord[] certs, ref int certsCount, ref int declinedCerts, string host, int port, int timeout);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLUA1_AddTimestampExt(byte[] origEnvelope, int origEnvelopeLen, byte[] timestamp, int timestampLen, byte[] envelope, ref int envelopeLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLUA1_GetTimestampInfo(byte[] envelope, int envelopeLen, ref UATSInfo info);
		/// <summary>
		/// SizeConst fixes the marshalled length of requestIdHex at 65 bytes, and [Out] copies
		/// those bytes back after the call; the remote encrypt and decrypt delegates use the same
		/// rule.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TUCLUA1_CreateCADESRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, byte[] data, int dataLen, IntPtr fieldsToWrite);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TUCLUA1_GetRemoteCADES(IntPtr remoteContext, byte[] requestIdHex, byte[] sign, ref int signLen);
		/// <summary>
		/// SizeParamIndex = 3 points at recipientsNum (remoteContext is 0, requestIdHex 1,
		/// recipients 2), so the marshaller sends exactly recipientsNum records.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TUCLUA1_EncryptDataRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] UARecord[] recipients, int recipientsNum, byte[] data, int dataLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TUCLUA1_GetRemoteEncrypted(IntPtr remoteContext, byte[] requestIdHex, byte[] cert, int certLen, byte[] envelope, ref int envelopeLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		internal delegate int TUCLUA1_DecryptDataRemote(IntPtr remoteContext, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 65)] byte[] requestIdHex, byte[] envelope, int envelopeLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDUA1_Encrypt(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] certRecipient, int certRecipientLen, byte[] envelope, ref int envelopeLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDUA1_Decrypt(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_Init(out int errProviderNum);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_Term();
		/// <summary>
		/// [In, Out] on tokens lets the library write token entries into the caller's array, and
		/// tokensCount travels by reference both ways.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_EnumTokens([In, Out] UADonglesTokenInfo[] tokens, ref int tokensCount);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_GetTokenInfo(string providerName, int slotId, ref UADonglesTokenInfo tokenInfo);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_EnumTokenKeys(int keyTag, [In, Out] UADonglesKeyInfo[] keys, ref int keysCount);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_ConnectKey(string providerName, int slotId, string password, out int keyTag);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_DisconnectKey(int keyTag);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_InitSlot(string providerName, int slotId, string soPassword, string userPassword, string label);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_ChangePassword(string providerName, int slotId, string oldPassword, string newPassword);
		/// <summary>
		/// label is marshalled as a writable ANSI buffer sized from the StringBuilder's capacity,
		/// and labelSize is passed alongside it.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_GetKeyLabel(int keyTag, string keyId, StringBuilder label, int labelSize);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_SetKeyLabel(int keyTag, string keyId, string label);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_DeleteKey(int keyTag, string keyId);
		/// <summary>
		/// keyInfo is a raw pointer paired with keyInfoSize, so the caller supplies the native
		/// memory and states its size.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
		delegate int TUCLDongles_FindNamedKey(int keyTag, string keyId, IntPtr keyInfo, int keyInfoSize);

		/// <summary>
		/// Init assigns these fields only when it finds an export under their exact name, so
		/// renaming a field leaves it unassigned by Init; the public ones can also be called from
		/// outside the class.
		/// </summary>
		public static TUCLCTX_AddContent UCLCTX_AddContent;
		static TUCLCTX_AddSignature UCLCTX_AddSignature;
		static TUCLCTX_AddTimestampExt UCLCTX_AddTimestampExt;
		static TUCLCTX_CheckKeyPair UCLCTX_CheckKeyPair;
		public static TUCLCTX_CheckSignatureCertificate UCLCTX_CheckSignatureCertificate;
		static TUCLCTX_CreateContainer UCLCTX_CreateContainer;
		static TUCLCTX_CreateRequestTimestamp UCLCTX_CreateRequestTimestamp;
		public static TUCLCTX_CreateSelfSignedCertificate UCLCTX_CreateSelfSignedCertificate;
		static TUCLCTX_CreateSimpleCertRequest UCLCTX_CreateSimpleCertRequest;
		static TUCLCTX_DecryptData UCLCTX_DecryptData;
		static TUCLCTX_DecryptDataSSC UCLCTX_DecryptDataSSC;
		static TUCLCTX_EncryptDataForRecipients UCLCTX_EncryptDataForRecipients;
		static TUCLCTX_EncryptDataSSCForRecipients UCLCTX_EncryptDataSSCForRecipients;
		static TUCLCTX_EnumerateRecipients UCLCTX_EnumerateRecipients;
		public static TUCLCTX_GetCertInfo UCLCTX_GetCertInfo;
		static TUCLCTX_GetContainerInfo UCLCTX_GetContainerInfo;
		static TUCLCTX_GetContainerInfoPtr UCLCTX_GetContainerInfoPtr;
		static TUCLCTX_GetContainerInfos UCLCTX_GetContainerInfos;
		static TUCLCTX_GetEnvelopeType UCLCTX_GetEnvelopeType;
		static TUCLCTX_GetKeysFromPBContainer UCLCTX_GetKeysFromPBContainer;
		/// <summary>
		/// The field type carries the QL prefix; when no export has the UCL name, Init looks it up
		/// as QLCTX_GetCertsFromPBContainer.
		/// </summary>
		static TQLCTX_GetCertsFromPBContainer UCLCTX_GetCertsFromPBContainer;
		static TUCLCTX_GetOCSPResponseInfo UCLCTX_GetOCSPResponseInfo;
		static TUCLCTX_GetOriginatorCertificate UCLCTX_GetOriginatorCertificate;
		static TUCLCTX_GetSubjectKeyIdentifier UCLCTX_GetSubjectKeyIdentifier;
		static TUCLCTX_GetTimestampInfoPtr UCLCTX_GetTimestampInfoPtr;
		static TUCLCTX_HashData UCLCTX_HashData;
		static TUCLCTX_MergeSignedData UCLCTX_MergeSignedData;
		static TUCLCTX_RemoveCompleteInfo UCLCTX_RemoveCompleteInfo;
		static TUCLCTX_RemoveContent UCLCTX_RemoveContent;
		static TUCLCTX_RemoveSignature UCLCTX_RemoveSignature;
		static TUCLCTX_SetCompleteInfo UCLCTX_SetCompleteInfo;
		static TUCLCTX_Verify UCLCTX_Verify;
		public static TUCLCTX_RequestOCSP UCLCTX_RequestOCSP;
		public static TUCLCTX_RequestTimestampExt UCLCTX_RequestTimestampExt;
		public static TUCLCTX_RequestCMP UCLCTX_RequestCMP;
		static TUCLUA1_AddTimestampExt UCLUA1_AddTimestampExt;
		static TUCLUA1_GetTimestampInfo UCLUA1_GetTimestampInfo;
		internal static TUCLUA1_CreateCADESRemote UCLUA1_CreateCADESRemote;
		internal static TUCLUA1_GetRemoteCADES UCLUA1_GetRemoteCADES;
		internal static TUCLUA1_EncryptDataRemote UCLUA1_EncryptDataRemote;
		internal static TUCLUA1_GetRemoteEncrypted UCLUA1_GetRemoteEncrypted;
		internal static TUCLUA1_DecryptDataRemote UCLUA1_DecryptDataRemote;
		static TUCLDUA1_Encrypt UCLDUA1_Encrypt;
		static TUCLDUA1_Decrypt UCLDUA1_Decrypt;
		/// <summary>
		/// For the UCLRMT fields Init first tries the name as written, then the same name with the
		/// UCLRMT_ prefix changed to QLRMT_.
		/// </summary>
		internal static TQLRMT_CreateRemoteContext UCLRMT_CreateRemoteContext;
		internal static TQLRMT_DeleteRemoteContext UCLRMT_DeleteRemoteContext;
		internal static TQLRMT_CreateCADESRemote UCLRMT_CreateCADESRemote;
		internal static TQLRMT_CADESAddSignatureRemote UCLRMT_CADESAddSignatureRemote;
		internal static TQLRMT_EncryptDataRemote UCLRMT_EncryptDataRemote;
		internal static TQLRMT_DecryptDataRemote UCLRMT_DecryptDataRemote;
		internal static TQLRMT_GetRemoteRequest UCLRMT_GetRemoteRequest;
		internal static TQLRMT_LoadRemoteResponse UCLRMT_LoadRemoteResponse;
		internal static TQLRMT_GetRemoteCADES UCLRMT_GetRemoteCADES;
		internal static TQLRMT_GetRemoteEncrypted UCLRMT_GetRemoteEncrypted;
		internal static TQLRMT_GetRemoteDecrypted UCLRMT_GetRemoteDecrypted;
		public static TUCErrors_GetLastCSPError UCErrors_GetLastCSPError;
		static TUCErrors_GetLastCSPMessage UCErrors_GetLastCSPMessage;
		/// <summary>
		/// Init calls this with the crtRoot folder, and only when the export was bound.
		/// </summary>
		static TUCCertStorage_Setup UCCertStorage_Setup;
		static TUCCertStorage_SetDays UCCertStorage_SetDays;
		static TUCLDongles_Init UCLDongles_Init;
		static TUCLDongles_Term UCLDongles_Term;
		static TUCLDongles_EnumTokens UCLDongles_EnumTokens;
		static TUCLDongles_GetTokenInfo UCLDongles_GetTokenInfo;
		static TUCLDongles_EnumTokenKeys UCLDongles_EnumTokenKeys;
		static TUCLDongles_ConnectKey UCLDongles_ConnectKey;
		static TUCLDongles_DisconnectKey UCLDongles_DisconnectKey;
		static TUCLDongles_InitSlot UCLDongles_InitSlot;
		static TUCLDongles_ChangePassword UCLDongles_ChangePassword;
		static TUCLDongles_GetKeyLabel UCLDongles_GetKeyLabel;
		static TUCLDongles_SetKeyLabel UCLDongles_SetKeyLabel;
		static TUCLDongles_DeleteKey UCLDongles_DeleteKey;
		static TUCLDongles_FindNamedKey UCLDongles_FindNamedKey;

		#endregion

		/// <summary>
		/// Loads UniCryptD from cryptDir, binds its function table by position and its other
		/// exports by name, then initialises it with cryptIni and the root certificate folder.
		/// Returns false when the library is missing or refuses to start; a second call while
		/// initialised returns true at once.
		/// </summary>
		public static bool Init(string cryptIni, string cryptDir, string crtRoot, bool debug)
		{
			// _locker serialises Init with Terminate, so two threads cannot load and bind at once,
			// and the flag check below sees a settled state.
			lock (_locker)
			{
				// Any nonzero flag counts as initialised, and the arguments of a repeat call are
				// ignored.
				if (isUniCryptInited != 0)
					return true;
				try
				{
					// A missing file or a bad assembly throws here; the catch logs it and returns
					// false.
					var lib = Assembly.LoadFrom(Path.Combine(cryptDir, cUniCryptLib));
					// With throwOnError set to true, a missing Exports type throws instead of
					// leaving a null that GetProc would then dereference.
					_UniLibExports = lib.GetType("UniCryptD.Exports", true);

					// The table comes in TUCLD field order; an empty slot stays null.
					var table = (string[])GetProc(cUniCryptFuncTable).Invoke(null, null);
					// Filled as a local copy and published to _UCLD only after UCLD_InitF
					// succeeds, so a failed start leaves _UCLD as it was.
					var ucld = new TUCLD();
					var fields = typeof(TUCLD).GetFields(BindingFlags.Instance | BindingFlags.Public);
					// The loop stops at the shorter length: with 40 fields and 38 names the last
					// two fields stay null, and any names past the last field are ignored.
					for (var i = 0; i < fields.Length && i < table.Length; i++)
					{
						// If a name has no matching export, GetProc returns null and
						// CreateDelegate throws, which fails the whole Init through the catch.
						if (!string.IsNullOrEmpty(table[i]))
							fields[i].SetValue(ucld, Delegate.CreateDelegate(fields[i].FieldType, GetProc(table[i])));
					}

					// Every static delegate field of this class, private ones included, is a
					// candidate; fields of type TUCLD_Logger are skipped, so a logger field keeps
					// its own value.
					foreach (var f in typeof(UniCryptWrapper).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
					{
						if (!typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(TUCLD_Logger))
							continue;
						// The QL exports are bound under the UCL names the callers use.
						var m = GetProc(f.Name) ?? GetProc(f.Name.Replace("UCLRMT_", "QLRMT_").Replace("UCLCTX_GetCertsFromPBContainer", "QLCTX_GetCertsFromPBContainer"));
						// A field with no export under either name is left as it is; optional
						// exports are tested for null before use, as GetLastCSPMessage and
						// UCCertStorage_Setup do.
						if (m != null)
							f.SetValue(null, Delegate.CreateDelegate(f.FieldType, m));
					}

					IntPtr lLib;
					// cryptIni and cryptDir go to the library's start routine, which returns the
					// handle later kept in _UniLib.
					var res = ucld.UCLD_InitF(cryptIni, cryptDir, out lLib);
					// The failure is logged through GetCryptErrorString, and _UniLib, _UCLD and
					// the flag stay unchanged, so a later Init can try again.
					if (res != 0)
					{
						EdiLogger.LogError("UniCryptWrapper.Init", GetCryptErrorString(res));
						return false;
					}
					_UniLib = lLib;
					_UCLD = ucld;
					UCCertStorage_Setup?.Invoke(crtRoot);
					// Library logging is attached only in debug mode, and only when the table
					// holds UCLD_SetupLogger.
					if (debug && _UCLD.UCLD_SetupLogger != null)
						_UCLD.UCLD_SetupLogger(_UniLib, _LoggerDelegate);
					// Set last, so a thread that passes the flag check finds _UniLib, _UCLD and
					// the bound delegates already in place.
					isUniCryptInited = 1;
					return true;
				}
				catch (Exception ex)
				{
					// Only the exception message is logged, not its stack.
					EdiLogger.LogError("UniCryptWrapper.Init", ex.Message);
					return false;
				}
			}
		}

		public static void Terminate()
		{
			// Takes the same lock as Init, so termination cannot interleave with a start.
			lock (_locker)
			{
				// A call before Init, or a second call, returns without touching the library.
				if (isUniCryptInited == 0)
					return;
				// The delegate fields and _UCLD keep their values afterwards; a later Init runs
				// the full load and binding again.
				_UCLD.UCLD_Term(_UniLib);
				_UniLib = IntPtr.Zero;
				isUniCryptInited = 0;
			}
		}

		/// <summary>
		/// The library's export of that name, or null when it has none.
		/// </summary>
		static MethodInfo GetProc(string name)
		{
			// Only public static methods match; a name with overloads makes GetMethod throw
			// AmbiguousMatchException, which Init's catch turns into false.
			return _UniLibExports.GetMethod(name, BindingFlags.Static | BindingFlags.Public);
		}

		static void DLogger(int level, string message)
		{
			// Level 0 goes to the error log; every other level, negative ones included, goes to
			// trace.
			if (level == 0)
				EdiLogger.LogError("UniCryptD", message);
			else
				EdiLogger.LogTrace("UniCryptD", message);
		}

		public static unsafe string GetLastCSPMessage()
		{
			// Returns an empty string when the export is not bound and when it returns a null
			// pointer; otherwise it reads ANSI characters up to the first zero byte.
			if (UCErrors_GetLastCSPMessage == null)
				return string.Empty;
			var p = UCErrors_GetLastCSPMessage();
			return p == null ? string.Empty : Marshal.PtrToStringAnsi((IntPtr)p);
		}

		/// <summary>
		/// Maps a library result to the wrapper's code: a token error (0x10000 plus a PKCS#11 code)
		/// for a wrong or locked PIN becomes a bad password, a cancelled entry a cancelled password;
		/// every other code stays as it is.
		/// </summary>
		static int TranslateError(int err)
		{
			// err is widened to long for the mask, so a negative result keeps its sign bits and
			// never matches; 0x20005 masks to 0x20000 and comes back unchanged, while 0x10000 plus
			// a token code masks to 0x10000 and goes to the switch.
			if ((err & 0xFFFF0000) == 0x10000)
			{
				// The low 16 bits hold the token code; any code not listed falls out of the
				// switch, and the original err, 0x10000 part included, is returned.
				switch ((CryptTokenErrors)(err & 0xFFFF))
				{
					case CryptTokenErrors.CKR_PIN_INCORRECT:
					case CryptTokenErrors.CKR_PIN_INVALID:
					case CryptTokenErrors.CKR_PIN_LEN_RANGE:
						return (int)CryptErrors.CRYPT_BAD_PASSWORD;
					case CryptTokenErrors.CKR_CANCEL:
					case CryptTokenErrors.CKR_FUNCTION_CANCELED:
						return (int)CryptErrors.CRYPT_PWD_CANCELLED;
				}
			}
			return err;
		}

		/// <summary>
		/// The library number of the certificate's CA (9 for the default one), cached by issuer
		/// and serial; -1 when the certificate cannot be read.
		/// </summary>
		static int GetCertACSK(byte[] cert, out UAExtCertInfo? certInfo)
		{
			// Cleared first, so a null or unreadable certificate leaves certInfo null; a failed
			// library lookup further down returns -1 with certInfo already set.
			certInfo = null;
			UAExtCertInfo info;
			if (cert == null || UCL_Cert_GetExtStructB(cert, out info) != 0)
				return -1;
			certInfo = info;
			// The key joins issuerID and serialNumber with a slash, so each issuer and serial pair
			// gets one cache entry.
			var key = info.issuerID + "/" + info.serialNumber;
			int nmr;
			// The lock covers only the dictionary, and the library calls below run outside it, so
			// two threads that miss on the same key can both query and both store the number.
			lock (certACSK)
			{
				if (certACSK.TryGetValue(key, out nmr))
					return nmr;
			}
			int idx;
			// Finds the certificate's library index, then turns it into the number; if either step
			// fails it returns -1 and caches nothing, so the next call asks the library again. It
			// needs the _UCLD and _UniLib set by a successful Init.
			if (_UCLD.UCLD_GetLibIdxR(_UniLib, cert, cert.Length, out idx) != 0 || _UCLD.UCLD_GetLibNmr(_UniLib, idx, out nmr) != 0)
				return -1;
			lock (certACSK)
				certACSK[key] = nmr;
			return nmr;
		}

		static int UCLD_Sign_CheckValidPRoot(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] certBuf, ref int certLen, out int libIdx, int chkRoot)
		{
			// Plain pass-through that forwards chkRoot unchanged to the table bound by Init, as
			// the Ext variant below does.
			return _UCLD.UCLD_Sign_CheckValidP(lib, inBuf, inLen, outBuf, ref outLen, certBuf, ref certLen, out libIdx, chkRoot);
		}

		static int UCLD_Sign_CheckValidExtRoot(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] signBuf, int signLen, byte[] certBuf, ref int certLen, int chkRoot)
		{
			return _UCLD.UCLD_Sign_CheckValidExt(lib, nmr, inBuf, inLen, signBuf, signLen, certBuf, ref certLen, chkRoot);
		}

		#region Sign with a key file or a key carrier

		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd)
		{
			// Shortest form: no program interop mode, otherwise the same as the next overload.
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, PrgInteropMode.PrgNone);
		}

		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd, PrgInteropMode interopMode)
		{
			// Defaults: no OCSP or TSP, user 0, allowOtherCSK null, not a certificate request, not
			// CAdES, and errors are logged.
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, false, 0L, null, false, false, interopMode, true);
		}

		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd,
			bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors)
		{
			// requiredOCSPTSP defaults to false.
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, false);
		}

		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd,
			bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
		{
			ResponseBase respErr;
			// The detailed error response is dropped, and only the result code reaches the caller.
			return MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP, out respErr);
		}

		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, byte[] CertBuf, string Pwd,
			bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP)
		{
			ResponseBase respErr;
			// Key-file form with no carrier parameter: it passes 0 as the key tag, the same value
			// the carrier path uses when no key was connected.
			return MakeSign(InBuf, out OutBuf, SKBuf, 0, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP, out respErr);
		}

		/// <summary>
		/// The carrier decides the path, in the order of the encrypt calls: smart-sign, remote slot
		/// (when ServerToken is set), depository, then a local token connected for the call.
		/// Without a carrier SKBuf is the key file.
		/// </summary>
		public static int MakeSign(byte[] InBuf, out byte[] OutBuf, byte[] SKBuf, UADongleId token, byte[] CertBuf, string Pwd,
			bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq, bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP,
			out ResponseBase respErr)
		{
			// Throws ArgumentException before anything else when both a key file and a carrier are
			// given, so respErr and OutBuf are never set on that path.
			CheckSkDonglePair(SKBuf, token);
			// Starts as OK; the smart-sign and server-token paths return without changing it.
			respErr = new ResponseBase { Code = Errors.OK, Message = String.Empty };
			// With no carrier, SKBuf, which may be null, is signed under key tag 0.
			if (token == null)
				return MakeSign(InBuf, out OutBuf, SKBuf, 0, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP, out respErr);

			// Checked before RemoteSlot, so a carrier with both flags goes to smart-sign; that
			// path takes only cadesSign, the data, the certificate and the password.
			if (token.TORVITOSmartSign)
				return MakeSignTORVITO(cadesSign, InBuf, CertBuf, Pwd, out OutBuf);

			// ServerToken.MakeSign has no error-response output, so respErr stays OK here.
			if (token.RemoteSlot && ServerToken != null)
				return ServerToken.MakeSign(InBuf, out OutBuf, SKBuf, token, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP);

			if (token.IsDepository)
			{
				// Depository signing works on a batch, so a one-element list carries this call,
				// and its outputs come back on the same packet object.
				var p = new MakeSignPacketParams
				{
					InBuf = InBuf, CertBuf = CertBuf, Password = Pwd, UseOCSP_TSP = useOCSP_TSP,
					AllowOtherCSK = allowOtherCSK, CadesSign = cadesSign, LogErrors = logErrors, RequiredOCSPTSP = requiredOCSPTSP
				};
				MakeSignDepository(userId, new List<MakeSignPacketParams> { p });
				OutBuf = p.OutBuf;
				// The packet's response replaces respErr only when it has one.
				if (p.RespErr != null)
					respErr = p.RespErr;
				return p.Result;
			}

			int res;
			var keyTag = 0;
			if (Dongles_UseConnectKey(token))
			{
				// If connecting fails, its code is returned with OutBuf null and respErr still OK;
				// there is nothing to disconnect.
				res = Dongles_ConnectKey(token, Pwd, out keyTag);
				if (res != 0)
				{
					OutBuf = null;
					return res;
				}
			}
			try
			{
				// SKBuf is already null by the pair check, and null is passed so that only the
				// connected key tag selects the key.
				res = MakeSign(InBuf, out OutBuf, null, keyTag, CertBuf, Pwd, useOCSP_TSP, userId, allowOtherCSK, isCertReq, cadesSign, interopMode, logErrors, requiredOCSPTSP, out respErr);
			}
			finally
			{
				// The finally block disconnects even if signing throws, and it uses the same test
				// as the connect, so a tag is released only when one was taken.
				if (Dongles_UseConnectKey(token))
					Dongles_DisconnectKey(keyTag);
			}
			return res;
		}

		/// <summary>
		/// Signs through the smart-sign cloud: the data's hash (by the certificate's algorithm) is
		/// signed remotely and comes back as a detached container; with cadesSign the data is put
		/// into it.
		/// </summary>
		static int MakeSignTORVITO(bool cadesSign, byte[] InBuf, byte[] CertBuf, string Pwd, out byte[] OutBuf)
		{
			OutBuf = null;
			UAExtCertInfo info;
			// The certificate info supplies the key identifier and the EDRPOU and DRFO values sent
			// with the request.
			var res = UCL_Cert_GetExtStructB(CertBuf, out info);
			if (res != 0)
				return res;
			byte[] hash;
			// The hash is computed by HashDataAlg from the data and the certificate; on failure
			// its result code is returned as it is.
			res = HashDataAlg(InBuf, CertBuf, out hash);
			if (res != 0)
				return res;
			// The Base64 text of the hash is both what is sent and the key under which the reply's
			// signature is looked up.
			var hashStr = Convert.ToBase64String(hash);
			Dictionary<string, string> p7s;
			res = Edi.Models.TORVITO.Sign(info.subjectKeyIdentifier, new List<string> { hashStr }, info.EDRPOU, info.DRFO, Pwd, out p7s);
			string sign;
			// res is tested first, so p7s is read only after a successful call; a reply with no
			// entry for this hash becomes CRYPT_BAD_SIGN.
			if (res != 0 || !p7s.TryGetValue(hashStr, out sign))
				return res != 0 ? res : (int)CryptErrors.CRYPT_BAD_SIGN;
			var detached = Convert.FromBase64String(sign);
			// Without cadesSign the detached container is returned as received.
			if (!cadesSign)
			{
				OutBuf = detached;
				return 0;
			}
			var len = 0;
			// The first pass, with a null buffer and len 0, learns the required size through len.
			res = UCLCTX_AddContent(detached, detached.Length, InBuf, InBuf.Length, null, ref len);
			if (res != 0)
				return res;
			OutBuf = new byte[len];
			res = UCLCTX_AddContent(detached, detached.Length, InBuf, InBuf.Length, OutBuf, ref len);
			// The second pass may write fewer bytes than the first reported, so the array is
			// trimmed: 2048 reserved and 2040 written leaves 2040 bytes.
			if (res == 0 && OutBuf.Length != len)
				Array.Resize(ref OutBuf, len);
			return res;
		}

		/// <summary>
		/// A key file and a key carrier cannot both be given for one call.
		/// </summary>
		static void CheckSkDonglePair(byte[] SKBuf, UADongleId token)
		{
			// Both null passes the check, and the key-file path then runs with a null SKBuf.
			if (SKBuf != null && token != null)
				throw new ArgumentException("A key file and a key carrier are both given");
		}

		#endregion
	}
}
