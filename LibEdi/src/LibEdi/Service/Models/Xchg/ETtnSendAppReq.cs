/*
 * Input to ETtnAppSend: the PDF appendix Body, the application Id, the target TtnId and the
 * appendix Kind. It also holds the Cancel flag that routes a call to withdrawal, and the
 * credentials that sign the transport header.
 */
using System.Runtime.Serialization;
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnSendAppReq : ModelBase
    {
        public string Edrpou { get; set; }

        public string Dept { get; set; }

        public byte[] Body { get; set; }

        public string Id { get; set; }

        public string TtnId { get; set; }

        public ETtpAppendixKind Kind { get; set; }

        public bool Cancel { get; set; }

        public byte[] Cert { get; set; }

        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Token is recomputed from Token, Cert and Key after deserialization, so ETtnAppSend
        /// passes this adjusted value to MakeGovSign.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key);
        }

        /// <summary>
        /// Always valid here; a null Body only fails later, when CreateSendReq hashes it.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
