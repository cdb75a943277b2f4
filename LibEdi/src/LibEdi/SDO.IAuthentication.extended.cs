/*
 * Defines a code for the outcome of signature verification and a record that groups one
 * certificate with arrays of CRL and OCSP entries. Both arrays are marked ByValArray with
 * SizeConst=10, so marshalling lays each one out inline with room for ten UARecord values.
 */
namespace LibEdi
{
///////////////////////////////////////////////////// TYPE "VerificationOfSignatures"
///////////////////////////////////////////////////// TYPE "UACADESCompleteCertInfo"
using System;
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
///////////////////////////////////////////////////// TYPE "VerificationOfSignatures"

	[Serializable()]
	public enum VerificationOfSignatures
	{
		/// <summary>
		/// UNKNOWN is 0, so a default or unset value reads as UNKNOWN rather than as any validation
		/// result.
		/// </summary>
		UNKNOWN		=0,
		NOTSIGNED	=1,
		SUCCESSFUL_VALIDATION	=2,
		FAILED_VALIDATION	=3,
		/// <summary>
		/// VALIDATION_NOT_FULLY is an outcome of its own, apart from success and failure, so a
		/// caller that compares only against SUCCESSFUL_VALIDATION treats it as not successful.
		/// </summary>
		VALIDATION_NOT_FULLY	=4
	}

///////////////////////////////////////////////////// TYPE "UACADESCompleteCertInfo"

	public struct UACADESCompleteCertInfo		// PRQA S 3050
	{
		public UARecord cert;

		[System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=10)]
		public UARecord[] crls;

		[System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=10)]
		public UARecord[] ocsps;
    }
}	// namespace LibEdi
