// A shared part of the loopback stand-ins (stubs/DfsServer, SdoServer), compiled into each: the
// writing of their SOAP 1.1 answers (document/literal wrapped, namespace http://localhost).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Loopback
{
	/// <summary>A record of an array in a reply: its element name and fields.</summary>
	class Record
	{
		public string Name;
		public KeyValuePair<string, object>[] Fields;
	}

	static class Soap
	{
		public const string Ns = "http://localhost";
		public const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

		public static KeyValuePair<string, object> Out(string name, object value) => new KeyValuePair<string, object>(name, value);

		public static Record Rec(string name, params KeyValuePair<string, object>[] fields) => new Record { Name = name, Fields = fields };

		/// <summary>Writes a value as the element name; nothing for null.</summary>
		public static void Write(XmlWriter w, string name, object value)
		{
			switch (value)
			{
				case null:
					return;
				case byte[] b:
					w.WriteElementString(name, Ns, Convert.ToBase64String(b));
					return;
				case bool b:
					w.WriteElementString(name, Ns, b ? "true" : "false");
					return;
				case DateTime d:
					w.WriteElementString(name, Ns, XmlConvert.ToString(d, XmlDateTimeSerializationMode.RoundtripKind));
					return;
				case string s:
					w.WriteElementString(name, Ns, s);
					return;
				case string[] list:
					w.WriteStartElement(name, Ns);
					foreach (var s in list)
						w.WriteElementString("string", Ns, s);
					w.WriteEndElement();
					return;
				case byte[][] list:
					w.WriteStartElement(name, Ns);
					foreach (var b in list)
						Write(w, "base64Binary", b);
					w.WriteEndElement();
					return;
				case Record[] list:
					w.WriteStartElement(name, Ns);
					foreach (var r in list)
					{
						w.WriteStartElement(r.Name, Ns);
						foreach (var f in r.Fields)
							Write(w, f.Key, f.Value);
						w.WriteEndElement();
					}
					w.WriteEndElement();
					return;
				default:
					w.WriteElementString(name, Ns, Convert.ToString(value, CultureInfo.InvariantCulture));
					return;
			}
		}

		public static byte[] Envelope(Action<XmlWriter> body)
		{
			var ms = new MemoryStream();
			using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
			{
				w.WriteStartElement("soap", "Envelope", SoapNs);
				w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
				w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
				w.WriteStartElement("soap", "Body", SoapNs);
				body(w);
				w.WriteEndElement();
				w.WriteEndElement();
			}
			return ms.ToArray();
		}

		/// <summary>A server fault with the message.</summary>
		public static byte[] Fault(string message)
		{
			return Envelope(w =>
			{
				w.WriteStartElement("soap", "Fault", SoapNs);
				w.WriteElementString("faultcode", "soap:Server");
				w.WriteElementString("faultstring", message);
				w.WriteEndElement();
			});
		}
	}
}
