/*
 * Result of ETtnAppSend: the raw receipt text in KvtJson, and in Kvt its id, e-TTN id and
 * cancellation flag.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnSendAppResp : ResponseBase
    {
        public string KvtJson { get; set; }

        public ETtnSendAppKvt Kvt { get; set; }
    }

    public class ETtnSendAppKvt
    {
        public string Id { get; set; }

        public string ETtnId { get; set; }

        public bool? IsCanceled { get; set; }
    }
}
