/*
 * Request identified by an Edrpou string. Validate rejects null or empty with Msg.MsgNoSndEdrpou,
 * while a whitespace-only value passes.
 */
using LibEdi;

namespace Edi.Models.Xchg
{
    public class GetPrgIdReq : ModelBase
    {
        public string Edrpou { get; set; }

        public override bool Validate(out string errStr)
        {
            if (string.IsNullOrEmpty(Edrpou))
                errStr = Msg.MsgNoSndEdrpou;
            else
                errStr = null;

            return string.IsNullOrEmpty(errStr);
        }
    }
}
