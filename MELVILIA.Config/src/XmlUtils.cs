using System.IO;
using System.Xml;

namespace MELVILIA.Config
{
	public static class XmlUtils
	{
		/// <summary>
		/// Loads the file into the document; the file is opened for reading only, so a config
		/// that another program holds open can still be read.
		/// </summary>
		public static void Load(XmlDocument doc, string fileName)
		{
			using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				doc.Load(fs);
		}
	}
}
