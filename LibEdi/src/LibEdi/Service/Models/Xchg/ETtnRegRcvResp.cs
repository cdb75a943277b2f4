/*
 * Registration answer that carries the moment at which the registration expires.
 */
using System;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnRegRcvResp : ResponseBase
    {
        public DateTime ExpiresOn { get; set; }
    }
}
