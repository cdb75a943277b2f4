using System;
namespace LibEdi
{
  public enum CryptErrors
  {
		/// <summary>
		/// Zero is success, and every other member is an error code.
		/// </summary>
		CRYPT_OK               	= 0,		// Getta Info
    CRYPT_BUFFER_EMPTY     	= 1,		// Buffer is empty
		CRYPT_DLL_NOT_LOADED	= 2,		// DLL not loaded
		CRYPT_BAD_CERT			    = 3,		// Cert is invalid
		CRYPT_CERT_NOT_ALLOWED	= 4,		// Cert is not allowed by certification rules
    CRYPT_PWD_CANCELLED    	= 5,		// Cancelled by user data input
    CRYPT_SK_NOT_MATCH      = 6,    // SK not match with certificate
    CRYPT_SK_CORRUPT        = 7,    // SK is corrupt
		CRYPT_BAD_PASSWORD     	= 8,		// Bad password to SK
    /// <summary>
    /// The VALREREL_ codes share the same numbering space as the CRYPT_ codes.
    /// </summary>
    VALREREL_BAD_BUFFER         	= 9,
    VALREREL_BUFFER_CORRUPT      = 10,
    CRYPT_BAD_SIGN          = 11,
    CRYPT_INTERNAL_ERR      = 12,
    VALREREL_BAD_CRC             = 13,
		CRYPT_NOT_SUPPORTED	    = 14,		// Operation is not supported for the appropriate token

		VALREREL_CHK_ROOT_CERT       = 15,   // Свідоцтво підписувача самопідписане SelfSigned
    VALREREL_ERROR_TOKEN         = 16,   //Програмна помилка токена
		/// <summary>
		/// The codes jump from 16 to 101, so new codes must not assume a contiguous range.
		/// </summary>
		CRYPT_CERT_REVOKED		  = 101, // Certificate is revoked officially
		CRYPT_ERROR_TOKEN       = 106,   //Помилка G&D токена

		/// <summary>
		/// The eToken codes sit at 0x10000 plus a PKCS#11 code, for example 0x000100A4 is 0x10000 +
		/// 0xA4 (CKR_PIN_LOCKED).
		/// </summary>
		ETOKEN_NOMEMORY			    = 0x00010031, // В токене нет свободного места или памяти

    ETOKEN_PASSWORD_LOCKED  = 0x000100A4, // Ошибка! SAFENET программного обеспечения eToken. Пароль пользователя заблокирован.
		/// <summary>
		/// Likewise 0x000100E0 is 0x10000 + 0xE0 (CKR_TOKEN_NOT_PRESENT).
		/// </summary>
		ETOKEN_NOT_PRESENT		  = 0x000100E0, // Ошибка! SAFENET программного обеспечения eToken. Токен не подключен.
    /// <summary>
    /// These codes, 21 to 27, are declared after the larger codes but are numerically small.
    /// </summary>
    VALREREL_TS_ALG_HASH         = 21,// Нет алгоритма хеширования для точки времени
    VALREREL_TS_ENC_REQ          = 22,// Не удалоь получить TSP запрос для шифрования
    VALREREL_TS_ENC_SHELL        = 23,// Не удалось зашифровать запрос
    VALREREL_TS_NO_HASH          = 24,// Не получено контрольной суммы при создании запроса
    VALREREL_TS_SOCK             = 25,// Проблемы с сокетом при запросе TSP
    VALREREL_TS_ANSWER           = 26,
    VALREREL_TS_DIFHASH          = 27,

    // Коды ошибок сервиса SmartID
    //   https://bankid.privatbank.ua/DataAccessService/docs/index?url=/DataAccessService/resources/doc/
    SMARTID_MASK                        = 0x2000,// Маска кодов ошибок SmartID
    /// <summary>
    /// 65535 lies outside the 0x2000 mask range that the other SmartID codes use.
    /// </summary>
    SMARTID_SERVER_ERROR                = 65535, // Внутренняя ошибка сервера
    /// <summary>
    /// The SmartID codes are 0x2000 plus an index, for example 8193 = 0x2000 + 1 and 8202 = 0x2000
    /// + 10.
    /// </summary>
    SMARTID_REQUEST_PROCESSING          = 8193,  // Запрос обрабатывается
    SMARTID_WAITING_FOR_USER_CONFIRMATION = 8194,// В ожидании подтверждения пользователя
    SMARTID_CRYTOGRAPHY_ERROR           = 8195,  // Ошибка криптографии
    SMARTID_REQUEST_NOT_FOUND           = 8196,  // Запрос не найден
    SMARTID_DATA_VALIDATION_ERROR       = 8197,  // Другая ошибка, приходящая с SmartID
    SMARTID_INVALID_QUERY_PARAMETER     = 8198,  // Несоответствие входных данных контроллера их описанию
    SMARTID_ACCESS_NOT_GRANTED          = 8199,  // Доступ запрещен
    SMARTID_CERTIFICATE_NOT_FOUND       = 8200,  // Не найден сертификат на сервере
    SMARTID_PRIVATE_KEY_NOT_FOUND       = 8201,  // Не найден секретный ключ на сервере
    SMARTID_INVALID_PRIVATE_KEY_PASSWORD = 8202, // Неверный пароль для доступа к серверному секретному ключу

