/*
 * Message types for key generation, which works by submitting a job and then polling for it.
 * RequestGenerateKeys carries signing schemes, up to two certificate request descriptions and a
 * password. The server answers with a RequestId, and RequestGenerateKeysResult sends that id back
 * to obtain two encoded requests and their subject key identifiers. MeRequestGenerateKeys wraps a
 * generation request together with organisation fields, and UaRequestInfo and UaSubjectInfo
 * describe the key usage, limits and subject details of each requested certificate.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace LibEdi.Depository
{
    public class RequestGenerateKeys : Request
    {
        /// <summary>
        /// ParamsId and ParamsId2 default to the same scheme and ParamsId1 to a different one.
        /// These initializers also hold when incoming JSON omits the properties, because Json.NET
        /// only overwrites properties it finds.
        /// </summary>
        public TenSigningScheme ParamsId { get; set; } = TenSigningScheme.enDSTU4145_KUPINA_PB9;
        public TenSigningScheme ParamsId1 { get; set; } = TenSigningScheme.enDSTU4145_KUPINA_PB6;
        public TenSigningScheme ParamsId2 { get; set; } = TenSigningScheme.enDSTU4145_KUPINA_PB9;
        public RequestGenerateKeys()
        {
            Command = Commands.GenerateKeys;
        }

        public UaRequestInfo? Request1 { get; set; }
        public UaRequestInfo? Request2 { get; set; }

        public string? Password { get; set; }
    }

    public class MeRequestGenerateKeys
    {
        /// <summary>
        /// This is a public field, not a property; Json.NET still serializes it, and it stays null
        /// until assigned.
        /// </summary>
        public RequestGenerateKeys Request;

        public string Edrpou { get; set; } 
        public int OrgType { get; set; }
        public int Period { get; set; }
    }

    [Serializable]
    public class ResponseGenerateKeys : Response
    {
        public long RequestId { get; set; }
    }

    [Serializable]
    public class UaRequestInfo
    {
        public UaSubjectInfo? Subject { get; set; } 
        public string? KeyIdentifier { get; set; } 
        public TenPublicKeyAlgorithm PkAlg { get; set; }
        public string? PkAlgOid { get; set; } 
        public string? SubjectKeyIdentifier { get; set; } 
        public bool IsQualified { get; set; }
        public bool HasLimitValue { get; set; }
        public int Amount { get; set; } 
        public int Exponent { get; set; } 
        public TenKeyUsage KeyUsage { get; set; } 
        public TenExtKeyUsage ExtKeyUsage { get; set; }
        public bool BasicConstraints { get; set; }
        public bool IsKeyInDevice { get; set; }
        public string[]? ExtKeyUsageExt { get; set; }

        /// <summary>
        /// DefaultValue combined with Populate makes Json.NET fill in UAH when the property is
        /// missing from incoming JSON. This matches the initializer that applies when the object is
        /// built in code.
        /// </summary>
        [DefaultValue("UAH")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public string? CurrencyCode { get; set; } = "UAH";
    }

    [Serializable]
    public class UaSubjectInfo
    {
        public string? Edrpou { get; set; } 
        public string? Drfo { get; set; } 
        public string? Name { get; set; } 
        public string? Email { get; set; } 
        public string? Title { get; set; } 
        public string? PostalCode { get; set; } 
        public string? Obl { get; set; } 
        public string? Rayon { get; set; } 
        public string? Address { get; set; } 
        public string? Tel { get; set; } 
        public string? Qualifier { get; set; } 
        public string? Surname { get; set; } 
        public string? GivenName { get; set; } 
        public string? SerialNumber { get; set; } 
        public string? OrganizationName { get; set; } 
        public string? OrganizationalUnitName { get; set; } 
        public string? Eddru { get; set; } 
    }

    [Serializable]
    public class RequestGenerateKeysResult : Request
    {
        public RequestGenerateKeysResult()
        {
            Command = Commands.GenerateKeysResult;
        }

        public long RequestId { get; set; }
    }

    [Serializable]
    public class ResponseGenerateKeysResult : Response
    {
        public string? Request1P10 { get; set; }
        public string? Request2P10 { get; set; }
        public string? SubjectKeyIdentifier1 { get; set; }
        public string? SubjectKeyIdentifier2 { get; set; }
    }
}
