// Stand-in for the certificate authority's CMP exchange (RFC 4210), built into both
// stubs/UniCryptD (the client side) and stubs/CaServer (the server side): a general message
// (genm) asking for the certificates issued for a key identifier, answered by a general response
// (genp) that carries them, or by an error message.
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;

namespace UniCryptD
{
	static class CmpKeyId
	{
		/// <summary>
		/// The info type of the question and of its answer (an OID in the UUID arc, made for this
		/// stand-in).
		/// </summary>
		public static readonly DerObjectIdentifier Oid = new DerObjectIdentifier("2.25.302395154627025242371149066405037445150");

		static PkiMessage Message(int type, Asn1Encodable content)
		{
			var header = new PkiHeader(PkiHeader.CMP_2000, PkiHeader.NULL_NAME, PkiHeader.NULL_NAME);
			return new PkiMessage(header, new PkiBody(type, content));
		}

		public static PkiMessage Request(string keyId)
		{
			return Message(PkiBody.TYPE_GEN_MSG, new GenMsgContent(new InfoTypeAndValue(Oid, new DerUtf8String(keyId))));
		}

		/// <summary>
		/// The key identifier a request asks for, or null when it is not such a request.
		/// </summary>
		public static string KeyIdOf(PkiMessage msg)
		{
			if (msg.Body.Type != PkiBody.TYPE_GEN_MSG)
				return null;
			var itv = GenMsgContent.GetInstance(msg.Body.Content).ToInfoTypeAndValueArray().FirstOrDefault(i => i.InfoType.Equals(Oid));
			return itv == null ? null : DerUtf8String.GetInstance(itv.InfoValue).GetString();
		}

		public static PkiMessage Answer(IEnumerable<X509CertificateStructure> certs)
		{
			return Message(PkiBody.TYPE_GEN_REP, new GenRepContent(new InfoTypeAndValue(Oid, new DerSequence(certs.ToArray()))));
		}

		public static PkiMessage Error(string text)
		{
			return Message(PkiBody.TYPE_ERROR, new ErrorMsgContent(new PkiStatusInfo((int)PkiStatus.Rejection, new PkiFreeText(new DerUtf8String(text)))));
		}

		/// <summary>
		/// The certificates of an answer, or null with the server's error text.
		/// </summary>
		public static IList<byte[]> Certificates(PkiMessage msg, out string error)
		{
			error = null;
			if (msg.Body.Type == PkiBody.TYPE_ERROR)
			{
				var text = ErrorMsgContent.GetInstance(msg.Body.Content).PkiStatusInfo.StatusString;
				error = text == null || text.Size == 0 ? "The CA refused the request" : text[0].GetString();
				return null;
			}
			var itv = msg.Body.Type == PkiBody.TYPE_GEN_REP
				? GenRepContent.GetInstance(msg.Body.Content).ToInfoTypeAndValueArray().FirstOrDefault(i => i.InfoType.Equals(Oid))
				: null;
			if (itv == null)
			{
				error = "Not an answer to the request";
				return null;
			}
			return Asn1Sequence.GetInstance(itv.InfoValue).Cast<Asn1Encodable>().Select(c => c.GetEncoded()).ToList();
		}
	}
}
