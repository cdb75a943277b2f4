/*
 * Result of an e-TTN send: the raw receipt JSON and its parsed form.
 */
using Edi.Models.Xchg;
using LibEdi.Service.Models.ETtn;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnSendResp : ResponseBase
    {
        public string KvtJson { get; set; }

        public ETtnCbdSendDocReq Kvt { get; set; }
    }
}
