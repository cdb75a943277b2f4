using System;

namespace LibEdi
{
	/// <summary>Key usage bits of a certificate, numbered as TKeyUsage.</summary>
	[Flags]
	public enum TenKeyUsage
	{
		enKuDigitalSignature = 0x80,
		enKuNonRepudiation = 0x40,
		enKuKeyAgreement = 0x08,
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

		public static class UniOcspCertStatus
		{
			public const OcspCertStatus Good = OcspCertStatus.Good;
		}
	}

	/// <summary>One signature to make over InBuf with the certificate CertBuf; Result is its error code.</summary>
	public class MakeSignPacketParams
	{
		public byte[] InBuf { get; set; }
		public byte[] CertBuf { get; set; }
		public string Password { get; set; }
		public bool CadesSign { get; set; }
		public bool? AllowOtherCSK { get; set; }
		public bool LogErrors { get; set; }
		public bool RequiredOCSPTSP { get; set; }
		public bool UseOCSP_TSP { get; set; }
		public int Result { get; set; }
		public byte[] OutBuf { get; set; }
		public Edi.Models.Xchg.ResponseBase RespErr { get; set; }
	}
}

namespace LibEdi
{
	/// <summary>Warnings about a certificate; CertCheckExpired gives 70 for an expired one.</summary>
	public enum CryptAlerts
	{
		CRYPT_CERT_EXPIRED = 70,
	}

	/// <summary>Status of a timestamp in a signature; 0 is a granted and checked one.</summary>
	public enum ETSPStatus
	{
		Valid = 0,
		Valid_Autenticity_NotChecked = 1,
	}

	/// <summary>A certificate's status in an OCSP answer.</summary>
	public enum EOCSPStatus
	{
		Ok = 0,
		Revoked = 1,
		Unknown = 2,
	}
}
