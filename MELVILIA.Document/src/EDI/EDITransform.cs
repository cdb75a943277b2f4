using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;

namespace MELVILIA.Document.EDI
{
    /// <summary>An exchange document of a provider: its name and which element holds which field.</summary>
    [Serializable]
    public class EDITransformDoc
    {
        public string Name { get; set; }
        /// <summary>Element name → main field name.</summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();
        /// <summary>Table name ("TAB1") → row element name; each row's fields keep their own names.</summary>
        public Dictionary<string, string> Tables { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The exchange documents a template is set up for, by provider.</summary>
    [Serializable]
    public class EDITransform
    {
        public Dictionary<string, EDITransformDoc> ProviderDoc { get; set; } = new Dictionary<string, EDITransformDoc>();
    }

    /// <summary>No exchange document of that kind for the provider.</summary>
    public class EEDIDocNotSupportedException : Exception
    {
        public EEDIDocNotSupportedException(string message) : base(message) { }
    }

    /// <summary>The template is not set up for that exchange document.</summary>
    public class EEDIDocNotConfiguredException : Exception
    {
        public EEDIDocNotConfiguredException(string message) : base(message) { }
    }

    /// <summary>Writes a document as an exchange document, or fills it from one.</summary>
    public interface IEDITransform
    {
        void ToXml(RTFDocument doc, Stream stream);
        void FromXml(RTFDocument doc, Stream stream);
    }

    public static class EDITransformFactory
    {
        /// <summary>The transform for a provider's document kind; an empty kind is not supported.</summary>
        public static void GetTransformDoc(string provider, string docType, out IEDITransform transform)
        {
            if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(docType))
                throw new EEDIDocNotSupportedException("No exchange document '" + docType + "' for '" + provider + "'");
            transform = new XmlTransform(provider, docType);
        }

        /// <summary>
        /// The exchange document as XML: a root element named after the kind, an element per
        /// mapped field and, for each mapped table, one element per row holding its fields.
        /// </summary>
        class XmlTransform : IEDITransform
        {
            readonly string _Provider, _DocType;

            public XmlTransform(string provider, string docType) { _Provider = provider; _DocType = docType; }

            EDITransformDoc Config(RTFDocument doc)
            {
                EDITransformDoc cfg;
                if (doc.EDITransform?.ProviderDoc == null || !doc.EDITransform.ProviderDoc.TryGetValue(_Provider, out cfg) || cfg == null || cfg.Name != _DocType)
                    throw new EEDIDocNotConfiguredException("The template has no '" + _DocType + "' for '" + _Provider + "'");
                return cfg;
            }

            public void ToXml(RTFDocument doc, Stream stream)
            {
                EDITransformDoc cfg = Config(doc);
                using (XmlWriter w = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = false }))
                {
                    w.WriteStartElement(_DocType);
                    foreach (var f in cfg.Fields)
                    {
                        string v = doc.GetStringValue(f.Value);
                        if (!string.IsNullOrEmpty(v))
                            w.WriteElementString(f.Key, v);
                    }
                    foreach (var t in cfg.Tables)
                    {
                        IDocumentTable table = doc.GetTable(t.Key);
                        for (int i = 0; table != null && i < table.GetRowCount(); i++)
                        {
                            w.WriteStartElement(t.Value);
                            foreach (PropertyInfo p in table.Properties)
                            {
                                string v = table.GetRow(i).GetStringValue(p);
                                if (!string.IsNullOrEmpty(v))
                                    w.WriteElementString(p.Name, v);
                            }
                            w.WriteEndElement();
                        }
                    }
                    w.WriteEndElement();
                }
            }

            public void FromXml(RTFDocument doc, Stream stream)
            {
                EDITransformDoc cfg = Config(doc);
                var x = new XmlDocument { XmlResolver = null };
                x.Load(stream);
                XmlElement root = x.DocumentElement;
                foreach (var f in cfg.Fields)
                {
                    XmlNode n = root.SelectSingleNode(f.Key);
                    if (n != null)
                        doc.SetValue(f.Value, n.InnerText);
                }
                foreach (var t in cfg.Tables)
                {
                    IDocumentTable table = doc.GetTable(t.Key);
                    if (table == null)
                        continue;
                    foreach (XmlNode rowNode in root.SelectNodes(t.Value))
                    {
                        IDocumentRow row = table.NewRow();
                        foreach (XmlNode c in rowNode.ChildNodes)
                            if (c.NodeType == XmlNodeType.Element && table.GetPropertyByName(c.Name) != null)
                                row.SetValue(c.Name, c.InnerText);
                    }
                }
            }
        }
    }
}
