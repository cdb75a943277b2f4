/*
 * Builds a one-row report whose NAME field is editable, shows it in a view on a live form, and
 * checks that text typed into the view's active input reaches the document, a PDF of the page and
 * an exported page image. The printed text is read back by piping the PDF through the external
 * pdftotext tool, so that tool has to be on the path.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MELVILIA.Designer;
using MELVILIA.Designer.Control;
using MELVILIA.Document;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document.Setter;
using MELVILIA.Report.Convertor;
using MELVILIA.Report.Info;
using MELVILIA.Tgr;
using Tests.EdiCfg;
using Xunit;
using PropertyInfo = MELVILIA.Document.MetaInfo.PropertyInfo;

namespace Tests.Libraries
{
    /// <summary>MELVILIA.Report: a report shown in a ReportView on a form, edited through its InputControl, printed.</summary>
    public class ReportViewTests
    {
        // The page's text as poppler's pdftotext reads it.
        static string PdfText(byte[] pdf)
        {
            // The "- -" arguments make pdftotext read the PDF from standard input and write its
            // text to standard output, so no temporary files are needed.
            var psi = new ProcessStartInfo("pdftotext", "- -") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                p.StandardInput.BaseStream.Write(pdf, 0, pdf.Length);
                // Closing standard input ends the data; without it pdftotext would keep waiting
                // and ReadToEnd would not return.
                p.StandardInput.Close();
                return p.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void CellEditedOnTheFormGoesToTheDocumentAndItsPrintedPage()
        {
            // On the forms' thread (Mono posts to the first thread that made a control).
            Ui.Run(() =>
            {
                var doc = new VisualDocument(false);
                string tgr = "<tgr><row height='0.3'><text w='2'>Name</text><field name='NAME' x='2' w='4'/></row></tgr>";
                // The inline tgr layout has a label cell two units wide and a field named NAME at
                // x 2, and that name must match the property added to the class below.
                SetterVisualDocument.SetParam(doc, "report", ReportConvertor.FromTigr(IgrDoc.ReadStream(new MemoryStream(Encoding.UTF8.GetBytes(tgr)))));
                var cls = new ClassInfo(false);
                // Marks NAME as editable with a limit of 40 characters.
                SetterClassInfo.AddPropertyInfo(cls, new PropertyInfo("NAME", TypeProperty.Str) { IsEditable = EEditableValue.Yes, MaxLength = 40 });
                SetterVisualDocument.SetParam(doc, "class", cls);
                doc.SetValue("NAME", "Old");
                using (var form = new Form())
                {
                    var view = new ViewVisualDocument { Dock = DockStyle.Fill };
                    form.Controls.Add(view);
                    form.Show();
                    view.VisualDocument = doc;
                    view.ViewMode = false;
                    view.ViewReport(true);
                    view.SetCurrentControlFocus("NAME", null);
                    // The focused field's input is taken from the active page, and it starts with
                    // the document's value.
                    var input = view.ActivePage.PageActiveCtrl;
                    Assert.Equal("Old", input.ControllText);
                    input.SetEditText("New name");
                    // PostReportData copies the edited text back into the document, so the
                    // document's value is checked only after this call.
                    view.PostReportData();
                    Assert.Equal("New name", doc.GetStringValue("NAME"));

                    Assert.Contains("New name", PdfText(view.PrintPagesToPDF(1, 1)));
                    // A range past the last page gives no document.
                    Assert.Empty(view.PrintPagesToPDF(2, 2));
                    var bmp = new Bitmap(1, 1);
                    view.ExportPageImage(1, ref bmp);
                    // ExportPageImage replaces the 1x1 bitmap passed by ref, and the check expects
                    // a portrait page more than 500 pixels wide.
                    Assert.True(bmp.Height > bmp.Width && bmp.Width > 500);
                }
            });
        }
    }
}
