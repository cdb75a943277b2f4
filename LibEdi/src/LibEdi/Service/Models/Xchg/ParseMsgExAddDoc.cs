/*
 * Pairs the parse result of one additional document with that of its receipt; null parts are left
 * out of the JSON.
 */
using Edi.Models;
using Edi.Models.Xchg;
using Newtonsoft.Json;

namespace LibEdi.Service.Models.Xchg
{
    public class ParseMsgExAddDoc
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ParseMsgResp Doc { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ParseMsgResp Kvt { get; set; }
    }
}
