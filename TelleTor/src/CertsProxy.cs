/*
 * Serves the ICertProxy interface by passing certificate lookups by company code, and certificate
 * uploads, to FdMainApi calls made with a null first argument.
 */
using LibEdi.Service.Models.Xchg;
using System.Collections.Generic;

namespace TelleTor
{
    class CertsProxy: Edi.Models.ICertProxy
    {
        public void LoadCertFromInternet(string edrpou, out List<byte[]> certList)
        {
            Edi.Models.Xchg.SvcGetCertsResp ret = FdMainApi.GetCert(null,new Edi.Models.Xchg.SvcGetCertsReq { Edrpou= edrpou });
            if (ret.Code == Edi.Models.Errors.Success)
            {
                certList = ret.Certs;
                return;
            }
            // Any result code other than Success yields null rather than a list.
            certList = null;
        }

        public void UploadCertToInternet(byte[] cert)
        {
            FdMainApi.UploadCertToInternet(null,new UploadCertToInternetReq { Cert = cert });
        }
    }
}
