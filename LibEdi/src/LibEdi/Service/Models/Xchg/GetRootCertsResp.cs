/*
 * Returns the root certificate files as a sequence of strings.
 */
using System.Collections.Generic;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class GetRootCertsResp : ResponseBase
    {
        public IEnumerable<string> Files { get; set; }
    }
}
