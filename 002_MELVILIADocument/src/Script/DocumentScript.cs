using System;

namespace MELVILIA.Document
{
    /// <summary>
    /// The document's script (VB text the template carries). Scripts are run only where
    /// isScriptAllow is set; the service turns them off for every document it loads.
    /// </summary>
    [Serializable]
    public class DocumentScript
    {
        public bool isScriptAllow = true;

        public string Text { get; set; }

        /// <summary>Runs the script's import step after data was loaded.</summary>
        public void Import()
        {
            if (!isScriptAllow || string.IsNullOrEmpty(Text))
                return;
            throw new NotSupportedException("Document scripts are not run by this engine");
        }
    }
}

namespace MELVILIA.Document.Script.VB
{
    /// <summary>The application object a document script reaches (registered by the service).</summary>
    public interface IZApplicationVB
    {
    }
}
