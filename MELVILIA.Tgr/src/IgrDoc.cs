using System;
using System.IO;
using System.Xml;

namespace MELVILIA.Tgr;

/// <summary>
/// A form's printed layout (.tgr) as read: its version and its layout element, whose pages,
/// rows and cells MELVILIA.Report.Convertor.ReportConvertor turns into a report layout. The file
/// is XML: &lt;tgr version="..." width height left right top bottom&gt; holding &lt;row&gt; elements
/// of &lt;text&gt; and &lt;field&gt; cells (sizes in inches).
/// </summary>
public class IgrDoc
{
    public TgrVersion Version { get; private set; }

    public XmlElement Layout { get; private set; }

    public static IgrDoc ReadStream(Stream s)
    {
        var xml = new XmlDocument { XmlResolver = null };
        xml.Load(s);
        XmlElement root = xml.DocumentElement;
        if (root == null || root.Name != "tgr")
            throw new InvalidDataException("Not a form layout");
        TgrVersion v;
        if (!Enum.TryParse(root.GetAttribute("version"), true, out v))
            v = TgrVersion.Other;
        return new IgrDoc { Version = v, Layout = root };
    }
}
