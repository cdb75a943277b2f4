/*
 * Declares the crypto library's unmanaged function-pointer signatures as managed delegates, every
 * one with the stdcall convention and ANSI string marshalling. Each entry returns an int status
 * except TUCLD_Logger, which returns nothing and is the only type the library calls back into
 * managed code. Inputs go as byte arrays with explicit lengths, outputs as caller-supplied buffers
 * with ref lengths, and structures as ref parameters the library fills. Some calls are linked
 * through shared values: the lib handle, the stream ctx, and the UARecord arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LibEdi
{
	// Entries of the crypto library's function table (TUCLD). Every call but the init ones takes
	// the library handle from UCLD_InitF; nmr is the number of the CA library (9 by default).
	// Output buffers follow the two-call size protocol: a null buffer only reports the length.

	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_InitF(string iniFile, string libDir, out IntPtr lib);
	/// <summary>
	/// Same result as UCLD_InitF, but the settings come in memory as ini bytes with iniLen instead
	/// of a file path; libDir is still passed as an ANSI string.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_InitM(byte[] ini, int iniLen, string libDir, out IntPtr lib);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Term(IntPtr lib);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_ThrdInit(IntPtr lib);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_ThrdTerm(IntPtr lib);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Buffer_GetType(IntPtr lib, byte[] buf, int bufLen, out int availLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Buffer_GetNmr(IntPtr lib, byte[] buf, int bufLen, out int nmr);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CheckLibNmr(IntPtr lib, int nmr);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CheckLibName(IntPtr lib, string name);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CheckLibIdx(IntPtr lib, int idx);
	/// <summary>
	/// Derives the index from a certificate, while GetLibIdxN derives it from a number and
	/// GetLibNmr maps back from index to number.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetLibIdxR(IntPtr lib, byte[] cert, int certLen, out int idx);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetLibIdxN(IntPtr lib, int nmr, out int idx);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetLibNmr(IntPtr lib, int idx, out int nmr);
	/// <summary>
	/// With CharSet.Ansi the marshaller passes the StringBuilder as a writable char buffer, so its
	/// capacity must be at least nameSize before the call or the library may write past it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetLibCSKName(IntPtr lib, int nmr, StringBuilder name, int nameSize);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetLibCanChkSgnCompl(IntPtr lib, int nmr);
	/// <summary>
	/// outLen is in-out: the caller passes the size of outBuf and the library writes the length it
	/// produced or needs; sk and cert each come with their own length.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_MakeP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	/// <summary>
	/// No nmr is passed; the library index comes back in libIdx instead, and cert with certLen is
	/// also in-out, so the caller supplies a buffer and its capacity.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_CheckValidP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] cert, ref int certLen, out int libIdx, int chkRoot);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_EncryptP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] rcvCert, int rcvCertLen, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	/// <summary>
	/// Unlike EncryptP, it takes neither nmr nor a recipient certificate, only the caller's own sk,
	/// cert and password.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_DecryptP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Cert_CheckSKMatchB(IntPtr lib, int nmr, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	/// <summary>
	/// info is passed by reference, so the library writes into the caller's UACertInfo struct in
	/// place.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Cert_GetStructB(IntPtr lib, int nmr, byte[] cert, int certLen, ref UACertInfo info);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_MakeIntSignsP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_RemoveIntSignsP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_CheckIntSignsP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_CheckDecrSignsP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_GetHashP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] hash, ref int hashLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_GetHashSignP(IntPtr lib, byte[] inBuf, int inLen, byte[] hash, ref int hashLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_GetHashCryptP(IntPtr lib, byte[] inBuf, int inLen, byte[] hash, ref int hashLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_FreeBlk(IntPtr lib, IntPtr blk);
	/// <summary>
	/// Besides the int status, two more codes come back in srvResp and WSAResp; host, port and
	/// timeout are passed on every call.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_MakeP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, out int srvResp, out int WSAResp, string host, int port, int timeout);
	/// <summary>
	/// Same outputs as Timestamp_MakeP, but the input is a hash with hashLen instead of the data
	/// itself.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_MakeHP(IntPtr lib, int nmr, byte[] hash, int hashLen, byte[] outBuf, ref int outLen, out int srvResp, out int WSAResp, string host, int port, int timeout);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_RemoveP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_CheckValidP(IntPtr lib, byte[] inBuf, int inLen, ref UATSInfo info);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_GetP(IntPtr lib, byte[] inBuf, int inLen, byte[] ts, ref int tsLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Timestamp_GetDataP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	/// <summary>
	/// Like the timestamp calls, it takes host, port and timeout and returns WSAResp alongside the
	/// status, filling info by reference.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_OCSP_Check(IntPtr lib, int nmr, byte[] cert, int certLen, ref UAOCSPCertInfo info, out int WSAResp, string host, int port, int timeout);
	/// <summary>
	/// One delegate serves both directions: the int encrypt flag chooses which, and the key goes in
	/// with its length.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Symmetric(IntPtr lib, int encrypt, byte[] key, int keyLen, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	/// <summary>
	/// The ctx that comes back here is the value StreamEncryptionProcess and StreamEncryptionEnd
	/// take, so it must stay unchanged between those calls.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_StreamEncryptionInit(IntPtr lib, byte[] rcvCert, int rcvCertLen, byte[] sk, int skLen, byte[] cert, int certLen, string password, out IntPtr ctx);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_StreamEncryptionProcess(IntPtr lib, IntPtr ctx, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen);
	/// <summary>
	/// End takes no input data buffer, only outBuf and the in-out outLen.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_StreamEncryptionEnd(IntPtr lib, IntPtr ctx, byte[] outBuf, ref int outLen);
	/// <summary>
	/// buf gets no out length; bufLen is the only size passed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_GetRandom(IntPtr lib, byte[] buf, int bufLen);
	/// <summary>
	/// Two outputs share this call: sk and request each come with their own ref length, and both
	/// buffers follow the in-out length rule.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CreateSimpleCertRequest(IntPtr lib, int nmr, ref UAReqInfo requestInfo, string password, byte[] sk, ref int skLen, byte[] request, ref int requestLen);
	/// <summary>
	/// Same parameters as Crypt_EncryptP with an int flags argument appended.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_EncryptExP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] rcvCert, int rcvCertLen, byte[] sk, int skLen, byte[] cert, int certLen, string password, int flags);
	/// <summary>
	/// The new key comes out in newKey with the in-out newKeyLen, while oldKey has a plain length,
	/// not a ref one.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_ChangeKeyPassword(IntPtr lib, int nmr, string oldPassword, byte[] oldKey, int oldKeyLen, string newPassword, byte[] newKey, ref int newKeyLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Cert_Verify(IntPtr lib, int nmr, byte[] cert, int certLen, byte[] issuerCert, int issuerCertLen);
	/// <summary>
	/// [In] tells the marshaller to copy the UARecord array to native memory without copying
	/// changes back, and rcvCertsNum gives its count separately from the array.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_EncryptGrp(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, [In] UARecord[] rcvCerts, int rcvCertsNum, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	/// <summary>
	/// [In, Out] copies the revoked entries the library writes back into the managed array, and
	/// revokedCount is in-out, so the array must be allocated to at least the count passed.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CRL_GetInfo(IntPtr lib, int nmr, byte[] crl, int crlLen, ref UACRLinfo info, [In, Out] UARevCert[] revoked, ref int revokedCount);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_CRL_Verify(IntPtr lib, int nmr, byte[] crl, int crlLen, byte[] issuerCert, int issuerCertLen);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Cert_GetExtStructB(IntPtr lib, int nmr, byte[] cert, int certLen, ref UAExtCertInfo info);
	/// <summary>
	/// Identical parameter list to Crypt_EncryptGrp.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_MULTI_Encrypt(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, [In] UARecord[] rcvCerts, int rcvCertsNum, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	/// <summary>
	/// Same pattern as CRL_GetInfo, an [In, Out] array with an in-out count, here for UARecord
	/// entries.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_MULTI_GetCerts(IntPtr lib, byte[] inBuf, int inLen, [In, Out] UARecord[] certs, ref int certsCount);
	/// <summary>
	/// The signature comes out in signBuf, apart from the input data, and CheckValidExt later takes
	/// both inBuf and signBuf.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_MakeExt(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] signBuf, ref int signLen, byte[] sk, int skLen, byte[] cert, int certLen, string password);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Sign_CheckValidExt(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] signBuf, int signLen, byte[] cert, ref int certLen, int chkRoot);
	/// <summary>
	/// recipients is a raw IntPtr rather than a typed array, so the caller allocates and reads that
	/// memory itself.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_Crypt_EnumRecipients(IntPtr lib, byte[] inBuf, int inLen, IntPtr recipients, ref int recipientsCount);
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_ConvertKeyContainerQLToIIT(IntPtr lib, byte[] key, int keyLen, string password, byte[] outKey, ref int outKeyLen);
	/// <summary>
	/// The marshaller hands the library a function pointer for the logger delegate; the managed
	/// delegate must stay referenced for as long as the library may call it, or the garbage
	/// collector can reclaim it.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate int TUCLD_SetupLogger(IntPtr lib, TUCLD_Logger logger);
	/// <summary>
	/// The library's log callback; level 0 is an error.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	public delegate void TUCLD_Logger(int level, string message);
}
