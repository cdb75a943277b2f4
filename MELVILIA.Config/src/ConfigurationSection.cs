/*
 * Section handler that gives the configuration system a copy of the raw XML section, or null.
 */
using System.Configuration;
using System.Xml;

namespace MELVILIA.Config
{
	public class ConfigurationSection : IConfigurationSectionHandler
	{
		public ConfigurationSection()
		{
		}

		public object Create(object parent, object configContext, XmlNode section)
		{
			if (section == null)
			{
				return(null);
			}
			return section.Clone();
		}
	}
}
