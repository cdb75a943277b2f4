/*
 * Message types for changing a key password in two steps: the first request returns a RequestId,
 * and the Result request sends that id back to get the outcome. Each request fixes its Command in
 * its constructor, and the final response adds nothing to the base error fields.
 */
using System;

namespace LibEdi.Depository
{
    [Serializable]
    public class RequestChangeKeysPassword : Request
    {
        public string? SubjectKeyIdentifier { get; set; }
        public string? CurrentPassword { get; set; }
        public string? NewPassword { get; set; }

        public RequestChangeKeysPassword()
        {
            Command = Commands.ChangeKeysPassword;
        }
    }

    [Serializable]
    public class ResponseChangeKeysPassword : Response
    {
        public long RequestId { get; set; }
    }

    [Serializable]
    public class RequestChangeKeysPasswordResult : Request
    {
        public long RequestId { get; set; }

        public RequestChangeKeysPasswordResult()
        {
            Command = Commands.ChangeKeysPasswordResult;
        }

    }

    [Serializable]
    public class ResponseChangeKeysPasswordResult : Response
    {
    }
}
