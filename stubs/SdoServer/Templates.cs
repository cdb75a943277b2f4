// Stand-in for the global-template service: templates published by their owners, the list of
// templates newer than a list version, and one template by its global id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Loopback;

namespace SdoServer
{
	class Templates
	{
		class Tmpl
		{
			public string GlobalId, CharCode, Name, OwnerEdrpou, OwnerName, Access, DocType;
			public DateTime ModDate;
			public bool Archived;
			public ContainerItem Item;
		}

		const int SyncMinutes = 10;

		readonly object _Lock = new object();
		long _ListVer;
		readonly List<Tmpl> _List = new List<Tmpl>();

		/// <summary>
		/// Publishes the templates of an exchange container (items with a global id), signed by
		/// their owner. A newer template of an owner's form code archives the older ones. Gives 0,
		/// or 1 with the reason in TEMPLATE/RESULT/ERROR.
		/// </summary>
		public int Publish(byte[] ediMessage, out byte[] xmlRes)
		{
			var res = new StringBuilder("<TEMPLATE>");
			int ret = 0;
			lock (_Lock)
			{
				List<ContainerItem> items;
				try
				{
					items = ContainerItem.Read(ediMessage).Where(i => i.Get("P_GLOBAL_ID") != null).ToList();
				}
				catch (Exception e)
				{
					items = new List<ContainerItem>();
					res.Append(Result(null, e.Message));
					ret = 1;
				}
				foreach (var item in items)
				{
					var id = item.Get("P_GLOBAL_ID");
					var signed = item.Body == null ? null : Signed.Open(item.Body);
					var owner = signed?.Code;
					var old = _List.FirstOrDefault(t => t.GlobalId == id);
					string err = null;
					if (item.Get("CHARCODE") == null || item.Get("GB_NAME") == null)
						err = "Не вказано код або назву шаблону";
					else if (string.IsNullOrEmpty(owner))
						err = "Шаблон не підписано власником";
					else if (old != null && old.OwnerEdrpou != owner)
						err = "Шаблон " + id + " належить іншому власнику";
					if (err != null)
					{
						res.Append(Result(id, err));
						ret = 1;
						continue;
					}
					if (old != null)
						_List.Remove(old);
					foreach (var t in _List.Where(t => t.OwnerEdrpou == owner && t.CharCode == item.Get("CHARCODE")))
						t.Archived = true;
					_List.Add(new Tmpl
					{
						GlobalId = id,
						CharCode = item.Get("CHARCODE"),
						Name = item.Get("GB_NAME"),
						OwnerEdrpou = owner,
						OwnerName = item.Get("OWNER_SH_NAME") ?? string.Empty,
						Access = item.Get("GB_ACCESS") ?? "1",
						DocType = item.Get("GB_DOCTYPE") ?? "0",
						ModDate = DateTime.Now,
						Item = item,
					});
					_ListVer++;
					res.Append(Result(id, null));
				}
			}
			res.Append("</TEMPLATE>");
			xmlRes = Encoding.UTF8.GetBytes(res.ToString());
			return ret;
		}

		static string Result(string id, string error)
		{
			return "<RESULT>" + (id == null ? "" : "<GLOBAL_ID>" + Esc(id) + "</GLOBAL_ID>") + (error == null ? "" : "<ERROR>" + Esc(error) + "</ERROR>") + "</RESULT>";
		}

		static string Esc(string s) => System.Security.SecurityElement.Escape(s);

		/// <summary>The whole list by owner when it changed after listVer; otherwise null.</summary>
		public byte[] List(long listVer)
		{
			lock (_Lock)
			{
				if (_ListVer <= listVer)
					return null;
				var ms = new MemoryStream();
				using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
				{
					w.WriteStartElement("LIST");
					w.WriteAttributeString("ver", _ListVer.ToString());
					w.WriteAttributeString("ttl", SyncMinutes.ToString());
					w.WriteAttributeString("tempperiod", "0");
					foreach (var org in _List.GroupBy(t => t.OwnerEdrpou))
					{
						w.WriteStartElement("ORG");
						w.WriteAttributeString("edrpou", org.Key);
						w.WriteAttributeString("name", org.Last().OwnerName);
						foreach (var t in org)
						{
							w.WriteStartElement("GLOBAL_ID");
							w.WriteAttributeString("version", t.GlobalId);
							w.WriteElementString("GB_NAME", t.Name);
							w.WriteElementString("CHARCODE", t.CharCode);
							w.WriteElementString("GB_ACCESS", t.Access);
							w.WriteElementString("GB_DOCTYPE", t.DocType);
							w.WriteElementString("MD_DATE", t.ModDate.ToString("MM.dd.yyyy", CultureInfo.InvariantCulture));
							w.WriteElementString("ARCH_VER", t.Archived ? "1" : "0");
							w.WriteEndElement();
						}
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				return ms.ToArray();
			}
		}

		/// <summary>The template as an exchange container of its published item; null when there is none.</summary>
		public byte[] Get(string globalId)
		{
			lock (_Lock)
			{
				var t = _List.FirstOrDefault(x => string.Equals(x.GlobalId, globalId, StringComparison.OrdinalIgnoreCase));
				return t == null ? null : ContainerItem.Write(new[] { t.Item });
			}
		}
	}
}
