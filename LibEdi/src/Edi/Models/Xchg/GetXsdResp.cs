/*
 * Response returning a Charcode string and the matching body as bytes.
 */
using LibEdi;

namespace Edi.Models.Xchg
{
    public class GetXsdResp : ResponseBase
    {
        public string Charcode { get; set; }
        public byte[] Body { get; set; }
    }
}
