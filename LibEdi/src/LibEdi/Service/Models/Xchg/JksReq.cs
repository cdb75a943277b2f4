using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    ///  Запрос для получения из ключевого носителя сертификатов и ключей
    ///  Key - хранилище сертификатов и личных ключей Java .ks
    ///  Password - пароль хранилища сертификатов и личных ключей Java .ks
    /// </summary>
    public class JksReq : ModelBase
    {
        /// <summary>
        /// Excluded from logging, like Password, because it holds the private key store.
        /// </summary>
        [MeLogIgnore]
        public byte[] Key { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Always passes; a missing store or password is not caught here.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
