using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    /// Відповідь з XML документом з даними
    /// </summary>
    public class ETtnMakeXmlDocResp : ResponseBase
    {
        /// <summary>
        /// XML document bytes built from the request data.
        /// </summary>
        public byte[] Body { get; set; }
    }
}
