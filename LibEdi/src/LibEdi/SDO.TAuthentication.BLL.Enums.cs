/*
 * Defines server error bits as a [Flags] enum, so one returned code can report several conditions
 * at once. Zero means success, and every other member is a single distinct bit.
 */
namespace LibEdi
{
	using System;

///////////////////////////////////////////////////// TYPE "tdTTSSrvErrCdBits"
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
///////////////////////////////////////////////////// TYPE "tdTTSSrvErrCdBits"

	[System.Flags()]			// PRQA S 3060
	public enum TTSSrvErrCdBits		// PRQA S 3050
	{
		/// <summary>
		/// Because Succ is zero, HasFlag can't detect it: HasFlag returns true for zero on any
		/// value, so compare the whole code to Succ instead. A code of 0x08000001 means Busy
		/// together with IdAlg.
		/// </summary>
		enTTSSrvErr_Succ	=0x00000000,
		enTTSSrvErr_IdAlg	=0x00000001,
		enTTSSrvErr_DisReq	=0x00000004,
		enTTSSrvErr_InvFrm	=0x00000020,
		enTTSSrvErr_TimSrc	=0x00004000,
		enTTSSrvErr_Policy	=0x00008000,
		enTTSSrvErr_ExtReq	=0x00010000,
		enTTSSrvErr_AddInf	=0x00020000,
		enTTSSrvErr_SysErr	=0x02000000,
		enTTSSrvErr_OutSrv	=0x04000000,
		enTTSSrvErr_Busy	=0x08000000,
		enTTSSrvErr_RvkWrn	=0x10000000,
		enTTSSrvErr_Revoke	=0x20000000
	}
}	// namespace LibEdi
