using System;

using LibEdi;

namespace Edi.Models.Xchg
{
    /// <summary>Запрос на удаление отправленного документа</summary>
    public class PtnDelReq : ModelBase
    {
        /// <summary>ЕДРПОУ отправителя</summary>
        public string Edrpou { get; set; }

        /// <summary>код подразделения отправителя</summary>
        public string Dept { get; set; }

        /// <summary>Разработчик ПО который обрабатывает файлы</summary>
        public string PrgId { get; set; }

        /// <summary>Имя удаляемого файла</summary>
        public string FileName { get; set; }

        /// <summary>Имя файла сообщения</summary>
        public string AnsFileName { get; set; }

        /// <summary>Сертификат подписывающего</summary>
        public byte[] Cert { get; set; }

        /// <summary>Закрытый ключ для формирования подписи</summary>
        [MeLogIgnore]
        public byte[] Key { get; set; }

        /// <summary>Данные о токене подписывающего</summary>
        public CryptoTokenId Token { get; set; }

        /// <summary>Пароль зашиты закрытого ключа</summary>
        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Runs after the request is deserialized, so Token has already been resolved against Cert
        /// and Key by the time Validate runs.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }
        /// <summary>Валидация данных</summary>
        public override bool Validate(out string errStr)
        {
            // Checks run in a fixed order and report only the first missing field. Dept may be
            // empty. Either a Key or a Token is enough, but a Cert is always required.
            if (String.IsNullOrEmpty(Edrpou))
                errStr = Msg.MsgNoSndEdrpou;
            else if (String.IsNullOrEmpty(FileName))
                errStr = Msg.MsgNoFileName;
            else if (Cert == null)
                errStr = Msg.MsgNoCert;
            else if (Key == null && Token == null)
                errStr = Msg.MsgNoKeys;
            else
                errStr = null;
            return String.IsNullOrEmpty(errStr);
        }

        /// <summary>заполнение сертификатов из хранилища</summary>
        public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
        {
            //если не заполнены - пробуем получить из хранилища
            if (this.Cert == null || this.Cert.Length==0)
            {
                // Runs only when Cert is null or empty; a caller-supplied certificate is never
                // replaced. A failed lookup or an empty result leaves the request unchanged, so
                // Validate then reports the missing data.
                CertKeyListItemEx[] aOut = null;
                // A null Dept is passed as an empty string.
                if (GetDataCallBack(Edrpou, Dept ?? "", out aOut).Code == LibEdi.RetCodes.retOK)
                {
                    if (aOut != null && aOut.Length > 0)
                    {
                        // Only the first stored entry is used, and all four values are copied
                        // together so the key, password and token match that certificate.
                        this.Cert = aOut[0].Cert;
                        this.Key = aOut[0].Key;
                        this.Password = aOut[0].Password;
                        this.Token = aOut[0].Token;
                    }
                }
            }
        }
    }

    /// <summary>Ответ на запрос удаления</summary>
    public class PtnDelResp : ResponseBase { }
}
