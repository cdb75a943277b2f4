/*
 * Turns a template response body into raw bytes. The Base64 body is decoded, then layers are
 * removed in a loop: LZMA-packed buffers are unpacked, other buffer types that UniCryptWrapper
 * recognises go through Crypto.ParseBlock, and unrecognised data that reads as Base64 ASCII is
 * decoded again. The loop stops at the first buffer that fits none of these. It returns null for
 * an empty body or a failed parse. GetPackedBody returns the body unchanged.
 */
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using System;
using System.Text;

namespace TelleTor
{
    class TmplRespDataResolver: ITmplRespDataResolver
    {
        public string GetPackedBody(TmplResp tmplResp)
        {
            return tmplResp.Body;
        }

        public byte[] GetUnpackedBody(TmplResp tmplResp)
        {
            // This name is used only as the tag on logged errors.
            const string __FUNC__ = "CacheItem.CreateFromData";

            if (string.IsNullOrEmpty(tmplResp.Body))
            {
                return null;
            }
            byte[] buff = Convert.FromBase64String(tmplResp.Body);
            // The loop ends only by a break, when no further layer can be removed, or by returning
            // null after a parse error.
            while (true)
            {
                var buffType = UniCryptWrapper.Buffer_GetType(buff);
                if (buffType == VALRERELBuffType.BUF_PACKED)
                {
                    buff = Packed.UnpackRawLZMA(buff);
                }
                else if (buffType != default(VALRERELBuffType))
                {
                    var resp = Crypto.ParseBlock(buff, null, false);
                    if (resp.Code != Errors.OK)
                    {
                        EdiLogger.LogError(__FUNC__, resp.Message);
                        return null;
                    }
                    buff = resp.Text;
                }
                else
                {
                    string text;
                    try
                    {
                        text = Encoding.ASCII.GetString(buff);
                    }
                    catch
                    {
                        break;
                    }
                    // Text that is not Base64 is returned as the final bytes.
                    if (!Packed.IsBase64(text))
                    {
                        break;
                    }
                    try
                    {
                        buff = Convert.FromBase64String(text);
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            return buff;
        }
    }
}
