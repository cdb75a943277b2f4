/*
 * Managed mirrors of the crypto library's native structures, plus the enums and small helpers the
 * wrapper uses with them. Every marshalled struct is sequential with Pack = 1, so field order,
 * types and SizeConst values must match the native layout byte for byte. Dates cross the boundary
 * as UASystemTime, where year 0 and DateTime.MinValue stand for each other in both directions, and
 * the Get... properties turn them into DateTime. UAExtCertInfo's extended key usage buffer follows
 * a fixed order: allocate before the native call, parse after it, then free. TOID, TextUtil,
 * UADongleId.FromInfo and VrToCryptError turn native data and codes into managed values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LibEdi
{
	/// <summary>
	/// Native time as the crypto library writes it (the layout of a SYSTEMTIME).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct UASystemTime
	{
		/// <summary>
		/// Eight ushorts in native order, 16 bytes in all; reordering or retyping any of them
		/// shifts every struct that embeds this one.
		/// </summary>
		public ushort year;
		public ushort month;
		public ushort dayOfWeek;
		public ushort day;
		public ushort hour;
		public ushort minute;
		public ushort second;
		public ushort milliseconds;

		/// <summary>
		/// dayOfWeek is ignored here. Values outside DateTime's ranges, such as month 0 with a
		/// nonzero year, make the DateTime constructor throw.
		/// </summary>
		public DateTime ToDateTime()
		{
			// Year 0 marks a time the library left unset, so it maps to DateTime.MinValue instead
			// of an invalid date.
			if (year == 0)
				return DateTime.MinValue;
			return new DateTime(year, month, day, hour, minute, second, milliseconds);
		}

		/// <summary>
		/// The reverse of ToDateTime: MinValue becomes the all-zero struct, and that reads back as
		/// MinValue.
		/// </summary>
		public static UASystemTime FromDateTime(DateTime dt)
		{
			// Without this check MinValue would be written as year 1, which the native side would
			// see as a real time.
			if (dt == DateTime.MinValue)
				return new UASystemTime();
			// DayOfWeek casts to 0 for Sunday through 6 for Saturday. Milliseconds keep only whole
			// milliseconds, and DateTime.Kind is dropped.
			return new UASystemTime
			{
				year = (ushort)dt.Year, month = (ushort)dt.Month, dayOfWeek = (ushort)dt.DayOfWeek, day = (ushort)dt.Day,
				hour = (ushort)dt.Hour, minute = (ushort)dt.Minute, second = (ushort)dt.Second, milliseconds = (ushort)dt.Millisecond
			};
		}
	}

	/// <summary>
	/// A block of native memory: pointer and length.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct UARecord
	{
		/// <summary>
		/// This struct does not own the memory at data. Whoever allocated it must free it.
		/// </summary>
		public IntPtr data;
		public int datalen;
	}

	/// <summary>
	/// The same block passed by pointer, so a call may take null for it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class UARecordP
	{
		/// <summary>
		/// Same two fields in the same order as UARecord, so both describe a block the same way.
		/// </summary>
		public IntPtr data;
		public int datalen;
	}

	/// <summary>
	/// Certificate fields as the library reads them from a certificate.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UACertInfo
	{
		public int Type;
		/// <summary>
		/// ByValTStr SizeConst counts the terminating zero, so SN holds at most 64 characters. The
		/// marshaller truncates longer strings.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string SN;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string Serial;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string SerialVALREREL;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string Issuer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string IssuerSN;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string Subject;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string OrgName;
		/// <summary>
		/// Eleven places: at most 10 characters plus the terminator.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string EDRPOU;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string DRFO;
		/// <summary>
		/// Both dates are embedded inline, 16 bytes each, not as pointers.
		/// </summary>
		public UASystemTime dateBeg;
		public UASystemTime dateEnd;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Title;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Email;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Tel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Adres;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Obl;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Rayon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string PostalCode;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string UnitName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
		public string EDDRU;
		public TenPublicKeyAlgorithm PKAlg;

		/// <summary>
		/// Returns MinValue when the library left the date's year at 0.
		/// </summary>
		public DateTime GetDateBeg { get { return dateBeg.ToDateTime(); } }
		public DateTime GetDateEnd { get { return dateEnd.ToDateTime(); } }
	}

	/// <summary>
	/// Extended certificate fields. ExtKeyUsageExt points at a buffer the caller allocates
	/// (AllocExtKeyUsageExt) that the library fills with the extended key usage OIDs, one per
	/// line; ParseExtKeyUsageExt reads them into ExtKeyUsageOIDs.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UAExtCertInfo
	{
		/// <summary>
		/// Size of the buffer AllocExtKeyUsageExt allocates, equal to the SizeConst of
		/// ExtKeyUsageOIDs.
		/// </summary>
		public const int ExtKeyUsageExtSize = 1024;

		public int Type;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string serialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string issuer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string issuerID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string subject;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string subjectCN;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string subjectO;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string subjectTitle;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string EDRPOU;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string DRFO;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string subjectKeyIdentifier;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string authorityKeyIdentifier;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string accessOCSP;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string accessTimeStamping;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string accessCMP;
		public UASystemTime dateBeg;
		public UASystemTime dateEnd;
		public TenKeyUsage KeyUsage;
		public int ExtKeyUsage;
		/// <summary>
		/// Set by AllocExtKeyUsageExt together with ExtKeyUsageExtLen before the struct goes to the
		/// library.
		/// </summary>
		public IntPtr ExtKeyUsageExt;
		public int ExtKeyUsageExtLen;
		/// <summary>
		/// ParseExtKeyUsageExt overwrites this with the text of the native buffer.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string ExtKeyUsageOIDs;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Surname;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string GivenName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Title;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Email;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
		public string Tel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Adres;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Obl;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Rayon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string PostalCode;
		/// <summary>
		/// I1 makes the bool one byte. The default bool marshalling would take four and shift the
		/// layout.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool IsKeyOnSmartId;

		public DateTime GetDateBeg { get { return dateBeg.ToDateTime(); } }
		public DateTime GetDateEnd { get { return dateEnd.ToDateTime(); } }

		/// <summary>
		/// This is a struct, so call it on the same variable that is then passed to the library.
		/// Calling it on a copy leaves the passed struct's pointer unset.
		/// </summary>
		public void AllocExtKeyUsageExt()
		{
			ExtKeyUsageExt = Marshal.AllocHGlobal(ExtKeyUsageExtSize);
			ExtKeyUsageExtLen = ExtKeyUsageExtSize;
			// A zero first byte makes the buffer read as an empty string if the library writes
			// nothing into it.
			Marshal.WriteByte(ExtKeyUsageExt, 0, 0);
		}

		/// <summary>
		/// PtrToStringAnsi reads up to the first zero byte. With no buffer allocated,
		/// ExtKeyUsageOIDs keeps its current value.
		/// </summary>
		public void ParseExtKeyUsageExt()
		{
			if (ExtKeyUsageExt != IntPtr.Zero)
				ExtKeyUsageOIDs = Marshal.PtrToStringAnsi(ExtKeyUsageExt);
		}

		/// <summary>
		/// Resetting the pointer and length makes a second call do nothing instead of freeing the
		/// memory twice.
		/// </summary>
		public void FreeExtKeyUsageExt()
		{
			if (ExtKeyUsageExt != IntPtr.Zero)
				Marshal.FreeHGlobal(ExtKeyUsageExt);
			ExtKeyUsageExt = IntPtr.Zero;
			ExtKeyUsageExtLen = 0;
		}
	}

	/// <summary>
	/// One signer of a CAdES container. Every record points into commonBuffer, which the caller
	/// supplies and the library fills. writeFields tells the library which of the records to
	/// write when a signature is made (bit 1: signing time, bit 16: content timestamp).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct UACADESInfo
	{
		public UARecord commonBuffer;
		public uint writeFields;
		public UARecord content;
		public UARecord signerCert;
		public UARecord signature;
		public UARecord contentTS;
		public UARecord signatureTS;
		public UASystemTime signingTime;
		/// <summary>
		/// ByValArray embeds exactly 10 records inline, so the native side sees a fixed array of
		/// 10.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
		public UARecord[] ocsps;

		/// <summary>
		/// Setter only. Besides storing the time, it sets bit 1 so the library writes the signing
		/// time. For example, writeFields 16 becomes 17. Nothing here clears the bit again.
		/// </summary>
		public DateTime SetSigningTime
		{
			set
			{
				signingTime = UASystemTime.FromDateTime(value);
				writeFields |= 1u;
			}
		}

		/// <summary>
		/// Returns MinValue when the container carries no signing time, i.e. when year is 0.
		/// </summary>
		public DateTime GetSigningTime { get { return signingTime.ToDateTime(); } }
	}

	/// <summary>
	/// A timestamp token's fields. status is 0 for a granted timestamp.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UATSInfo
	{
		public int status;
		public UASystemTime genTime;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string serialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string tsaName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
		public string messageImprint;
		/// <summary>
		/// Unlike genTime, this is a managed DateTime. As a struct field the marshaller passes it
		/// as an 8-byte OLE date.
		/// </summary>
		public DateTime SigningTime;

		public DateTime GetGenTime { get { return genTime.ToDateTime(); } }
	}

	/// <summary>
	/// Subject fields of an OCSP responder, embedded inline in
	/// UAOCSPBasicResponseInfo.signerSubject.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UASubjectInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string commonName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string organization;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string EDRPOU;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string DRFO;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UAOCSPBasicResponseInfo
	{
		public int status;
		public UASystemTime producedAt;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string nonce;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string signerKeyIdentifier;
		/// <summary>
		/// Embedded by value, so its 534 bytes of strings sit inside this struct.
		/// </summary>
		public UASubjectInfo signerSubject;

		public DateTime GetProducedAt { get { return producedAt.ToDateTime(); } }
	}

	/// <summary>
	/// The status of one certificate in an OCSP response; certID is the certificate's serial number.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UAOCSPCertInfo
	{
		/// <summary>
		/// Compare with TCertStatus, whose values good, revoked and unknown are 0, 1 and 2.
		/// </summary>
		public int certStatus;
		public int crlReason;
		public UASystemTime revocationDate;
		public UASystemTime thisUpdate;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string certID;
		/// <summary>
		/// Both hashes are fixed 32-byte arrays. The marshaller needs exactly that size here.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] issuerNameHash;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] issuerKeyHash;

		/// <summary>
		/// Returns MinValue when the library leaves the date zero.
		/// </summary>
		public DateTime GetRevocationDate { get { return revocationDate.ToDateTime(); } }
		public DateTime GetThisUpdate { get { return thisUpdate.ToDateTime(); } }
	}

	/// <summary>
	/// Header fields of a CRL; thisUpdate and nextUpdate convert with UASystemTime.ToDateTime.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UACRLinfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
		public string issuer;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string authorityKeyIdentifier;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string crlNumber;
		public UASystemTime thisUpdate;
		public UASystemTime nextUpdate;
	}

	/// <summary>
	/// One revoked entry of a CRL: serial number, revocation time and reason code.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UARevCert
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string serialNumber;
		public UASystemTime revocationDate;
		public int crlReason;
	}

	/// <summary>
	/// A certificate request's subject and options. The library writes the new key's identifier
	/// into subjectKeyIdentifier (ASCII, zero-padded). ExtKeyUsageExt is a native array of
	/// ExtKeyUsageExtLen OID strings (see TOID).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UAReqInfo
	{
		public TenSigningScheme paramsId;
		public int KeyUsage;
		public int ExtKeyUsage;
		/// <summary>
		/// The caller owns this array and its strings. TOID.ParseNativeArray reads it back with
		/// ExtKeyUsageExtLen as the count.
		/// </summary>
		public IntPtr ExtKeyUsageExt;
		public int ExtKeyUsageExtLen;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Surname;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string GivenName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Title;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string OrganizationName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string OrganizationalUnitName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string SerialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string EDRPOU;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string DRFO;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
		public string EDDRU;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Email;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string Tel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string Adres;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Obl;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Rayon;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
		public string PostalCode;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Qualifier;
		/// <summary>
		/// HasLimitValue and IsQualified are ints, not bools, so each takes four bytes in the
		/// layout.
		/// </summary>
		public int HasLimitValue;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
		public string CurrencyCode;
		public int Exponent;
		public int Amount;
		public int IsQualified;
		/// <summary>
		/// A byte array rather than a string, so the zero padding is kept. Read it only up to the
		/// first zero byte, at most 64 characters.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 65)]
		public byte[] subjectKeyIdentifier;
	}

	/// <summary>
	/// An OID string of a native OID array: ExtKeyUsageExt points at count pointers to ANSI
	/// strings.
	/// </summary>
	public struct TOID
	{
		/// <summary>
		/// Null for a default TOID.
		/// </summary>
		string value;

		/// <summary>
		/// Returns null, not an empty array, when the pointer is zero or count is 0 or negative.
		/// </summary>
		public static TOID[] ParseNativeArray(IntPtr array, int count)
		{
			if (array == IntPtr.Zero || count <= 0)
				return null;
			var res = new TOID[count];
			for (var i = 0; i < count; i++)
				res[i].value = Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(array, i * IntPtr.Size));
			return res;
		}

		/// <summary>
		/// Explicit, so an OID never silently becomes a string. A default TOID casts to null.
		/// </summary>
		public static explicit operator string(TOID oid)
		{
			return oid.value;
		}
	}

	/// <summary>
	/// Results of the depository signing that the key check maps to its own codes.
	/// </summary>
	public enum TfdErr
	{
		/// <summary>
		/// The depository's own result numbers, from 0x5001 to 0x5003.
		/// </summary>
		UNSC_DEPOSITORY_SIGN_KEY_NF = 0x5001,
		UNSC_DEPOSITORY_SIGN_CERT_NF = 0x5002,
		UNSC_DEPOSITORY_SIGN_CERT_INV = 0x5003
	}

	/// <summary>
	/// A failed call of the key depository's office service.
	/// </summary>
	public class CertAdmRemoteException : Exception
	{
		public CertAdmRemoteException(string message) : base(message) { }
		public CertAdmRemoteException(string message, Exception inner) : base(message, inner) { }
	}

	public static class TextUtil
	{
		/// <summary>
		/// The two strings pair up by position: each of the 13 Latin letters maps to the Cyrillic
		/// letter at the same index.
		/// </summary>
		const string cLatin = "ABCEHIKMOPTXY";
		const string cCyrillic = "АВСЕНІКМОРТХУ";

		/// <summary>
		/// A passport number written with Latin letters in its two-letter series ("AB123456") is
		/// brought to the Cyrillic letters it stands for ("АВ123456"); other values stay as they are.
		/// </summary>
		public static string ConvertLatinPassport(string value)
		{
			// Only an 8-character value whose first two characters are letters and whose last six
			// are digits is changed. Null, empty and all other values come back as they are.
			if (string.IsNullOrEmpty(value) || value.Length != 8 || !char.IsLetter(value[0]) || !char.IsLetter(value[1]))
				return value;
			for (var i = 2; i < 8; i++)
				if (!char.IsDigit(value[i]))
					return value;
			// The whole value is upper-cased first, so "ab123456" becomes "AB123456". Its A and B
			// are then found at indices 0 and 1 of cLatin, giving "АВ123456".
			var sb = new StringBuilder(value.ToUpperInvariant());
			for (var i = 0; i < 2; i++)
			{
				// A series letter not in cLatin, or one already Cyrillic, is left upper-cased but
				// otherwise unchanged.
				var k = cLatin.IndexOf(sb[i]);
				if (k >= 0)
					sb[i] = cCyrillic[k];
			}
			return sb.ToString();
		}
	}

	/// <summary>
	/// A key carrier (token) as the library lists it.
	/// </summary>
	[Serializable]
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct UADonglesTokenInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string ProviderName;
		public int SlotId;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
		public string SlotDescription;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string SlotManufacturerID;
		/// <summary>
		/// Tested against the RemoteSlot, Depository and TORVITO bits in UseNamedKeys and
		/// UADongleId.FromInfo.
		/// </summary>
		public UADonglesSlotFlags SlotFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string TokenLabel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string TokenManufacturerID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
		public string TokenModel;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
		public string TokenSerialNumber;
		public int TokenFlags;

		/// <summary>
		/// Keys of remote and depository slots are found by their identifier.
		/// </summary>
		public bool UseNamedKeys()
		{
			// True when either bit is set. A slot flagged only as remote gives true.
			return (SlotFlags & (UADonglesSlotFlags.UADonglesSlotFlags_RemoteSlot | UADonglesSlotFlags.UADonglesSlotFlags_Depository)) != 0;
		}
	}

	/// <summary>
	/// Takes the user-PIN-locked bit's value from UADonglesTokenFlags so it can be tested against
	/// UADonglesTokenInfo.TokenFlags.
	/// </summary>
	[Flags]
	public enum TokenFlags
	{
		TokenFlags_None = 0,
		TokenFlags_Locked = (int)UADonglesTokenFlags.UADonglesTokenFlags_UserPinLocked
	}

	/// <summary>
	/// Names a key carrier for the token calls.
	/// </summary>
	[Serializable]
	public class UADongleId
	{
		public string ProviderName { get; set; }
		/// <summary>
		/// Nullable. The token calls in the wrapper pass slot 0 when it is null.
		/// </summary>
		public int? SlotId { get; set; }
		public string TokenSerialNumber { get; set; }
		public bool UseNamedKeys { get; set; }
		public bool RemoteSlot { get; set; }
		public bool IsDepository { get; set; }
		public bool TORVITOSmartSign { get; set; }

		/// <summary>
		/// Takes the identity fields of the token as listed and derives the four bools from
		/// SlotFlags, one bit each. UseNamedKeys repeats the remote-or-depository test.
		/// </summary>
		public static UADongleId FromInfo(UADonglesTokenInfo info)
		{
			return new UADongleId
			{
				ProviderName = info.ProviderName,
				SlotId = info.SlotId,
				TokenSerialNumber = info.TokenSerialNumber,
				UseNamedKeys = info.UseNamedKeys(),
				RemoteSlot = (info.SlotFlags & UADonglesSlotFlags.UADonglesSlotFlags_RemoteSlot) != 0,
				IsDepository = (info.SlotFlags & UADonglesSlotFlags.UADonglesSlotFlags_Depository) != 0,
				TORVITOSmartSign = (info.SlotFlags & UADonglesSlotFlags.UADonglesSlotFlags_TORVITO) != 0
			};
		}
	}

	/// <summary>
	/// Result codes of the crypto library. The codes it shares with CryptErrors have the same
	/// numbers.
	/// </summary>
	public enum UniLibDCRes
	{
		UCLD_OK = 0,
		UCLD_E_NO_DATA = 1,
		UCLD_E_NOT_INITIALIZED = 2,
		UCLD_E_CERT_INVALID = 3,
		UCLD_E_KEY_NOT_MATCH = 6,
		UCLD_E_KEY_INVALID = 7,
		UCLD_E_PASSW = 8,
		UCLD_E_INVALID_PARAM = 9,
		UCLD_E_CERT_READ_ERROR = 10,
		UCLD_E_SIGN_INVALID = 11,
		UCLD_E_INTERNAL = 12,
		UCLD_E_UNSUPPORTED = 14,
		UCLD_E_CERT_NOT_FOUND = 15,
		/// <summary>
		/// 0x201 and 0x202 are 513 and 514, well apart from the small codes above.
		/// </summary>
		UCLD_E_RECORD_NOTFOUND = 0x201,
		UCLD_E_KEY_NO_CERT_TO_DECODE = 0x202
	}

	public enum CertTypes
	{
		CT_UNKNOWN = 0,
		CT_USER = 1,
		CT_ROOT_CA = 2,
		CT_ROOT_UNKNOWN = 3
	}

	public enum TCertStatus
	{
		good = 0,
		revoked = 1,
		/// <summary>
		/// Besides the three OCSP statuses, won is a local value for a certificate with no OCSP
		/// answer.
		/// </summary>
		unknown = 2,
		/// <summary>
		/// No OCSP answer for the certificate was found.
		/// </summary>
		won = 3
	}

	public enum TErrorCode
	{
		/// <summary>
		/// The wrapper returns TOKEN_NOT_PRESENT when no listed token has the requested serial
		/// number. GetErrorStr gives both codes their own messages.
		/// </summary>
		UCLDONGLES_ERROR_TOKEN = 106,
		UCLDONGLES_ERROR_TOKEN_NOT_PRESENT = 0x000100E0
	}

	public enum CryptEnvelopType
	{
		MessageUnknown = 0,
		MessageCAdES = 1,
		MessageEnvelopedCAdES = 2
	}

	public enum UtilEnvellopeType
	{
		UCLD_CR_ENVELOPE_TYPE_UNKNOWN = 0,
		UCLD_CR_ENVELOPE_TYPE_SIGNED = 1,
		UCLD_CR_ENVELOPE_TYPE_UNSIGNED = 2
	}

	public enum RCTenErrors
	{
		TENERR_NOERROR = 0
	}

	/// <summary>
	/// Per-signer verification results of the library (VR codes).
	/// </summary>
	public static class UACADESConst
	{
		public const int VR_OK = 0;
		public const int VR_SIGNATURE_INVALID = 1;
		public const int VR_CERT_MISSING = 2;
		public const int VR_DIGEST_MISMATCH = 3;

		/// <summary>
		/// VR_SIGNATURE_INVALID and any unlisted value fall to the default, so a result of 1 or 99
		/// both give CRYPT_BAD_SIGN.
		/// </summary>
		public static CryptErrors VrToCryptError(int vr)
		{
			switch (vr)
			{
				case VR_OK:
					return CryptErrors.CRYPT_OK;
				case VR_CERT_MISSING:
					return CryptErrors.CRYPT_BAD_CERT;
				case VR_DIGEST_MISMATCH:
					return CryptErrors.CRYPT_E_NO_MSG_DIGEST;
				default:
					return CryptErrors.CRYPT_BAD_SIGN;
			}
		}
	}
}

namespace EUSignCP.Signer
{
	/// <summary>
	/// Status codes of the cloud signer; they share numbers with the CryptErrors SMARTID_ codes.
	/// </summary>
	public enum SIGNER_STATUS
	{
		/// <summary>
		/// 65535 is 0xFFFF. The other codes run from 0x2001 to 0x200A, and GetErrorStr has a
		/// message for each.
		/// </summary>
		SIGNER_STATUS_SERVER_ERROR = 65535,
		SIGNER_STATUS_REQUEST_PROCESSING = 8193,
		SIGNER_STATUS_WAINTING_FOR_USER_CONFIRMATION = 8194,
		SIGNER_STATUS_CRYTOGRAPHY_ERROR = 8195,
		SIGNER_STATUS_REQUEST_NOT_FOUND = 8196,
		SIGNER_STATUS_REQUEST_VALIDATION_ERROR = 8197,
		SIGNER_STATUS_INVALID_QUERY_PARAMETER = 8198,
		SIGNER_STATUS_ACCESS_NOT_GRANTED = 8199,
		SIGNER_STATUS_CERTIFICATE_NOT_FOUND = 8200,
		SIGNER_STATUS_PRIVATE_KEY_NOT_FOUND = 8201,
		SIGNER_STATUS_INVALID_PRIVATE_KEY_PASSWORD = 8202
	}
}

namespace EUSignCP.Document
{
	/// <summary>
	/// Document kinds of the cloud signer.
	/// </summary>
	public enum DOCUMENT_TYPE
	{
		/// <summary>
		/// The only document kind declared here.
		/// </summary>
		DOCUMENT_TYPE_DATA = 0
	}
}