    // The crypto library's names for the same codes
    CRYPT_E_NOMEM                   = CRYPT_BUFFER_EMPTY,
    CRYPT_E_NOT_INITIALIZED         = CRYPT_DLL_NOT_LOADED,
    CRYPT_E_ISSUER_INFO             = CRYPT_BAD_CERT,
    CRYPT_E_KEYUSAGE                = CRYPT_CERT_NOT_ALLOWED,
    CRYPT_E_CANCELED                = CRYPT_PWD_CANCELLED,
    CRYPT_E_NOTMATCH_CERTIFICATE_KEY = CRYPT_SK_NOT_MATCH,
    CRYPT_E_KEY                     = CRYPT_SK_CORRUPT,
    CRYPT_E_BADPASS                 = CRYPT_BAD_PASSWORD,
    CRYPT_E_ASN1                    = VALREREL_BAD_BUFFER,
    CRYPT_E_SIGNATURE               = VALREREL_BUFFER_CORRUPT,
    CRYPT_E_INVALID_DATA            = CRYPT_BAD_SIGN,
    CRYPT_E_UNKNOWN                 = CRYPT_INTERNAL_ERR,
    CRYPT_E_FILE                    = VALREREL_BAD_CRC,
    CRYPT_E_UNSUPPORTED             = CRYPT_NOT_SUPPORTED,
    CRYPT_E_GET_CERT_FAILED         = VALREREL_CHK_ROOT_CERT,
    CRYPT_E_TOKEN                   = VALREREL_ERROR_TOKEN,
    CRYPT_E_HASH_UNSUPPORTED        = VALREREL_TS_ALG_HASH,
    CRYPT_E_ENCODE                  = VALREREL_TS_ENC_REQ,
    CRYPT_E_SHELL_ENCODE            = VALREREL_TS_ENC_SHELL,
    CRYPT_E_NO_MSG_DIGEST           = VALREREL_TS_NO_HASH,
    CRYPT_E_CONNECT                 = VALREREL_TS_SOCK,
    CRYPT_E_TSP_BAD_RESPONSE        = VALREREL_TS_ANSWER,
    CRYPT_E_TSP_TIMESTAMP_NOT_MATCH = VALREREL_TS_DIFHASH,
    CRYPT_E_CERT_REVOKED            = CRYPT_CERT_REVOKED,
    UCL_OK                          = CRYPT_OK,
    UCL_FILE_INAPPROPRIATE_CONTENT  = VALREREL_BAD_BUFFER,
    UCL_FILE_REAL_LEN_TOO_SHORT     = VALREREL_BUFFER_CORRUPT,
    UCL_CMS_ERROR_WRONG_ATTRIBUTES  = VALREREL_BAD_BUFFER,
    UCL_USER_DATA_ERROR             = VALREREL_BAD_BUFFER,
    ECRYPT_NOTIFY_ERROR             = 17,   // a token's test signature failed
  }

  /// <summary>
  /// This enum is internal, so it can change without breaking callers in other assemblies.
  /// </summary>
  enum CryptTokenErrors // from pkcs11.h
  {
    /// <summary>
    /// -1 stands for a code this enum does not list.
    /// </summary>
    CKR_UNKNOWN	= (-1),
    CKR_OK =0,                                    //успех или сылка на ERR_SUCCESS
    CKR_CANCEL =1,                                /////< отмена пользователем
    CKR_HOST_MEMORY =2,
    CKR_SLOT_ID_INVALID =3,
    /* CKR_GENERAL_ERROR и CKR_FUNCTION_FAILED тоже много раз встречаются*/
    CKR_GENERAL_ERROR =5,
    CKR_FUNCTION_FAILED =6,
    CKR_ARGUMENTS_BAD =7,
    CKR_NO_EVENT =8,
    CKR_NEED_TO_CREATE_THREADS =9,
    CKR_CANT_LOCK =0x0A,

