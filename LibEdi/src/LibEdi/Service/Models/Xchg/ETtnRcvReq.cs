/*
 * Request for incoming e-TTN events of an EDRPOU and department, paged by Cursor with Limit
 * defaulting to 50. It carries the signing credentials, with Key and Password marked MeLogIgnore.
 */
using System.Runtime.Serialization;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnRcvReq : ModelBase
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
        /// After deserialization, Token is replaced by the value CryptoTokenId.CheckRepositorySign
        /// returns for the received Token, Cert and Key.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }

        public string Cursor { get; set; }

        public int Limit { get; set; } = 50;


        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
