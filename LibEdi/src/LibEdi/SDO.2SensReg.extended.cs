/*
 * Defines a native-layout record for one dongle key: its identifier, index and label, each held as
 * a fixed-size inline string. The tSTR-family aliases at the top all resolve to System.String. The
 * patterns in their comments describe the expected text, but nothing here checks them. Sequential
 * layout with Pack=1 places the three buffers end to end with no padding. The native size
 * therefore depends only on the three SizeConst values and the character width.
 */
namespace LibEdi
{
///////////////////////////////////////////////////// TYPE "UADonglesKeyInfo"
using tSTR = System.String;
using tSTRVAL = System.String; /* [\x20-\xFF]* */
using tSTRLONG = System.String;
using tSTRPINE = System.String; /* [1-9][0-9]* */
using tSTRUSRPWD = System.String; /* [0-9A-Za-z,.:;()/ -]* */
using tINTVAL = System.String; /* (-)?[0-9]+ */
using tUINTVAL = System.String; /* [0-9]+ */
using tUINTVALBITS = System.String; /* [0-9]+ */
using tUINTVAL0 = System.String; /* 0 */
using tDATEVAL = System.String; /* [1-9][0-9][0-9][0-9]-[0-1][0-9]-[0-3][0-9] */
using tTIMEVAL = System.String; /* ([0-1][0-9]:[0-5][0-9]:[0-5][0-9])|(2[0-3]:[0-5][0-9]:[0-5][0-9]) */
using tTIMEZONE = System.String; /* (Z|((\+|-)[0-1][0-9]:[0-5][0-9]:[0-5][0-9]))? */
using tBASE64 = System.String;
using tURL = System.String;
using tPHNE = System.String; /* ([0-9]+(-[0-9]+)*) */
using tQLFR = System.String; /* [^0],[^,]* */
using tOID = System.String; /* [012]((\.0)|(\.[1-9][0-9]*))* */
using tNULL = System.String; /* (|null) */
using tNOTNULL = System.String; 
#pragma warning disable 0169
#pragma warning restore 0169	// PRQA 4424
#pragma warning disable 0414
///////////////////////////////////////////////////// TYPE "UADonglesKeyInfo"

	[System.SerializableAttribute()]
	[System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=1)]
	public struct UADonglesKeyInfo		// PRQA S 3050
	{

		/// <summary>
		/// ByValTStr counts the terminating null within SizeConst, so at most 64 characters of
		/// keyId reach native memory and longer strings are cut off.
		/// </summary>
		[System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=65)]
		public tSTR keyId;

		/// <summary>
		/// One character wider than its neighbours; the three buffers total 65 + 66 + 65 = 196
		/// characters.
		/// </summary>
		[System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=66)]
		public tSTRLONG keyIndex;

		[System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst=65)]
		public tSTR keyLabel;
	}
}	// namespace LibEdi
