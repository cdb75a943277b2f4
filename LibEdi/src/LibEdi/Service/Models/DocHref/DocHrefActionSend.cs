/*
 * A send action that carries an embedded signing requirement in Signer and adds a "data" child to
 * the XML action element, holding the receiver and the signer's settings.
 */
using System.Xml;
using Edi.Models;

namespace LibEdi.Service.Models.DocHref
{
	public class DocHrefActionSend : DocHrefAction
	{
		#region Properties

		/// <summary>
		/// Подписант
		/// </summary>
		public DocHrefActionSign Signer { get; set; }

		#endregion

		#region .ctr

		public DocHrefActionSend()
			: base(DocHrefActionType.Send) 
		{
			Signer = new DocHrefActionSign()
			{
				Dept = Dept,
				Edrpou = Edrpou,
				SignState = DocSignState.SignAnybodyNotStamp,
				RcvDept = RcvDept,
				RcvEdrpou = RcvEdrpou
			};
		}

		#endregion

		/// <summary>
		/// The signer's Edrpou and FirmName fall back to this action's own values when they are
		/// null.
		/// </summary>
		protected override void InternalToXml(XmlDocument doc, XmlNode root)
		{
			XmlElement data = doc.CreateElement("data");

			data.SetAttribute("rcvEdrpou", RcvEdrpou);
			data.SetAttribute("rcvDept", RcvDept);

			XmlElement signer = doc.CreateElement("signer");

			data.SetAttribute("signState", ((int)Signer.SignState).ToString());
			data.SetAttribute("edrpou", Signer.Edrpou ?? Edrpou);
			data.SetAttribute("firmName", Signer.FirmName ?? FirmName);

			data.AppendChild(signer);
			
			root.AppendChild(data);
		}

		/// <summary>
		/// Without a data child, the receiver values read by FromXml are kept. With one, they are
		/// replaced, by null where the camel-case attribute is absent.
		/// </summary>
		protected override void InternalFromXml(XmlNode root)
		{
			var session = root.SelectSingleNode("data");

			if (session == null)
			{
				return;
			}

			RcvEdrpou = session.Attributes?.GetNamedItem("rcvEdrpou")?.Value;
			RcvDept = session.Attributes?.GetNamedItem("rcvDept")?.Value;

			Signer.SignState = (DocSignState)System.Enum.Parse(typeof(DocSignState), session.Attributes?.GetNamedItem("signState")?.Value);
			Signer.Edrpou = session.Attributes?.GetNamedItem("edrpou")?.Value;
			Signer.FirmName = session.Attributes?.GetNamedItem("firmName")?.Value;
		}
	}
}
