/*
 * Serializable data holders for OCSP results: the signed response's status, production time, nonce
 * and signer, and one certificate's status and revocation data.
 */
namespace LibEdi;

using System;

[Serializable]
public class CtxUaOcspBasicResponseInfo
{
    public int Status { get; set; }
    public DateTime ProducedAt { get; set; }
    public string Nonce { get; set; }
    public string SignerKeyIdentifier { get; set; }
    public UASubjectInfo SignerSubject { get; set; }
}

/// <summary>
/// In OCSP, CertID, IssuerNameHash and IssuerKeyHash identify the certificate this status entry
/// describes.
/// </summary>
[Serializable]
public class CtxUaOcspCertInfo
{
    public int CertStatus { get; set; }
    public int CrlReason { get; set; }
    public DateTime RevocationDate { get; set; }
    public DateTime ThisUpdate { get; set; }
    public string CertID { get; set; }
    public byte[] IssuerNameHash { get; set; }
    public byte[] IssuerKeyHash { get; set; }
}
