/*
 * Adds an integer Result code to the shared response base for token operations.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STResponseBase : Edi.Models.Xchg.ResponseBase
    {
        public int Result { get; set; }
    }
}
