/*
 * Gets a partner's certificate strings for an EDRPOU through FdMainApi, and turns any non-OK
 * response code into an Exception that carries the response message.
 */
using System;
using Edi.Models;

namespace TelleTor
{
    class PtnCertsCacheProxy: IPtnCertsCacheProxy
    {
        public string[] CallCertsApi(string edrpou)
        {
            var req = new LibEdi.Service.Models.Xchg.CallPtnCertsApiReq {Edrpou = edrpou};
            var resp = FdMainApi.CallPtnCertsApi(null, req);
            if (resp.Code != Edi.Models.Errors.OK)
            {
                throw new Exception(resp.Message);
            }
            return resp.Items;
        }
    }
}
