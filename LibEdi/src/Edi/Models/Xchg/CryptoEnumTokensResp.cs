using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    /// <summary>
    /// One token found in a slot, as reported by the provider module.
    /// </summary>
    public class CryptoTokenInfoResp
    {
        /// <summary>
        /// Префикс модуля
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// ИД слота
        /// </summary>
        public int SlotId { get; set; }

        /// <summary>
        /// Описание слота
        /// </summary>
        public string SlotDescription { get; set; }

        /// <summary>
        /// Производитель слота
        /// </summary>
        public string SlotManufacturerID { get; set; }

        /// <summary>
        /// Признак сервера HSM
        /// </summary>
        public bool IsRemoteSlot { get; set; }

        /// <summary>
        /// Лейбл токена
        /// </summary>
        public string TokenLabel { get; set; }

        /// <summary>
        /// Производитель токена
        /// </summary>
        public string TokenManufacturerID { get; set; }

        /// <summary>
        /// Модель токена
        /// </summary>
        public string TokenModel { get; set; }

        /// <summary>
        /// Серийный номер токена
        /// </summary>
        public string TokenSerialNumber { get; set; }

        /// <summary>
        /// Признак использования ИД ключей
        /// </summary>
        public bool UseNamedKeys { get; set; }
    }

    /// <summary>
    /// Result of listing the tokens available, one entry per slot.
    /// </summary>
    public class CryptoEnumTokensResp : ResponseBase
    {
        public List<CryptoTokenInfoResp> Tokens { get; set; }
    }
}
