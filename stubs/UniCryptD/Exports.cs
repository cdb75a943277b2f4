// Stand-in for the native crypto library UniCryptD (and its crypt.ini), which can't be had here.
// Same exports as the library, done with standard algorithms through BouncyCastle: CMS (CAdES)
// signatures with ECDSA or RSA over SHA-256, CMS envelopes by ECDH key agreement with AES-256,
// X.509 certificate fields, PKCS#8 key files protected by password, RFC 3161 timestamps and
// OCSP. Key carriers are folders under the crypt.ini [Tokens] Dir. Every result is computed
// from the input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace UniCryptD
{
	public static partial class Exports
	{
		public const int OK = 0;
		public const int E_NO_DATA = (int)UniLibDCRes.UCLD_E_NO_DATA;
		public const int E_CERT = (int)UniLibDCRes.UCLD_E_CERT_INVALID;
		public const int E_NOT_MATCH = (int)UniLibDCRes.UCLD_E_KEY_NOT_MATCH;
		public const int E_KEY = (int)UniLibDCRes.UCLD_E_KEY_INVALID;
		public const int E_PASSW = (int)UniLibDCRes.UCLD_E_PASSW;
		public const int E_PARAM = (int)UniLibDCRes.UCLD_E_INVALID_PARAM;
		public const int E_FORMAT = (int)UniLibDCRes.UCLD_E_CERT_READ_ERROR;
		public const int E_SIGN = (int)UniLibDCRes.UCLD_E_SIGN_INVALID;
		public const int E_INTERNAL = (int)UniLibDCRes.UCLD_E_INTERNAL;
		public const int E_NOT_FOUND = (int)UniLibDCRes.UCLD_E_RECORD_NOTFOUND;
		public const int E_CONNECT = 25;
		public const int E_ANSWER = 26;
		public const int NmrDefault = 9;

		static readonly SecureRandom Random = new SecureRandom();
		static string _LibDir;
		static string _TokensDir;
		static TUCLD_Logger _Logger;
		static string _LastMessage = string.Empty;
		static IntPtr _LastMessagePtr = IntPtr.Zero;

		/// <summary>
		/// The function table in the order of the wrapper's TUCLD; an empty name is a slot this
		/// stand-in leaves out.
		/// </summary>
		public static string[] UCLD_GetFunctionTable()
		{
			return new[]
			{
				"UCLD_InitF", "", "UCLD_Term", "", "", "UCLD_Buffer_GetType", "", "", "", "",
				"UCLD_GetLibIdxR", "", "UCLD_GetLibNmr", "UCLD_GetLibCSKName", "",
				"UCLD_Sign_MakeP", "UCLD_Sign_CheckValidP", "", "", "UCLD_Cert_CheckSKMatchB", "UCLD_Cert_GetStructB",
				"", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
				"UCLD_ChangeKeyPassword", "", "", "UCLD_CRL_GetInfo", "", "UCLD_Cert_GetExtStructB", "", "UCLD_Crypt_MULTI_GetCerts",
				"UCLD_Sign_MakeExt", "UCLD_Sign_CheckValidExt", "UCLD_Crypt_EnumRecipients", "", "UCLD_SetupLogger"
			};
		}

		#region Library

		public static int UCLD_InitF(string iniFile, string libDir, out IntPtr lib)
		{
			_LibDir = libDir;
			var dir = "tokens";
			if (File.Exists(iniFile))
			{
				foreach (var line in File.ReadAllLines(iniFile))
				{
					var l = line.Trim();
					if (l.StartsWith("Dir=", StringComparison.OrdinalIgnoreCase))
						dir = l.Substring(4).Trim();
				}
			}
			_TokensDir = Path.Combine(libDir, dir);
			lib = new IntPtr(1);
			return OK;
		}

		public static int UCLD_Term(IntPtr lib)
		{
			_Logger = null;
			return OK;
		}

		public static int UCLD_SetupLogger(IntPtr lib, TUCLD_Logger logger)
		{
			_Logger = logger;
			return OK;
		}

		static int Fail(int code, string message)
		{
			_LastMessage = message;
			_Logger?.Invoke(0, message);
			return code;
		}

		public static int UCErrors_GetLastCSPError()
		{
			return 0;
		}

		public static unsafe byte* UCErrors_GetLastCSPMessage()
		{
			if (_LastMessagePtr != IntPtr.Zero)
				Marshal.FreeHGlobal(_LastMessagePtr);
			_LastMessagePtr = Marshal.StringToHGlobalAnsi(_LastMessage);
			return (byte*)_LastMessagePtr;
		}

		public static void UCCertStorage_Setup(string path)
		{
		}

		/// <summary>
		/// The type of a buffer of the older formats (an envelope or signature behind its label);
		/// OK for any other, which the wrapper then tells by its label or as CMS.
		/// </summary>
		public static int UCLD_Buffer_GetType(IntPtr lib, byte[] buf, int bufLen, out int availLen)
		{
			availLen = bufLen;
			if (buf == null)
				return E_PARAM;
			if (Unwrap(cUA1Crypt, buf, bufLen) != null)
				return (int)VALRERELBuffType.BUF_UNI_CRYPT;
			return Unwrap(cUA1Sign, buf, bufLen) != null ? (int)VALRERELBuffType.BUF_UNI_SIGN : OK;
		}

		/// <summary>
		/// Every X.509 certificate belongs to the one CA library here, number 9 at index 0.
		/// </summary>
		public static int UCLD_GetLibIdxR(IntPtr lib, byte[] cert, int certLen, out int idx)
		{
			idx = 0;
			return ReadCert(cert, certLen) == null ? E_CERT : OK;
		}

		public static int UCLD_GetLibNmr(IntPtr lib, int idx, out int nmr)
		{
			nmr = NmrDefault;
			return idx == 0 ? OK : E_PARAM;
		}

		public static int UCLD_GetLibCSKName(IntPtr lib, int nmr, StringBuilder name, int nameSize)
		{
			name.Clear();
			name.Append("UniCryptD");
			return OK;
		}

		#endregion

		#region Buffers

		/// <summary>
		/// Two-call size protocol: len gets the needed size; the data is copied only when a buffer
		/// is given and big enough.
		/// </summary>
		static int Put(byte[] data, byte[] outBuf, ref int outLen)
		{
			if (outBuf != null)
			{
				if (outBuf.Length < data.Length)
				{
					outLen = data.Length;
					return E_PARAM;
				}
				Buffer.BlockCopy(data, 0, outBuf, 0, data.Length);
			}
			outLen = data.Length;
			return OK;
		}

		static byte[] Take(byte[] buf, int len)
		{
			if (buf == null)
				return null;
			if (len < 0 || len > buf.Length)
				len = buf.Length;
			if (len == buf.Length)
				return buf;
			var res = new byte[len];
			Buffer.BlockCopy(buf, 0, res, 0, len);
			return res;
		}

		static byte[] Read(IntPtr p, int len)
		{
			var res = new byte[len];
			Marshal.Copy(p, res, 0, len);
			return res;
		}

		/// <summary>
		/// Writes records into the caller's scratch area and points UARecords at them.
		/// </summary>
		class Scratch
		{
			readonly IntPtr _Base;
			readonly int _Size;
			int _Pos;

			public Scratch(IntPtr data, int size)
			{
				_Base = data;
				_Size = size;
			}

			public bool Put(byte[] data, out UARecord rec)
			{
				rec = new UARecord();
				if (data == null || data.Length == 0)
					return true;
				if (_Base == IntPtr.Zero || _Pos + data.Length > _Size)
					return false;
				rec.data = new IntPtr(_Base.ToInt64() + _Pos);
				rec.datalen = data.Length;
				Marshal.Copy(data, 0, rec.data, data.Length);
				_Pos += data.Length;
				return true;
			}
		}

		#endregion
	}
}
