namespace LibEdi
{
	using System;

///////////////////////////////////////////////////// TYPE "tdenZPMonRes"
///////////////////////////////////////////////////// TYPE "tZPBlockResult"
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
///////////////////////////////////////////////////// TYPE "tdenZPMonRes"

	public enum TZPMonRes
	{
		/// <summary>
		/// Only 0 is success. Codes are not flags, and 54 to 64 and 66 to 74 have no member.
		/// </summary>
		enZPMonRes_OK 	=0, // обработка прошла успешно
		enZPMonRes_NoInfo	=1, /* Документ обработан, однако служебная информация потеряна */
		enZPMonRes_Wait	=2, /* Подождать, так как обрабатывается другой, высокоприоритетный запрос */
		enZPMonRes_Proceed	=3, /* Местный контрольный сервис пропускает отправленный запрос */
		enZPMonRes_Dupl	=4, /* Попытка дублирования запроса */
		enZPMonRes_InvData	=5, /* Ошибка входного пакета */
		enZPMonRes_InvSgnP	=6, /* Неробочі параметри підписання документа */
		enZPMonRes_RmvSgnP	=7, /* Невалидна електронна подпись данных отправника */
		enZPMonRes_InvTrHd	=8, /* Неверний формат служебных данных пакета */
		enZPMonRes_SgnCert	=9, /* Ошибка в сертификате отправителя данных */
		enZPMonRes_IDTrCert	=10, /* Сертификаты обработки тр. пакета не соответствуют определенному ЛГУ+ */
		enZPMonRes_Decrypt	=11, /* Отправитель не может расшифровать пакет */
		enZPMonRes_NoSign	=12,
		enZPMonRes_InvSign	=13, /* Неверная подпись */
		enZPMonRes_RmvSign	=14,
		enZPMonRes_SgnCrtP	=15, /* Сертификаты тр. пакета не соответствуют сертификатам данных */
		/// <summary>
		/// Same note as code 10 but a different number, 16; SDO2ProcessResult carries 16 as
		/// ResIdTrCrtp.
		/// </summary>
		enZPMonRes_IDTrCrtP	=16, /* Сертификаты обработки тр. пакета не соответствуют определенному ЛГУ+ */
		enZPMonRes_NoPkBlk	=17,
		enZPMonRes_ErUpBlk	=18,
		enZPMonRes_ErPrXML	=19,
		enZPMonRes_AbsMXML	=20,
		enZPMonRes_EDTrXML	=21,
		enZPMonRes_DPTrXML	=22,
		enZPMonRes_AbsMSgn	=23,
		enZPMonRes_Encrypt	=24, /* Ошибка в служебных данных пакета (не может зашифровать) */
		enZPMonRes_UsrNoReg	=25,
		enZPMonRes_NoMsg	=26,
		enZPMonRes_SndNoReg	=27, /* ЕГРПОУ отправителя сообщения не зарегистрирован */
		enZPMonRes_RcpNoReg	=28, /* ЕГРПОУ одного или всех получателей сообщений не обнаружены в нашей спавочной системе */
		enZPMonRes_Present	=29, /* Принятое сообщение повторно */
		enZPMonRes_Sign	=30,
		enZPMonRes_Internal	=31, /* Внутренняя ошибка */
		enZPMonRes_Self	=32, /* Коллизия ЕГРПОУ получателя и отправителя */
		enZPMonRes_Absent	=33,
		enZPMonRes_AnsPres	=34,
		enZPMonRes_DocNoKvt	=35,
		enZPMonRes_DocKvCnf	=36,
		enZPMonRes_DocKvDif	=37,
		enZPMonRes_NoServ	=38, /* Сервис не доступен */
		enZPMonRes_InvRgn	=39,
		enZPMonRes_OldCrypt	=40,
		enZPMonRes_CertRvk	=41,
		enZPMonRes_Flood	=42,
		enZPMonRes_CertExp	=43,
		enZPMonRes_InvISgn	=44,
		enZPMonRes_RmvISgP	=45,
		enZPMonRes_InvEml	=46, /* некорректный email */
		enZPMonRes_TS_Get	=47,
		enZPMonRes_TS_Chk	=48,
		enZPMonRes_InvRai	=49, /* Некорректное значение AbonentsId.rai */
		/// <summary>
		/// This note runs on into the next line and covers both 50 and 51.
		/// </summary>
		enZPMonRes_DupECnt	=50, // попытка дублирования элемента реестра контрактов (в случае, если данные на добавление содержат
		enZPMonRes_DupERcv	=51, // запись, соответствующую которой уже имеется в реестре контрактов, ошибка на пока будет formart error)
		enZPMonRes_InvClient =52, // (2006-08-21) перечень клиентских кодов, которым разрешено проходить аутентификацию
		enZPMonRes_InvClVer	=53, // Старая (непоследняя) версия клиента, если клиент может работать в режиме автоматического обновления версий
		/// <summary>
		/// Jumps from 53 to 65, then to 75 to 78; SDO2ProcessResult repeats 75 to 78 as offsets on
		/// its 0x83000000 base.
		/// </summary>
		enZPMonRes_ResExpNotif	=65, /* в указанный срок не проходил аутентификацию и истек грейс-период работы в клиенте */
		enZPMonRes_ResFree50MsgOut 	=75,
		enZPMonRes_ResFree9OrLessMsgLeft	=76,
		enZPMonRes_ResFreeLastMsgActive	=77,
		enZPMonRes_ResFree50MsgActive	=78,
		/// <summary>
		/// The negative codes come last in the list; a check for values above zero misses Busy and
		/// MsgSzLim.
		/// </summary>
		enZPMonRes_Busy	=-1,
		enZPMonRes_MsgSzLim	=-2 /* MessageSizeLimit */
	}

///////////////////////////////////////////////////// TYPE "tZPBlockResult"

	public enum TZpBlockResult
	{
		/// <summary>
		/// 0 is success, and the other codes run 1 to 13 with no gaps.
		/// </summary>
		ZPBR_OK	       	=0,  // обработка прошла успешно
		ZPBR_NOEDRPOU    	=1,  // не указан код ЕГРПОУ
		ZPBR_NORCVEDRPOU 	=2,  // не указан код ЕГРПОУ получателя
		ZPBR_NOFILENAME  	=3,  // не указано имя файла
		ZPBR_NOANSWERID  	=4,  // не указан индентификатор квитанции
		ZPBR_NOREQDCTP   	=5,  // не указан тип документа
		ZPBR_SINGERR     	=6,  // ошибка подписи
		ZPBR_REMSIGNERR  	=7,  // не удалось удалить внешнюю подпись
		ZPBR_CRYPTERR    	=8,  // ошибка зашифрования
		ZPBR_DECRYPTERR  	=9,  // ошибка расшифровывания
		ZPBR_NOPOSTSIGN  	=10, // нет подписи документа
		ZPBR_NOTRANSTABLE 	=11, // неизвестный тип квитанции
		ZPBR_REMSTAMPERR 	=12, // не удалось удалить штамп
		/// <summary>
		/// The trailing comma and the semicolon after the closing brace are legal and change
		/// nothing.
		/// </summary>
		ZPBR_REMUNPACKERR 	=13, // не удалось разаковать контейнер
	};
}	// namespace LibEdi
