/*
 * Reads document actions from JSON and reads and writes them as an XML "action" element. The base
 * class holds the attributes all actions share. ToXml and FromXml handle those attributes, then
 * call the InternalToXml and InternalFromXml hooks, through which subclasses write or read their
 * own children. FromXml and the JSON converter each pick the subclass with their own switch, so a
 * new action kind must be added to both.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Xml;

namespace LibEdi.Service.Models.DocHref
{
	/// <summary>
	/// Used only for reading: CanWrite is false, so Json.NET writes actions with its default
	/// serialization.
	/// </summary>
	public class DocHrefActionConverter : JsonConverter
	{
		public override bool CanConvert(Type objectType)
		{
			return typeof(DocHrefAction).IsAssignableFrom(objectType);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null)
			{
				return null;
			}

			JObject jsonObject = JObject.Load(reader);
			// A missing Action, or any number other than 2 or 3, makes the whole action read as
			// null.
			int? type = jsonObject.Value<int?>("Action");

			DocHrefAction docAction = null;

			if (!type.HasValue)
			{
				return null;
			}
			
			switch (type)
			{
				case 2:
					{
						docAction = new DocHrefActionSign();
						break;
					}
				case 3:
					{
						docAction = new DocHrefActionReply();
						break;
					}
			}

			if (docAction == null)
			{
				return null;
			}

			// Populate fills the instance the switch chose, so the result keeps its subclass type.
			serializer.Populate(jsonObject.CreateReader(), docAction);

			return docAction;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			//cannot write with this (without writing much more code. skipping)
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}
	}

	[JsonConverter(typeof(DocHrefActionConverter))]
	public class DocHrefAction
	{
		public DocHrefActionType Action { get; protected set; }

		public string Edrpou { get; set; }

		public string Dept { get; set; }

		public string FirmName { get; set; }

		public bool Done { get; set; }

		public DateTime? DoneDate { get; set; }

		/// <summary>
		/// reciever edrpoy
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string RcvEdrpou { get; set; }

		/// <summary>
		/// reciever dept
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string RcvDept { get; set; }

		#region .ctr

		public DocHrefAction()
		{
		}

		public DocHrefAction(DocHrefActionType action)
		{
			Action = action;
		}

		#endregion

		/// <summary>
		/// Empty and null values both leave an attribute out, and FromXml reads an absent attribute
		/// back as null.
		/// </summary>
		public void ToXml(XmlDocument doc, XmlNode root)
		{
			XmlElement action = doc.CreateElement("action");

			action.SetAttribute("type", ((int)Action).ToString());

			// doneDate is written only for a done action, in the dd.MM.yyyy HH:mm:ss layout that
			// FromXml parses.
			if (Done)
			{
				action.SetAttribute("done", "1");

				if (DoneDate.HasValue)
				{
					action.SetAttribute("doneDate", DoneDate.Value.ToString(@"dd\.MM\.yyyy HH\:mm\:ss"));
				}
			}

			if (!string.IsNullOrEmpty(Edrpou))
			{
				action.SetAttribute("edrpou", Edrpou);
			}

			if (!string.IsNullOrEmpty(Dept))
			{
				action.SetAttribute("dept", Dept);
			}

			if (!string.IsNullOrEmpty(RcvEdrpou))
			{
				action.SetAttribute("rcvedrpou", RcvEdrpou);
			}

			if (!string.IsNullOrEmpty(RcvDept))
			{
				action.SetAttribute("rcvdept", RcvDept);
			}

			if (!string.IsNullOrEmpty(FirmName))
			{
				action.SetAttribute("firmName", FirmName);
			}

			// переопределяем в дочерних для доп.настроек
			InternalToXml(doc, action);

			root.AppendChild(action);
		}

		public static DocHrefAction FromXml(XmlNode actionNode)
		{
			DocHrefAction ret;

			// Enum.Parse accepts a number or a name. A missing type or an unknown name throws,
			// while an unhandled number returns null below.
			DocHrefActionType actEnm = (DocHrefActionType)Enum.Parse(typeof(DocHrefActionType), actionNode?.Attributes?.GetNamedItem("type")?.Value);

			switch (actEnm)
			{
				case DocHrefActionType.Reply:
					ret = new DocHrefActionReply();
					break;
				case DocHrefActionType.Sign:
					ret = new DocHrefActionSign();
					break;
				case DocHrefActionType.Send:
					ret = new DocHrefActionSend();
					break;
				default:
					return null;
			}

			// Only exactly "1" counts as done; an absent attribute gives false.
			ret.Done = "1".CompareTo(actionNode?.Attributes?.GetNamedItem("done")?.Value) == 0;

			// A missing or malformed doneDate leaves DoneDate null instead of failing the read.
			if (!DateTime.TryParseExact(actionNode?.Attributes?.GetNamedItem("doneDate")?.Value, @"dd\.MM\.yyyy HH\:mm\:ss",
				System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var doneDate))
			{
				ret.DoneDate = null;
			}
			else
			{
				ret.DoneDate = doneDate;
			}

			ret.Edrpou = actionNode?.Attributes?.GetNamedItem("edrpou")?.Value;
			ret.Dept = actionNode?.Attributes?.GetNamedItem("dept")?.Value;
			ret.RcvEdrpou = actionNode?.Attributes?.GetNamedItem("rcvedrpou")?.Value;
			ret.RcvDept = actionNode?.Attributes?.GetNamedItem("rcvdept")?.Value;
			ret.FirmName = actionNode?.Attributes?.GetNamedItem("firmName")?.Value;
			
			// запускаем "виртуальный" десериализатор
			ret.InternalFromXml(actionNode);

			return ret;
		}

		/// <summary>
		/// The base hooks do nothing, so a plain action round-trips only the shared attributes.
		/// </summary>
		protected virtual void InternalToXml(XmlDocument doc, XmlNode root)
		{
			
		}

		protected virtual void InternalFromXml(XmlNode root)
		{

		}
	}
}
