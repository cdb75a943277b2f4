using System;
using System.Collections.Generic;
using MELVILIA.Report.Document;

namespace MELVILIA.Document
{
    /// <summary>
    /// The document's script (VB text the template carries), run by the script engine only where
    /// isScriptAllow is set. This library has no VB engine: the import step and the checks run no
    /// script, so they leave the document as it is and report no message.
    /// </summary>
    [Serializable]
    public class DocumentScript
    {
        public bool isScriptAllow = true;

        public string Text { get; set; }

        /// <summary>Messages of the last check: errors, warnings and notes.</summary>
        public List<ErorrInfo> ErrorFormatted { get; } = new List<ErorrInfo>();
        public List<ErorrInfo> WarningFormatted { get; } = new List<ErorrInfo>();
        public List<ErorrInfo> InfoFormatted { get; } = new List<ErorrInfo>();

        /// <summary>Runs the script's import step after data was loaded.</summary>
        public void Import()
        {
        }

        /// <summary>Runs the script's step before the document is saved.</summary>
        public void SaveDocument()
        {
        }

        /// <summary>Runs the script's checks of the data; the messages go to the lists above.</summary>
        public void Check()
        {
            ErrorFormatted.Clear();
            WarningFormatted.Clear();
            InfoFormatted.Clear();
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
