using System.Collections.Generic;
using Edi.Models;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    /// Элемент (один файл) запроса последних версий
    /// root-сертификатов
    /// </summary>
    public class GetRootCertsReqItem
    {
        /// <summary>
        ///  a-1.cer
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Последняя известная контрольная сумма
        /// </summary>
        public string CheckSum { get; set; } = null;
    }

    /// <summary>
    /// Запрос последних версий root-сертификатов
    /// </summary>
    public class GetRootCertsReq : ModelBase
    {
        /// <summary>
        /// Имена, напр. root_fl.cer, a-1.cer, root-irsa.cer
        /// </summary>
        public IEnumerable<GetRootCertsReqItem> Items { get; set; }

        /// <summary>
        /// Always passes; a null or empty Items list is not rejected here.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