    CKR_ATTRIBUTE_READ_ONLY =0x10,
    CKR_ATTRIBUTE_SENSITIVE =0x11,
    CKR_ATTRIBUTE_TYPE_INVALID =0x12,
    CKR_ATTRIBUTE_VALUE_INVALID =0x13,
    CKR_DATA_INVALID =0x20,
    CKR_DATA_LEN_RANGE =0x21,
    CKR_DEVICE_ERROR =0x30,
    CKR_DEVICE_MEMORY =0x31,
    CKR_DEVICE_REMOVED =0x32,
    CKR_ENCRYPTED_DATA_INVALID =0x40,
    CKR_ENCRYPTED_DATA_LEN_RANGE =0x41,
    CKR_FUNCTION_CANCELED =0x50,
    CKR_FUNCTION_NOT_PARALLEL =0x51,
    CKR_FUNCTION_NOT_SUPPORTED =0x54,
    CKR_KEY_HANDLE_INVALID =0x60,
    CKR_KEY_SIZE_RANGE =0x62,
    CKR_KEY_TYPE_INCONSISTENT =0x63,
    CKR_KEY_NOT_NEEDED =0x64,
    CKR_KEY_CHANGED =0x65,
    CKR_KEY_NEEDED =0x66,
    CKR_KEY_INDIGESTIBLE =0x67,
    CKR_KEY_FUNCTION_NOT_PERMITTED =0x68,
    CKR_KEY_NOT_WRAPPABLE =0x69,
    CKR_KEY_UNEXTRACTABLE =0x6A,
    CKR_MECHANISM_INVALID =0x70,
    CKR_MECHANISM_PARAM_INVALID =0x71,
    CKR_OBJECT_HANDLE_INVALID =0x82,
    CKR_OPERATION_ACTIVE =0x90,
    CKR_OPERATION_NOT_INITIALIZED =0x91,
    CKR_PIN_INCORRECT =0xA0,
    CKR_PIN_INVALID =0xA1,
    CKR_PIN_LEN_RANGE =0xA2,
    CKR_PIN_EXPIRED =0xA3,
    CKR_PIN_LOCKED =0xA4,
    CKR_SESSION_CLOSED =0xB0,
    CKR_SESSION_COUNT =0xB1,
    CKR_SESSION_HANDLE_INVALID =0xB3,
    CKR_SESSION_PARALLEL_NOT_SUPPORTED =0xB4,
    CKR_SESSION_READ_ONLY =0xB5,
    CKR_SESSION_EXISTS =0xB6,
    CKR_SESSION_READ_ONLY_EXISTS =0xB7,
    CKR_SESSION_READ_WRITE_SO_EXISTS =0xB8,
    CKR_SIGNATURE_INVALID =0xC0,
    CKR_SIGNATURE_LEN_RANGE =0xC1,
    CKR_TEMPLATE_INCOMPLETE =0xD0,
    CKR_TEMPLATE_INCONSISTENT =0xD1,
    CKR_TOKEN_NOT_PRESENT =0xE0,
    CKR_TOKEN_NOT_RECOGNIZED =0xE1,
    CKR_TOKEN_WRITE_PROTECTED =0xE2,
    CKR_UNWRAPPING_KEY_HANDLE_INVALID =0xF0,
    CKR_UNWRAPPING_KEY_SIZE_RANGE =0xF1,
    CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT =0xF2,
    CKR_USER_ALREADY_LOGGED_IN =0x100,
    CKR_USER_NOT_LOGGED_IN =0x101,
    CKR_USER_PIN_NOT_INITIALIZED =0x102,
    CKR_USER_TYPE_INVALID =0x103,
    CKR_USER_ANOTHER_ALREADY_LOGGED_IN =0x104,
    CKR_USER_TOO_MANY_TYPES =0x105,
    CKR_WRAPPED_KEY_INVALID =0x110,
    CKR_WRAPPED_KEY_LEN_RANGE =0x112,
    CKR_WRAPPING_KEY_HANDLE_INVALID =0x113,
    CKR_WRAPPING_KEY_SIZE_RANGE =0x114,
    CKR_WRAPPING_KEY_TYPE_INCONSISTENT =0x115,
    CKR_RANDOM_SEED_NOT_SUPPORTED =0x120,
    CKR_RANDOM_NO_RNG =0x121,
    CKR_DOMAIN_PARAMS_INVALID =0x130,
    CKR_BUFFER_TOO_SMALL =0x150,
    CKR_SAVED_STATE_INVALID =0x160,
    CKR_INFORMATION_SENSITIVE =0x170,
    CKR_STATE_UNSAVEABLE =0x180,
    CKR_CRYPTOKI_NOT_INITIALIZED =0x190,
    CKR_CRYPTOKI_ALREADY_INITIALIZED =0x191,
    CKR_MUTEX_BAD =0x1A0,
    CKR_MUTEX_NOT_LOCKED =0x1A1,
    CKR_NEW_PIN_MODE =0x1B0,
    CKR_NEXT_OTP =0x1B1,
    CKR_FUNCTION_REJECTED =0x200
  }

}
