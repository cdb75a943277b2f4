/*
 * Holds a list of document href actions and serializes it to and from XML with an actions root
 * element, through streams or byte arrays. Each action writes and parses itself through
 * DocHrefAction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace LibEdi.Service.Models.DocHref
{
  public class DocHrefActions
  {
    private List<DocHrefAction> _Actions;
    public ICollection<DocHrefAction> Actions { get { return _Actions; } }
    public DocHrefActions(List<DocHrefAction> actions = null)
    {
      // A passed list becomes the backing store itself, not a copy.
      _Actions = actions ?? new List<DocHrefAction>();
    }
    public void ToStream(Stream stm)
    {
      XmlDocument xml = new XmlDocument();
      xml.AppendChild(xml.CreateXmlDeclaration("1.0", "utf-8", "yes"));
      // Actions is null after a FromStream that parsed nothing, and then no actions root is
      // written.
      if (Actions != null)
      {
        var root = xml.CreateElement("actions");
        foreach (DocHrefAction action in Actions)
          action.ToXml(xml, root);
        xml.AppendChild(root);
      }
      xml.Save(stm);

    }
    public byte[] ToBytes()
    {
      using (var mstm = new MemoryStream())
      {
        ToStream(mstm);
        return mstm.ToArray();
      }
    }
    public void FromStream(Stream stm)
    {
      XmlDocument xml = new XmlDocument();
      // Cleared before loading, so a failed load or a document with no parseable actions leaves
      // Actions null rather than empty.
      _Actions = null;
      xml.Load(stm);

      var root = xml.SelectSingleNode("actions");
      if (root == null) return;
      var actions = root.SelectNodes("action");
      if (actions == null || actions.Count == 0) return;

      foreach (XmlNode action in actions)
      {
        var act = DocHrefAction.FromXml(action);
        if (act != null)
        {
          // The list is created only when the first action parses.
          if (_Actions == null) _Actions = new List<DocHrefAction>();
          _Actions.Add(act);
        }
      }


    }
    public void FromBytes(byte[] bytes)
    {
      using (var mstm = new MemoryStream(bytes))
      {
        FromStream(mstm);
      }
    }

  }
}
