/*
 * Appendix kind codes run from 1 to 5; zero matches no member.
 */
namespace LibEdi.Service.Models.Xchg
{
	[System.SerializableAttribute()]
	public enum ETtpAppendixKind
	{
		adjustmentAct = 1,
		certificate = 2,
		qualityCertificate = 3,
		sanitaryCertificate = 4,
		ecologyCertificate = 5
	}
}
