/*
 * Defines the base response and the result shapes for batched operations. Every response carries
 * an ErrorCode, written as its enum name, and an optional message. Per-key results inherit the
 * same fields, so each entry reports its own status. Each int-keyed item adds a CryptResult code
 * and message taken from CryptOperResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace LibEdi.Depository
{
    public class Response
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public ErrorCode ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }

        public string? Encrypted { get; set; }

    }

    /// <summary>
    /// Declared without an access modifier, so the class is internal to this assembly.
    /// </summary>
    class ResponseGetEncryptCert : Response
    {
        public string? Data { get; set; }
    }

    public class ResponseDoOperations : Response
    {
        public long RequestId { get; set; }
    }

    public class ResponseDoOperationsResult : Response
    {
        public Dictionary<string, OperSetSignatureResult>? SetSignatures{ get; set; }
        public Dictionary<string, OperRemoteRequestResult>? RemoteRequest { get; set; }

    }

    public class OperSetSignatureResult : Response
    {
        public Dictionary<int, OperSetSignatureResultData>? SignData{ get; set; }
    }

    public class OperSetSignatureResultData : CryptOperResult
    {
        public string? Signature { get; set; }
    }

    public class OperRemoteRequestResult : Response
    {
        public Dictionary<int, OperRemoteRequestResultData>? RemoteRequestData { get; set; }
    }

    public class OperRemoteRequestResultData : CryptOperResult
    {
        public string? RemoteRequestResponse { get; set; }
    }

    public class CryptOperResult
    {
        public int CryptResult { get; set; }
        public string? CryptMessage { get; set; }
    }
    
}
