/*
 * Asks whether a private key exists, named by a certificate, a key id or a token.
 */
using System.Linq;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class CryptoNamedKeyExistsReq : ModelBase
    {
        public byte[] Cert { get; set; }

        public string KeyId { get; set; }

        public CryptoTokenId Token { get; set; }

        public override bool Validate(out string errStr)
        {
            // Validation fails only when Cert is null or empty and KeyId is also null or empty; a
            // certificate with no KeyId is still valid.
            if (Cert == null || !Cert.Any())
                if (string.IsNullOrEmpty(KeyId))
                {
                    errStr = Msg.MsgNotDefinedPrivateKeyID;
                    return false;
                }

            errStr = null;
            return true;
        }
    }
}
