/*
 * Defines certificate key-usage and extended-key-usage values, plus numeric codes for encryption
 * schemes, public-key algorithms and signing schemes. Neither usage enum has a [Flags] attribute,
 * though most of their members are single bits that are combined. As a result, ToString on a
 * combination prints a number unless it equals a named member such as kuUserKey. Four of the five
 * enums also carry a Dummy member with every bit set.
 */
namespace LibEdi
{

///////////////////////////////////////////////////// TYPE "tdtExtKeyUsage"
///////////////////////////////////////////////////// TYPE "tdtKeyUsage"
///////////////////////////////////////////////////// TYPE "tenEncryptionScheme"
///////////////////////////////////////////////////// TYPE "tenPublicKeyAlgorithm"
///////////////////////////////////////////////////// TYPE "tenSigningScheme"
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
///////////////////////////////////////////////////// TYPE "tdtExtKeyUsage"

	public enum TExtKeyUsage		// PRQA S 3050
	{
		ekuNone		=0x00000000,
		ekuDef		=0x00000001,
		ekuOCSP		=0x00000002,
		ekuTSP		=0x00000004,
		ekuAuthServer	=0x00000008,
		ekuAuthClient	=0x00000010,
		ekuAuthCode	=0x00000020,
		ekuAuthEmail	=0x00000040,
		ekuOrgStamp	=0x00000080,
		ekuRegClaim	=0x00000100,
		ekuAnyUsage	=0x00000200,
		ekuCertTypeDir	=0x00010000,
		ekuCertTypeBuhg	=0x00020000,
		ekuCertTypeStamp	=0x00040000,
		ekuCertTypeSgNlNk	=0x00080000,
		ekuCertTypeAdmReg	=0x00100000,
		/// <summary>
		/// A mask over 0x00FF0000: value &amp; ekuCertTypes isolates the certificate-type bits, so
		/// ekuAuthClient|ekuCertTypeBuhg = 0x00020010 masks to 0x00020000.
		/// </summary>
		ekuCertTypes	=0x00FF0000,
		ekuCertTypePhys=0x00200000,
		/// <summary>
		/// At -1 every bit is set, so any bitwise test against ekuDummy is true.
		/// </summary>
		ekuDummy	=-1
	}

///////////////////////////////////////////////////// TYPE "tdtKeyUsage"

	public enum TKeyUsage		// PRQA S 3050
	{
		kuNone		=0x00000000,
		/// <summary>
		/// DecipherOnly takes the high bit 0x8000 while EncipherOnly takes 0x0001; the members are
		/// not listed in bit order.
		/// </summary>
		kuDecipherOnly	=0x00008000,
		kuEncipherOnly	=0x00000001,
		kuCRLSign	=0x00000002,
		kuKeyCertSign	=0x00000004,
		kuKeyAgreement	=0x00000008,
		kuDataEncipherment	=0x00000010,
		kuKeyEncipherment	=0x00000020,
		kuNonRepudiation	=0x00000040,
		kuDigitalSignature	=0x00000080,
		kuUnknown	=0x00000100,
		kuDummy	=-1,
		/// <summary>
		/// 224 = 0x80 DigitalSignature + 0x40 NonRepudiation + 0x20 KeyEncipherment.
		/// </summary>
		kuUserKey	=224,
		/// <summary>
		/// 196 = 0x80 + 0x40 + 0x04 KeyCertSign.
		/// </summary>
		kuCA	=196,
		/// <summary>
		/// 194 = 0x80 + 0x40 + 0x02 CRLSign.
		/// </summary>
		kuCRL	=194,
		/// <summary>
		/// 56 = 0x20 KeyEncipherment + 0x10 DataEncipherment + 0x08 KeyAgreement.
		/// </summary>
		kuAllEnciphermentApps	=56
	}

///////////////////////////////////////////////////// TYPE "tenEncryptionScheme"

