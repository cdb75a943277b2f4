/*
 * Reply action that holds a list of sign actions and writes or reads them as signer elements under
 * its XML node.
 */
using System.Collections.Generic;
using System.Xml;

namespace LibEdi.Service.Models.DocHref
{
  public
    class DocHrefActionReply : DocHrefAction
  {
    private List<DocHrefActionSign> _Signers;
    public List<DocHrefActionSign> Signers
    {
      // Returns null rather than an empty list, so callers test for null; the setter may also
      // store null.
      get { return _Signers != null && _Signers.Count > 0 ? _Signers : null;   }
      set { _Signers = value;                              }
    }
    public DocHrefActionReply() : base(DocHrefActionType.Reply)
    {
      _Signers = new List<DocHrefActionSign>();
    }
    /// <summary>
    /// Appends to the backing list directly, which must be non-null; this holds unless Signers was
    /// assigned null.
    /// </summary>
    public void AddSigner(DocHrefActionSign signer)
    {
      _Signers.Add(signer);
    }
    protected override void InternalToXml(XmlDocument doc, XmlNode root)
    {
      if (_Signers != null)
      {
        foreach (DocHrefActionSign signAction in _Signers)
        {
          var xmlSignAction = doc.CreateElement("signer");
          signAction.ToXml(doc, xmlSignAction);
          root.AppendChild(xmlSignAction);
        }
      }

    }
    protected override void InternalFromXml(XmlNode root)
    {

      var signActions = root.SelectNodes("signer");
      // Clearing first makes reading replace any signers already held instead of merging with
      // them.
      _Signers.Clear();
      if (signActions != null)
        foreach (XmlNode signAction in signActions)
        {
          // Only the action child of each signer is parsed; a signer without one, or whose action
          // is not a DocHrefActionSign, is skipped.
          var act = signAction.SelectSingleNode("action");
          if (act != null)
          {
            var a = DocHrefAction.FromXml(act);
            if (a is DocHrefActionSign)
              _Signers.Add(a as DocHrefActionSign);
          }

        }
    }
  }
}
