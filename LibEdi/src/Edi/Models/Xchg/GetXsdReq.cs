/*
 * Request with optional OrgType, SDocType and Charcode filters. Validate accepts any combination,
 * including all null.
 */
namespace Edi.Models.Xchg
{
    public class GetXsdReq : ModelBase
    {
        public int? OrgType { get; set; }
        public int? SDocType { get; set; }
        public string Charcode { get; set; }

        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }

    }
}
