/*
 * Turns a template response body into raw bytes by peeling off layers in a loop. Base64 text is
 * decoded, packed buffers are unpacked, and any other known buffer type is parsed by
 * Crypto.ParseBlock. GetPackedBody returns the Body string as stored.
 */
using System;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models;

namespace TelleTor
{
  internal class TmplRespDataResolver : ITmplRespDataResolver
  {
    public string GetPackedBody(TmplResp tmplResp)
    {
      return tmplResp.Body;
    }

    public byte[] GetUnpackedBody(TmplResp tmplResp)
    {
      string meth="CacheItem.CreateFromData";
      // An empty or null body gives null rather than an empty array. A body that is not valid
      // Base64 throws from Convert.FromBase64String.
      if (string.IsNullOrEmpty(tmplResp.Body))
      {
        return null;
      }
      byte[] buf = Convert.FromBase64String(tmplResp.Body);
      while (true)
      {
        VALRERELBuffType bufType = UniCryptWrapper.Buffer_GetType(buf);
        switch (bufType)
        {
          case VALRERELBuffType.BUF_UNKNOWN:
            string sBase64;
            try { sBase64 = Encoding.ASCII.GetString(buf); } catch { break; }
            if (!Packed.IsBase64(sBase64)) { break; }
            try { buf = Convert.FromBase64String(sBase64); } catch { break; }
            continue;
          case VALRERELBuffType.BUF_PACKED:
            buf = Packed.UnpackRawLZMA(buf);
            continue;
          default:
            // Any other type is treated as a signed or encrypted block. The loop only ends once
            // the buffer is of no known type and is not Base64 text.
            ParseMsgResp ldRsp1 = Crypto.ParseBlock(buf);
            if (ldRsp1.Code != Edi.Models.Errors.OK)
            {
              EdiLogger.LogError(meth, ldRsp1.Message);
              return null;
            }
            buf = ldRsp1.Text;
            continue;
        }
        // This line is reached only through a break inside the BUF_UNKNOWN case, which leaves the
        // switch. This second break then ends the loop, keeping the current buffer.
        break;
      }
      return buf;
    }
  }
}
