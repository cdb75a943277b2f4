/*
 * Base for token requests whose validation always succeeds with no error text.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STValidModelBase : ModelBase
    {
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
