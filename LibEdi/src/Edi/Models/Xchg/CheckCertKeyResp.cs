/*
 * Response type for a certificate/key check that adds nothing to ResponseBase.
 */
namespace Edi.Models.Xchg
{
    public class CheckCertKeyResp : ResponseBase
    {
    }
}
