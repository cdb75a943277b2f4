/*
 * Answer to a certificate upload, with only the shared response fields.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class UploadCertToInternetResp : ResponseBase
    {
    }
}
