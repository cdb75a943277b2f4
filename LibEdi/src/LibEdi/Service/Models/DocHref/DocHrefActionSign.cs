using System;
using System.Xml;

using Edi.Models;

namespace LibEdi.Service.Models.DocHref
{
	/// <summary>
	/// A signature still expected on the document: which kind of signature it is, who may give it,
	/// and by name.
	/// </summary>
	public class DocHrefActionSign : DocHrefAction
	{

		#region Properties

		/// <summary>
		/// На какую требуемую подпись указывает адрес 
		/// (общие настройки адресов из веб-интерфейса)
		/// </summary>
		public DocSignState SignState
		{
			get;
			set;
		}

		/// <summary>
		/// Ожидаемые подписанты, drfo
		/// </summary>
		public string[] Drfo
		{
			get;
			set;
		}

		/// <summary>
		/// Имя (ФИО) ожидаемого подписанта
		/// (если значение у атрибута edrpou содержит '*',
		/// то подписант может представлять любое юрлицо,
		/// в противном случае подписант представляет
		/// указанное юридическое лицо ).
		/// </summary>
		public string SignerName
		{
			get;
			set;
		}

		#endregion

		#region .ctr

		public DocHrefActionSign()
			: base(DocHrefActionType.Sign) 
		{ }

		#endregion

		public void LoadFromXml(XmlNode root)
		{
			// переопределяем в дочерних для доп.настроек
			InternalFromXml(root);
		}

		protected override void InternalToXml(XmlDocument doc, XmlNode root)
		{
			XmlElement data = doc.CreateElement("data");

			data.SetAttribute("signState", ((int)SignState).ToString());

			data.SetAttribute("edrpou", Edrpou);
			data.SetAttribute("firmName", FirmName);

			if (Drfo != null)
			{
				foreach (string drfo in Drfo)
				{
					XmlElement drfoEl = doc.CreateElement("drfo");
					drfoEl.AppendChild(doc.CreateTextNode(drfo));
					data.AppendChild(drfoEl);
				}
			}

			if (!string.IsNullOrEmpty(SignerName))
			{
				XmlElement signerName = doc.CreateElement("exSignerInfo");
				signerName.SetAttribute("name", SignerName);
				data.AppendChild(signerName);
			}

			root.AppendChild(data);
		}

		protected override void InternalFromXml(XmlNode root)
		{
			XmlNode data = root.SelectSingleNode("data");

			// Defaults are applied first, so an action without <data> loads as SignAnybody with no
			// EDRPOU, firm name or DRFO. A <data> element without signState makes Enum.Parse
			// throw.
			SignState = DocSignState.SignAnybody;
			Edrpou = null;
			FirmName = null;
			Drfo = null;

			if (data == null)
			{
				return;
			}

			SignState = (DocSignState)Enum.Parse(typeof(DocSignState), data.Attributes?.GetNamedItem("signState")?.Value);
			Edrpou = data?.Attributes?.GetNamedItem("edrpou")?.Value;
			FirmName = data?.Attributes?.GetNamedItem("firmName")?.Value;

			XmlNodeList selectList = data.SelectNodes("drfo");
			if (selectList != null && selectList.Count > 0)
			{
				Drfo = new string[selectList.Count];

				for (int i = 0; i < selectList.Count; i++)
				{
					// An empty <drfo/> element gives a null entry, so the array length still
					// matches the number of elements.
					Drfo[i] = selectList[i]?.FirstChild?.Value;
				}
			}
		}
	}
}
