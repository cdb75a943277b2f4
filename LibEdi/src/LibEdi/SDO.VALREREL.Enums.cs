/*
 * Defines the codes that tag the format of a buffer, such as signed, encrypted, stamped or packed
 * data; each member is one code, not a bit. Codes 0–26 run without gaps, while 35, 1000–1001 and
 * 2000–2001 stand apart. The last three names alias earlier values.
 */
namespace LibEdi
{

///////////////////////////////////////////////////// TYPE "tdUnicodeBufferType"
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
///////////////////////////////////////////////////// TYPE "tdUnicodeBufferType"

	public enum VALRERELBuffType
	{
		/// <summary>
		/// Plain codes, not flags, so OR-ing breaks them: BUF_VALREREL_CRYPT 1 | BUF_VALREREL_SIGN 2 = 3,
		/// which is BUF_TRANSPORTABLE.
		/// </summary>
		BUF_UNKNOWN		=0,
		BUF_VALREREL_CRYPT		=1,
		BUF_VALREREL_SIGN		=2,
		BUF_TRANSPORTABLE		=3,
		BUF_IVK_CRYPT		=4,
		BUF_IVK_SIGN		=5,
		BUF_PACKED		=6,
		BUF_ZPOSTTRANSPORTABLE		=7,
		BUF_VALREREL_STAMP		=8,
		BUF_VALREREL_INTSIGNS		=9,
		BUF_VALREREL_INTSTAMP		=10,
		BUF_LST_SGNPROP		=11,
		BUF_PCKBLK		=12,
		BUF_UNI_CRYPT		=13,
		BUF_UNI_SIGN		=14,
		BUF_RCV_TIME		=15,
		BUF_DOC_PRM		=16,
		BUF_MERGED		=17,
		BUF_UNI_STAMP		=18,
		BUF_UNI_INTSIGNS		=19,
		BUF_UNI_INTSTAMP		=20,
		/// <summary>
		/// The ZTP family at 21–25 follows the same CRYPT, SIGN, STAMP, INTSIGNS, INTSTAMP order as
		/// the UNI family, whose codes are split between 13–14 and 18–20.
		/// </summary>
		BUF_ZTP_CRYPT		=21,
		BUF_ZTP_SIGN		=22,
		BUF_ZTP_STAMP		=23,
		BUF_ZTP_INTSIGNS		=24,
		BUF_ZTP_INTSTAMP		=25,
		BUF_PACKED_ZIP		=26,
		/// <summary>
		/// 27–34 have no member, so Enum.IsDefined returns false for them.
		/// </summary>
		BUF_VALREREL_CERTCRYPT		=35,
		BUF_CADES_SIGN		=1000,
		BUF_CADES_CRYPT		=1001,
		BUF_EDI_MEDOC_XCHG	= 2000,
		BUF_EDI_DATA		= 2001,
		// The crypto library's names: plain data and the CAdES signed and enveloped messages
		BUF_PURE_DATA		= BUF_UNKNOWN,
		/// <summary>
		/// These aliases share their values, so Enum.GetName on 1000 may return either name, and a
		/// switch cannot list both names as cases because they are the same constant.
		/// </summary>
		BUF_SIGNED_ENVELOPED_CRYPTO_MSG	= BUF_CADES_SIGN,
		BUF_ENVELOPED_CRYPTO_MSG	= BUF_CADES_CRYPT
	}
}	// namespace LibEdi
