/*
 * Defines two [Flags] enumerations that report the state of a dongle slot and of the token in it,
 * so one integer can carry several conditions at once. A value may combine bits, so test a
 * condition with (value & flag) != 0 or HasFlag rather than with equality. For example, slot flags
 * 0x00000005 mean TokenPresent together with HwSlot.
 */
namespace LibEdi
{
	using System;

///////////////////////////////////////////////////// TYPE "UADonglesSlotFlags"
///////////////////////////////////////////////////// TYPE "UADonglesTokenFlags"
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
///////////////////////////////////////////////////// TYPE "UADonglesSlotFlags"

	[System.Flags()]			// PRQA S 3060
	public enum UADonglesSlotFlags		// PRQA S 3050
	{
		UADonglesSlotFlags_TokenPresent	=0x00000001,
		UADonglesSlotFlags_RemovableDevice	=0x00000002,
		UADonglesSlotFlags_HwSlot	=0x00000004,
		/// <summary>
		/// Depository, TORVITO and RemoteSlot occupy the high bits 0x10000000 to 0x40000000, far
		/// from the low device bits, so they combine with them without overlap; TORVITO is the
		/// lowest of the three even though it is listed last.
		/// </summary>
		UADonglesSlotFlags_Depository	=0x20000000,
		UADonglesSlotFlags_RemoteSlot	=0x40000000,
		UADonglesSlotFlags_TORVITO	=0x10000000
	}

///////////////////////////////////////////////////// TYPE "UADonglesTokenFlags"

	[System.Flags()]			// PRQA S 3060
	public enum UADonglesTokenFlags		// PRQA S 3050
	{
		/// <summary>
		/// Token capability bits run from 0x1 to 0x800 and skip 0x10 and 0x80, which have no member
		/// here.
		/// </summary>
		UADonglesTokenFlags_Rng	=0x00000001,
		UADonglesTokenFlags_WriteProtected	=0x00000002,
		UADonglesTokenFlags_LoginRequired	=0x00000004,
		UADonglesTokenFlags_UserPinInitialized	=0x00000008,
		UADonglesTokenFlags_RestoreKeyNotNeeded	=0x00000020,
		UADonglesTokenFlags_ClockOnToken	=0x00000040,
		UADonglesTokenFlags_ProtectedAuthenticationPath	=0x00000100,
		UADonglesTokenFlags_DualCryptoOperations	=0x00000200,
		UADonglesTokenFlags_TokenInitialized	=0x00000400,
		UADonglesTokenFlags_SecondaryAuthentication	=0x00000800,
		/// <summary>
		/// The user PIN state bits fill 0x000F0000 and the SoPin bits fill 0x00F00000, so each
		/// group can be masked on its own; 0x00050000 is UserPinCountLow together with
		/// UserPinLocked.
		/// </summary>
		UADonglesTokenFlags_UserPinCountLow	=0x00010000,
		UADonglesTokenFlags_UserPinFinalTry	=0x00020000,
		UADonglesTokenFlags_UserPinLocked	=0x00040000,
		UADonglesTokenFlags_UserPinToBeChanged	=0x00080000,
		UADonglesTokenFlags_SoPinCountLow	=0x00100000,
		UADonglesTokenFlags_SoPinFinalTry	=0x00200000,
		UADonglesTokenFlags_SoPinLocked	=0x00400000,
		UADonglesTokenFlags_SoPinToBeChanged	=0x00800000
	}
}	// namespace LibEdi
