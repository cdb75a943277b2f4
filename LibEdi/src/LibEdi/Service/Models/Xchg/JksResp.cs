using System.Collections.Generic;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    /// Ответ на запрос для получения из ключевого носителя сертификатов и ключей
    /// Certs - список пар (key/cert) закодированных массивов байт ключей и сертификатов
    /// </summary>
    public class JksResp : ResponseBase
    {
        /// <summary>
        /// Список пар (key/cert) закодированных массивов байт ключей и сертификатов
        /// </summary>
        public List<byte[]> Certs { get; set; }

        /// <summary>
        /// Список пар (key/cert) закодированных массивов байт ключей и сертификатов
        /// </summary>
        [MeLogIgnore]
        public List<byte[]> Keys { get; set; }
    }
}