	public enum TenEncryptionScheme : uint		// PRQA S 3050
	{
		/// <summary>
		/// The enum is backed by uint so that enEN_Dummy can hold 0xFFFFFFFF, which does not fit in
		/// the default int; the real codes run from 0 to 27 without gaps.
		/// </summary>
		enECDH_GOST_ECB		=0,
		enECDH_GOST_OFB		=1,
		enECDH_GOST_CFB		=2,
		enRSA_AES128_ECB	=3,
		enRSA_AES192_ECB	=4,
		enRSA_AES256_ECB	=5,
		enRSA_AES128_CBC	=6,
		enRSA_AES192_CBC	=7,
		enRSA_AES256_CBC	=8,
		enRSA_AES128_OFB	=9,
		enRSA_AES192_OFB	=10,
		enRSA_AES256_OFB	=11,
		enRSA_AES128_CFB	=12,
		enRSA_AES192_CFB	=13,
		enRSA_AES256_CFB	=14,
		enRSA_AES128_CTR	=15,
		enRSA_AES192_CTR	=16,
		enRSA_AES256_CTR	=17,
		enRSA_DES_ECB		=18,
		enRSA_DES_CBC		=19,
		enRSA_DES_OFB		=20,
		enRSA_DES_CFB		=21,
		enRSA_DES_CTR		=22,
		enRSA_TDEA_ECB		=23,
		enRSA_TDEA_CBC		=24,
		enRSA_TDEA_OFB		=25,
		enRSA_TDEA_CFB		=26,
		enRSA_TDEA_CTR		=27,
		enEN_Dummy		=0xFFFFFFFF
	}

///////////////////////////////////////////////////// TYPE "tenPublicKeyAlgorithm"

	public enum TenPublicKeyAlgorithm		// PRQA S 3050
	{
		enDSTU4145_ALG		=0,
		enRSA_ALG		=1,
		enOTHER_ALG		=2,
		enPK_Dummy		=-1
	}

///////////////////////////////////////////////////// TYPE "tenSigningScheme"

	public enum TenSigningScheme		// PRQA S 3050
	{
		/// <summary>
		/// The codes are not contiguous: 25–27, 29, 33–39 and 50–100 have no member, so check a
		/// value with Enum.IsDefined rather than with a range.
		/// </summary>
		enDSTU4145_PB0		=0,
		enDSTU4145_PB1		=1,
		enDSTU4145_PB2		=2,
		enDSTU4145_PB3		=3,
		enDSTU4145_PB4		=4,
		enDSTU4145_PB5		=5,
		enDSTU4145_PB6		=6,
		enDSTU4145_PB7		=7,
		enDSTU4145_PB8		=8,
		enDSTU4145_PB9		=9,
		enMD2_RSA_1024		=10,
		enMD2_RSA_2048		=11,
		enMD4_RSA_1024		=12,
		enMD4_RSA_2048		=13,
		enMD5_RSA_1024		=14,
		enMD5_RSA_2048		=15,
		enSHA1_RSA_1024		=16,
		enSHA1_RSA_2048		=17,
		enSHA256_RSA_1024	=18,
		enSHA256_RSA_2048	=19,
		enSHA384_RSA_1024	=20,
		enSHA384_RSA_2048	=21,
		enSHA512_RSA_1024	=22,
		enSHA512_RSA_2048	=23,
		enOTHER_SCHEME		=24,
		enSHA256_ECDSA192	=28,
		enSHA256_ECDSA256	=30,
		enSHA256_ECDSA384	=31,
		enSHA256_ECDSA521	=32,
		/// <summary>
		/// The KUPINA variants mirror PB0–PB9, so the code for KUPINA PBn is 40 + n.
		/// </summary>
		enDSTU4145_KUPINA_PB0	=40,
		enDSTU4145_KUPINA_PB1	=41,
		enDSTU4145_KUPINA_PB2	=42,
		enDSTU4145_KUPINA_PB3	=43,
		enDSTU4145_KUPINA_PB4	=44,
		enDSTU4145_KUPINA_PB5	=45,
		enDSTU4145_KUPINA_PB6	=46,
		enDSTU4145_KUPINA_PB7	=47,
		enDSTU4145_KUPINA_PB8	=48,
		enDSTU4145_KUPINA_PB9	=49,
		enDSTU257_DKE4A92	=101
	}
}	// namespace LibEdi
