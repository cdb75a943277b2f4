/*
 * Request to register for e-TTN event receipt for an EDRPOU and department, carrying the signing
 * credentials; validation always passes.
 */
using System.Runtime.Serialization;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnRegRcvReq : ModelBase
    {
        public string Edrpou { get; set; }

        public string Dept { get; set; }

        public byte[] Cert { get; set; }

        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Once the JSON is read, Token is reassigned from CheckRepositorySign given Token, Cert
        /// and Key, so the stored value may differ from the one sent.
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
    }
}
