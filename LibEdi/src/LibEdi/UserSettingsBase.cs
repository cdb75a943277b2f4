using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace LibEdi
{
	/// <summary>
	/// One node of the user settings file: its attributes are the parameters. Values loaded from the
	/// file are kept as strings, values set in code as they are given; both are written back as text.
	/// </summary>
	public abstract class UserSettingsBase
	{
		private readonly Dictionary<string, object> _Params = new Dictionary<string, object>();

		public string NodeName { get; protected set; }
		public string Comment { get; protected set; }

		protected object GetParam(string name)
		{
			return _Params.TryGetValue(name, out var v) ? v : null;
		}

		protected void SetParam(string name, object oldValue, object newValue)
		{
			_Params[name] = newValue;
		}

		public void LoadNode(XmlElement node)
		{
			foreach (XmlAttribute attr in node.Attributes)
				_Params[attr.Name] = attr.Value;
		}

		public XmlNode GetNode(XmlDocument doc)
		{
			var node = doc.CreateElement(NodeName);
			foreach (var p in _Params)
				if (p.Value != null)
					node.SetAttribute(p.Key, Convert.ToString(p.Value, CultureInfo.InvariantCulture));
			return node;
		}
	}

	/// <summary>Result codes of the library's lookups, in the service's Errors numbering.</summary>
	public static class RetCodes
	{
		public const Edi.Models.Errors retOK = Edi.Models.Errors.OK;
	}

	/// <summary>A licence of one taxpayer code and department.</summary>
	public class SvcLicenseItem
	{
		public string EDRPOU { get; set; }
		public string Dept { get; set; }
		public string Name { get; set; }
		public DateTime DateEnd { get; set; }
		public string Key { get; set; }
		public bool ETtn { get; set; }
		public DateTime? ETtnDateEnd { get; set; }
	}
}
