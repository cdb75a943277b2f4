namespace LibEdi
{
	using System;

///////////////////////////////////////////////////// TYPE "tdenZPMsgType"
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
///////////////////////////////////////////////////// TYPE "tdenZPMsgType"

	public enum TZPMsgType
	{
		/// <summary>
		/// Numeric order differs from declaration order. Enum.GetValues sorts by value, so
		/// enZPMsgMultiSided at 33 comes after enZPMsgRes at 10, not after enZPMsgAns.
		/// </summary>
		enZPMsgNot	=0,
		enZPMsgDoc	=1,
		enZPMsgKvt	=2,
		enZPMsgAns	=3, 
		enZPMsgMultiSided     	=33,//Документ для мультиподписи
		/// <summary>Receipt of a document; the extended one answers a position of a multi-sided route.</summary>
		DH_ADV_KVT = enZPMsgKvt,
		DH_ADV_KVT_EX = enZPMsgMultiSided,
		/// <summary>
		/// Codes 5 to 9 and 11 to 32 have no member.
		/// </summary>
		enZPMsgPCr	=4,
		enZPMsgRes	=10,
		/// <summary>
		/// From 100 up, 104, 105, 108, 109, 113 and 122 have no member.
		/// </summary>
		enZPCmdLst	=100,
		enZPCmdRqD	=101,
		enZPCmdRLS	=102,
		enZPCmdCrt	=103,
		enZPCmdReq	=106,
		enZPGetLU	=107, /* Обращение к локальному сервису пользователей */
		enZPCmdPrs	=110,
		enZPCmdSrv	=111,
		enZPCmdCrU	=112, /* Обращение к распознанному сервису пользователей */
		enZPLicMed	=114,
		enZPLigaSt	=115,
		enZPStatOs	=116, /* Обращение к статистической информации по стр-елям */
		enZPPhDeal	=117,
		enZPDPrLst	=118,/* Обращение к сервису получения технических спецификаций клиентов*/
		enZPCrdOrg	=119,/* Обращение к сервису работы с информацией по организации COrganization */
		enZPOrgPrt	=120,/* Обращение к сервису работы с таблицей партнерства организаций */
		enZPUniPtnRefBook = 121,/*Обращение к сервису работы с унифицированными справочниками партнеров*/
		enEDIRejectToMEDOC = 123
	}
}	// namespace LibEdi
