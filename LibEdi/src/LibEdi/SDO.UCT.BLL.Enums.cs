/*
 * Defines the result codes of a processing step: zero for success and a negative value for each
 * failure. Apart from ResMsgSzLim, the failures rise in order from -2097151999 to -2097151920,
 * with gaps between some codes. A sign test (result < 0) therefore catches every failure, while a
 * range test over that span would miss ResMsgSzLim.
 */
namespace LibEdi
{
	using System;

///////////////////////////////////////////////////// TYPE "tdSDO2ProcessResult"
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
///////////////////////////////////////////////////// TYPE "tdSDO2ProcessResult"

	public enum SDO2ProcessResult
	{
		ResOk		=0,
		ResNoInfo		=-2097151999,
		ResInvData		=-2097151995,
		ResDifTrCert		=-2097151990,
		ResNoSign		=-2097151988,
		ResParseSignFailed		=-2097151986,
		ResIdTrCrtp		=-2097151984,
		ResAbsMXML		=-2097151980,
		ResEmptyMessage		=-2097151975,
		ResNoMsg		=-2097151974,
		ResSndNoReg		=-2097151973,
		ResRcpNoReg		=-2097151972,
		ResPresent		=-2097151971,
		ResInternal		=-2097151969,
		ResSelf		=-2097151968,
		ResDocNoKvt		=-2097151965,
		ResDocKvcnf		=-2097151964,
		ResInvClient		=-2097151948,
		ResInvClVer		=-2097151947,
		ResErrSdoEdrpou		=-2097151945,
		ResInvSignUsId		=-2097151944,
		ResDifIdCert		=-2097151943,
		ResDifIdTr		=-2097151942,
		ResOtherRcp		=-2097151941,
		ResOtherSnd		=-2097151940,
		ResNoSignId		=-2097151939,
		ResErrCreatUser		=-2097151938,
		ResNoSndRcp		=-2097151937,
		/// <summary>
		/// ResMsgSzLim lies far below every other code, outside the span the remaining failures
		/// cover.
		/// </summary>
		ResMsgSzLim		=-2113929218,
		/// <summary>
		/// These four codes are consecutive and keep the same order as their counterparts 75–78 in
		/// TZPMonRes.
		/// </summary>
		ResFree50MsgOut		=-2097151925,
		ResFree9OrLessMsgLeft		=-2097151924,
		ResFreeLastMsgActive		=-2097151923,
		ResFree50MsgActive		=-2097151922,
		ResVerOld		=-2097151920
	}
}	// namespace LibEdi
