/*
 * WebClient whose requests get the user agent from LibEdi.WebUtils.SetUserAgent and a 10-second
 * timeout.
 */
using System;
using System.Net;

#nullable enable
namespace Edi.Models
{
    internal class PWebClient : WebClient
    {
        protected override WebRequest? GetWebRequest(Uri address)
        {
            var reqRes = base.GetWebRequest(address);
            LibEdi.WebUtils.SetUserAgent(reqRes);
            reqRes!.Timeout = 10 * 1000; // секунд на запрос
            return reqRes;
        }
    }
}
