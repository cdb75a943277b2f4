using Edi.Models;
using Edi.Models.Xchg;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LibEdi.Service.Models.Xchg
{
    public class SignHRefReq : ModelBase
    {
        public string Edrpou { get; set; }

        public string Dept { get; set; }

        public string Name { get; set; }

        public string FileName { get; set; }

        public byte[] Cert { get; set; }

        /// <summary>
        /// Private key (ISignMethod.UserKey = userKeyOnly)
        /// </summary>
        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Файл MIVENO doc | kvt
        /// </summary>
        public byte[] MedocBody { get; set; }

        /// <summary>
        /// MIVENO kvt
        /// </summary>
        public byte[] MedocKvt { get; set; }

        /// <summary>
        /// Вложение Image
        /// </summary>
        public PtnDocFile ImageBody { get; set; }

        /// <summary>
        /// Вложения
        /// </summary>
        public List<PtnDocFile> AttachmentBody { get; set; }

        /// <summary>
        /// SignImages
        /// </summary>
        public List<PtnSignImage> SignImages { get; set; }

        /// <summary>
        /// Подписанты
        /// </summary>
        public List<SignHRefSigner> Signers { get; set; }

        /// <summary>
        /// Notify contacts (cloud service)
        /// </summary>
        public List<PtnSendNotifyContact> NotifyContacts { get; set; }

        /// <summary>
        /// True by default; the nullable type also allows null, which is distinct from false.
        /// </summary>
        public bool? SendDoc { get; set; } = true;

        /// <summary>
        /// Текущая позиция в маршруте. 0 - отправитель. 1 - получатель.
        /// </summary>
        public int? RoutePosition { get; set; }

        /// <summary>
        /// Код ЕДРПОУ ОТРИМУВАЧА. Для кейса ОТРИМАННЯ НА ГОЛОВНУ ПОШТУ (hide_partner_buh и есть ContractPartner)
        /// </summary>
        public string RcvEdrpou { get; set; }

        /// <summary>
        /// Дочерний код ОТРИМУВАЧА. Для кейса ОТРИМАННЯ НА ГОЛОВНУ ПОШТУ (hide_partner_buh и есть ContractPartner)
        /// </summary>
        public string RcvDept { get; set; }

        /// <summary>
        /// Runs after deserialization so that Token is reconciled with Cert and Key before signing.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }

        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }

        /// <summary>
        /// Fills the signing material from stored data only when no certificate was supplied, so an
        /// explicit Cert is never overwritten.
        /// </summary>
        public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
        {
            if (Cert == null || Cert.Length == 0)
            {
                CertKeyListItemEx[] array = null;
                // A null Dept is passed as an empty string so that the lookup always gets a
                // department code.
                var GetDataResult = GetDataCallBack(Edrpou, Dept ?? "", out array);
                if (GetDataResult.Code == Errors.ENoError)
                {
                    // Only the first stored entry is used. On an error code or an empty result the
                    // request is left unchanged, and no error is reported.
                    if (array != null && array.Length > 0)
                    {
                        // Cert, Key, Password and Token are all taken from the same entry so that
                        // they match each other.
                        Cert = array[0].Cert;
                        Key = array[0].Key;
                        Password = array[0].Password;
                        Token = array[0].Token;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Check result for one signer; SignState uses the codes listed below.
    /// </summary>
    public class SignHRefSigner
    {
        /// <summary>
        /// Варианты ответа:
        /// 0 - SIGN_OK
        /// 1 - SIGN_EXPIRED
        /// 2 - SIGN_CORRUPTED
        /// 3 - SIGN_UNEXPECTED
        /// 4 - WAIT
        /// 5 - CERT_REVOKED - отвернуто
        /// 6 - SIGN_OK_BUT_DRFO_INN_IS_DIFERENT
        /// 7 - TRUST_CHECK_ERROR - Ошибка проверки цепочки доверия
        /// 8 - CSK_ARE_ABSENT - Нет на визитке подписантов подходящих для подписания CSK
        /// 9 - VOCAB_REMOVED - Отделение было удалено
        /// </summary>
        public int SignState { get; set; }

        /// <summary>
        /// Список кодов ДРФО
        /// </summary>
        public List<string> Drfo { get; set; }

        /// <summary>
        /// В ответе будет имя подписанта
        /// </summary>
        public string SignerName { get; set; }
    }
}
