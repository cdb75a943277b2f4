/*
 * Defines the base request and the DoOperations pair, used to submit batched signing and
 * remote-request operations and later fetch their results. Each subclass fixes its Command in its
 * constructor, and Json.NET writes that command as its enum member name, not as a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace LibEdi.Depository
{
   public class Request
   {
        /// <summary>
        /// Because the value is serialized as the member name, renaming a Commands member changes
        /// the wire format.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Commands Command { get; set; }
        public string? Cert { get; set; }
        public string? Encrypted { get; set; }
    }

    public class RequestDoOperationsResult : Request
    {
        public RequestDoOperationsResult()
        {
            Command = Commands.DoOperationsResult;
        }

        public long RequestId { get; set; }
        public string[]? SubjectKeyIds { get; set; }
    }

    public class RequestDoOperations : Request
    {
        public RequestDoOperations()
        {
            Command = Commands.DoOperations;
        }

        /// <summary>
        /// Outer keys are strings, and each entry carries its own Password plus an int-keyed map of
        /// items; ResponseDoOperationsResult mirrors this shape.
        /// </summary>
        public Dictionary<string, OperSetSignature>? SetSignatures { get;set; }
        public Dictionary<string, OperRemoteRequest>? RemoteRequests { get; set; }
    }

    public class OperSetSignature
    {
        public string? Password { get; set; }
        public Dictionary<int, OperSetSignatureData>? SetSignaturesData { get; set; }
    }

    public class OperSetSignatureData
    {
        public string? Hash { get; set; }
    }

    public class OperRemoteRequest
    {
        public string? Password { get; set; }
        public Dictionary<int, OperRemoteRequestData>? RemoteRequestData { get; set; }
    }

    public class OperRemoteRequestData
    {
        public string? Data { get; set; }
    }
}
