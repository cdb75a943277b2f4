using System;
using System.Configuration;
using System.Xml;
using System.Globalization;

namespace MELVILIA.Config
{
	public class AppConfig
	{
		// application node
		private readonly XmlNode prCfg;
		private static string _IfacesConfig;
		private static CultureInfo _AppCulture;

		//****************************************************************************
		public AppConfig()
		{
			prCfg = ConfigurationManager.GetSection("MELVILIA") as XmlNode;
		}
		//****************************************************************************
		public AppConfig(string filename) : this(filename, false) { }

		public AppConfig(string filename, bool isFullPath)
		{
			var xDoc = new XmlDocument();
			if (isFullPath)
				XmlUtils.Load(xDoc, filename);
			else
				XmlUtils.Load(xDoc, AppDomain.CurrentDomain.BaseDirectory + filename);

			prCfg = xDoc.SelectSingleNode("MELVILIA");
			if (prCfg == null)
				prCfg = xDoc.SelectSingleNode("//configuration/MELVILIA");
		}

		public static string IFacesConfigFile
		{
			get
			{
				return String.IsNullOrEmpty(_IfacesConfig)
				? "ifaces.config"
				: _IfacesConfig;
			}
			set
			{
				_IfacesConfig = value;
			}
		}
		/// <summary>
		/// Культура програми
		/// </summary>
		public CultureInfo AppCulture
		{
			get
			{
				if (_AppCulture == null)
				{
					lock (this)
					{
						if (_AppCulture == null)
						{
							_AppCulture = new CultureInfo("uk-UA");
						}
					}
				}
				return _AppCulture;
			}
		}
		/// <summary>
		/// Функція виконується над об'єктом AppConfig
		/// Функція повертає потрібний атрибут указаного тега
		/// </summary>
		/// <param name="path"> шлях </param>
		/// <param name="attribute"> атрибут </param>
		/// <returns> значення атрибуту </returns>
		public string GetValue(string path, string attribute)
		{
			if (prCfg == null)
				return "";

			XmlNodeList nodes = prCfg.SelectNodes(path);

			string val;
			if (nodes != null && nodes.Count > 0)
			{
				try
				{
					val = nodes[0].Attributes[attribute].Value;
				}
				catch
				{
					val = "";
				}
			}
			else
				return "";
			return val;
		}
		/// <summary>
		/// Функція виконується над об'єктом AppConfig
		/// Повертає масив з вузлів (на заданий шлях),
		/// в яких є заданий атрибут, що дорівнює заданому значенню.
		/// </summary>
		/// <param name="path">шлях</param>
		/// <param name="attribute">атрибут</param>
		/// <param name="val">значення атрибута</param>
		/// <returns> масив з тегів, які задовольняють умовам </returns>
		public XmlNode[] GetNode(string path, string attribute, string val)
		{
			var nodes = prCfg.SelectNodes(path);
			var arl = new System.Collections.ArrayList();
			if (nodes != null && nodes.Count > 0)
			{
				for (int i = 0; i < nodes.Count; i++)
				{
					if (nodes[i].Attributes[attribute] != null && nodes[i].Attributes[attribute].Value == val)
						arl.Add(nodes[i]);
				}

				var node = new XmlNode[arl.Count];
				for (int i = 0; i < arl.Count; i++)
					node[i] = arl[i] as XmlNode;

				return node;
			}
			return new XmlNode[0];
		}

		/// <summary>
		/// Функція повертає набор вузлів на заданий шлях
		/// </summary>
		/// <param name="path"> XML-шлях</param>
		/// <returns>набір елементів на заданий шлях</returns>
		public XmlNodeList GetNode(string path)
		{
			return prCfg.SelectNodes(path);
		}
	}
}
