using LibEdi;
using System.Runtime.Serialization;

namespace Edi.Models.Xchg
{
    /// <summary>
    /// Asks for a check of a certificate together with its key or token.
    /// </summary>
    public class CheckCertKeyReq : ModelBase
    {
        /// <summary>
        /// Сертификат организации для проверки (uaCert)
        /// </summary>
        public byte[] Cert { get; set; }

        /// <summary>
        /// Ключ сертификата (uaKJson), обязателен если 'Token' = null 
        /// </summary>
        [MeLogIgnore]
        public byte[] Key { get; set; }

        /// <summary>
        /// Внешний токен (носитель ключа), обязятелен если 'Key' = null 
        /// </summary>
        public CryptoTokenId Token { get; set; }

        /// <summary>
        /// пароль на ключ
        /// </summary>
        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Runs after deserialization, so a request for a certificate whose key is held in the
        /// cloud gets a token even when the client sent none.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }

        /// <summary>
        /// A certificate is required, along with at least one of Key or Token.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            if (Cert == null)
                errStr = Msg.MsgNoCert;
            else
            if (Key == null && Token == null)
                errStr = Msg.MsgNoKeys;
            else
                errStr = null;

            return string.IsNullOrEmpty(errStr);
        }
    }
}
