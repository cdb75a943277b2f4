/*
 * Result of an XML check as lists of GovCheckXmlError for errors, warnings and info. Warning, Info
 * and each error's Line are left out of JSON when null, while Errors is always written, as null if
 * unset.
 */
using LibEdi;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    public class GovCheckXmlResp : ResponseBase
    {
        public List<GovCheckXmlError> Errors { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<GovCheckXmlError> Warning { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<GovCheckXmlError> Info { get; set; }
    }

    public class GovCheckXmlError
    {
        public string Message { get; set; }
        public string Field { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Line { get; set; }
    }
}
