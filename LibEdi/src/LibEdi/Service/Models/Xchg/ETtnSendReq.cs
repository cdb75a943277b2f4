/*
 * Request to send or cancel an e-TTN document body at a given route stage, with a certificate,
 * key, token and password for signing.
 */
using System.Runtime.Serialization;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnSendReq : ModelBase
    {
        public string Id { get; set; }

        public byte[] Body { get; set; }

        public bool Cancel { get; set; }

        public ETtnRouteKind CurrentStage { get; set; }

        public byte[] Cert { get; set; }

        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// After deserialization, Token becomes CheckRepositorySign's result for the received
        /// Token, Cert and Key, overriding whatever the JSON held.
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
