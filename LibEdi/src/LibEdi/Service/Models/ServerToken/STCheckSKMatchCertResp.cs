/*
 * Result of the key-certificate match check; it has only the shared result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCheckSKMatchCertResp : STResponseBase
    {

    }
}
