/*
 * Exception carrying an integer code, set once at construction, alongside the message.
 */
using System;

namespace Edi
{
    public class SdoSvcException : Exception
    {
        public int Code { get; private set; }

        public SdoSvcException(int code, string message) : base(message)
        {
            this.Code = code;
        }
    }
}
