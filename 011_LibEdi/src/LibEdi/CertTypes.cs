using System;

namespace LibEdi
{
	/// <summary>Key usage bits of a certificate (X.509 keyUsage).</summary>
	[Flags]
	public enum TenKeyUsage
	{
		enKuDigitalSignature = 0x0001,
		enKuNonRepudiation = 0x0002,
		enKuKeyAgreement = 0x0010,
	}

	/// <summary>Extended key usage bits of a certificate request.</summary>
	[Flags]
	public enum TenExtKeyUsage
	{
	}

	/// <summary>The OCSP answer about one certificate and the responder that gave it.</summary>
	public class OcspCertInfo
	{
		public OcspCertStatus Status { get; set; }
		public int CrlReason { get; set; }
		public DateTime? RevokationDate { get; set; }
		public string HostName { get; set; }
		public string HostUrl { get; set; }
		/// <summary>The certificate names no OCSP responder, so its status is not asked.</summary>
		public bool DisableOCSP { get; set; }
	}

	/// <summary>One signature to make over InBuf with the certificate CertBuf; Result is its error code.</summary>
	public class MakeSignPacketParams
	{
		public byte[] InBuf { get; set; }
		public byte[] CertBuf { get; set; }
		public string Password { get; set; }
		public bool CadesSign { get; set; }
		public bool AllowOtherCSK { get; set; }
		public bool LogErrors { get; set; }
		public bool RequiredOCSPTSP { get; set; }
		public bool UseOCSP_TSP { get; set; }
		public int Result { get; set; }
	}
}
