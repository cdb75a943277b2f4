/*
 * Builds a form document from an inline .tgr layout plus field definitions and values, then shows
 * it in an editing view on a WinForms form. It types a new value into one field's cell and posts
 * it back, then exports page 1 to PDF and to PNG. Run calls MakeDocument, then ShowAndEdit, then
 * the exports, in that order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using MELVILIA.Designer;
using MELVILIA.Designer.Control;
using MELVILIA.Document;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document.Setter;
using MELVILIA.Report.Convertor;
using MELVILIA.Report.Control;
using MELVILIA.Report.Info;
using MELVILIA.Tgr;
using PropertyInfo = MELVILIA.Document.MetaInfo.PropertyInfo;

namespace Examples
{
    /// <summary>MELVILIA.Report: a small report in a ReportView on a form, a cell edited through its InputControl, a page to PDF and to an image.</summary>
    static class ReportExample
    {
        /// <summary>
        /// The root has no version attribute, so IgrDoc.ReadStream gets "" and sets
        /// TgrVersion.Other. The field names NAME and AMOUNT must match the property infos and
        /// SetValue calls below. Widths are in inches, so label 2 plus field 5 fills the 7-inch
        /// title row.
        /// </summary>
        const string Layout = "<tgr charcode='EXAMPLE'>"
            + "<row height='0.4'><text x='0' w='7' size='14' bold='1' align='Center'>Example report</text></row>"
            + "<row height='0.3'><text x='0' w='2' border='0.01'>Name</text><field name='NAME' x='2' w='5' border='0.01'/></row>"
            + "<row height='0.3'><text x='0' w='2' border='0.01'>Amount</text><field name='AMOUNT' x='2' w='5' border='0.01' digits='2'/></row></tgr>";

        /// <summary>The form: its layout (.tgr), its fields and their values.</summary>
        public static VisualDocument MakeDocument()
        {
            var doc = new VisualDocument(false);
            // ReadStream throws InvalidDataException if the root element is not tgr.
            SetterVisualDocument.SetParam(doc, "report", ReportConvertor.FromTigr(IgrDoc.ReadStream(new MemoryStream(Encoding.UTF8.GetBytes(Layout)))));
            var cls = new ClassInfo(false);
            SetterClassInfo.AddPropertyInfo(cls, new PropertyInfo("NAME", TypeProperty.Str) { IsEditable = EEditableValue.Yes, MaxLength = 40 });
            SetterClassInfo.AddPropertyInfo(cls, new PropertyInfo("AMOUNT", TypeProperty.Num) { IsEditable = EEditableValue.Yes, Digits = 2 });
            SetterVisualDocument.SetParam(doc, "class", cls);
            doc.SetValue("NAME", "First name");
            doc.SetValue("AMOUNT", 12.5);
            return doc;
        }

        /// <summary>Shows the document for editing, types value into the field's cell and saves it.</summary>
        public static ViewVisualDocument ShowAndEdit(Form form, VisualDocument doc, string field, string value)
        {
            var view = new ViewVisualDocument { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            // The form is shown before the document is assigned, and DoEvents lets pending window
            // messages run before a cell is focused.
            form.Show();
            view.VisualDocument = doc;
            view.ViewMode = false;
            view.ViewReport(true);
            Application.DoEvents();
            view.SetCurrentControlFocus(field, null);
            // After SetCurrentControlFocus, the active page's active control is the one for the
            // focused field.
            InputControl input = view.ActivePage.PageActiveCtrl;
            input.SetEditText(value);
            view.PostReportData();
            Application.DoEvents();
            return view;
        }

        public static void Run(string outDir)
        {
            VisualDocument doc = MakeDocument();
            using (var form = new Form { Text = "Example report", Width = 900, Height = 700 })
            {
                ViewVisualDocument view = ShowAndEdit(form, doc, "NAME", "Edited name");
                // Reading NAME back from the document shows whether PostReportData carried the
                // edit into it.
                Console.WriteLine("pages: " + view.Report.AllPageCount + ", NAME after the edit: " + doc.GetStringValue("NAME") + ", AMOUNT: " + doc.GetStringValue("AMOUNT"));
                byte[] pdf = view.PrintPagesToPDF(1, 1);
                File.WriteAllBytes(Path.Combine(outDir, "report.pdf"), pdf);
                // The 1x1 bitmap is passed by ref, so the size printed below is read from whatever
                // ExportPageImage leaves in bmp.
                var bmp = new Bitmap(1, 1);
                view.ExportPageImage(1, ref bmp);
                bmp.Save(Path.Combine(outDir, "report.png"), ImageFormat.Png);
                Console.WriteLine("report.pdf: " + pdf.Length + " bytes, report.png: " + bmp.Width + "x" + bmp.Height);
            }
        }
    }
}
