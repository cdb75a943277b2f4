/*
 * Response listing keys found on a token, each described by id, index and label strings.
 */
using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    public class CryptoTokenKeyInfoResp
    {
        public string KeyId { get; set; }
        public string KeyIndex { get; set; }
        public string KeyLabel { get; set; }
    }

    public class CryptoEnumTokenKeysResp : ResponseBase
    {
        public List<CryptoTokenKeyInfoResp> Keys { get; set; }
    }
}
