using System;
using System.Data;
using System.IO;

namespace MELVILIA.Common.CommonClasses
{
    /// <summary>Carries the stream an object is read from (StreamingContext.Context).</summary>
    public class SerializationContext : IDisposable
    {
        public SerializationContext(Stream stream) { Stream = stream; }

        public Stream Stream { get; private set; }

        public void Dispose() { Stream = null; }
    }
}

namespace MELVILIA.Common.Interface
{
    /// <summary>A dictionary's dialog is about to be shown.</summary>
    public delegate void ShowDictionaryEventHandler(object sender, EventArgs e);
}

namespace MELVILIA.Report
{
    using MELVILIA.Common.Interface;

    /// <summary>
    /// The program's dictionaries (registered in MELVILIAEnvironment): their lists, the dialog to
    /// choose a value, and which forms are registers of tax invoices.
    /// </summary>
    public interface IReportDictionary
    {
        bool IsRnnDoc(string charCode);
        bool IsNewRnnDoc(string charCode);
        bool IsDicExists(int code);
        event ShowDictionaryEventHandler ShowDictionaryEvent;
        /// <summary>Shows the dictionary from the value; true when one was chosen.</summary>
        bool ShowDictionary(int code, string value);
        /// <summary>Code of the value chosen last.</summary>
        string ValueNum { get; }
        /// <summary>Text of the value chosen last.</summary>
        string DictionaryDataValue { get; }
        DataTable GetSprShema(int code);
        /// <summary>The value of the column whose field matches the text, under the filter; null when none.</summary>
        string GetDicDataValue(int code, string filter, string field, string text, DataTable schema);
    }
}

namespace MELVILIA.Report.VB6Controls
{
    /// <summary>The text box of an input cell; its clipboard work is called by the report view's menu.</summary>
    public class ScrolledTextBox : System.Windows.Forms.TextBox
    {
        public void Copy_Action() { Copy(); }
        public void Cut_Action() { if (!ReadOnly) Cut(); }
        public void Paste_Action() { if (!ReadOnly) Paste(); }
        public void Undo_Action() { if (!ReadOnly) Undo(); }
    }
}
