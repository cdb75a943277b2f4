using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using MELVILIA.DocEngine;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using Xunit;

namespace Tests.DocEngine
{
    public class RendererTests
    {
        /// <summary>Values of a document as they stand, for the main fields or a row of a table.</summary>
        class DocProvider : FormattedValuesProviderBase
        {
            readonly RTFDocument _Doc;
            IDocumentTable _Table;
            IDocumentRow _Row;
            int _Tab, _RowIdx;

            public DocProvider(RTFDocument doc) { _Doc = doc; _Row = doc; }

            public override int TabNum { get { return _Tab; } set { _Tab = value; _Table = value == 0 ? null : _Doc.GetTable("TAB" + value); } }
            public override int RowIndex { get { return _RowIdx; } set { _RowIdx = value; _Row = _Table == null ? (IDocumentRow)_Doc : _Table.GetRow(value); } }
            public override string Guid { get { return null; } }
            public override string CharCode { get { return "TEST"; } }
            public override List<ReportSignerItem> SignerImages { get; set; }
            public override event DataFieldChanged FieldChanged { add { } remove { } }
            PropertyInfo Prop(string n) { return _Table != null ? _Table.GetPropertyByName(n) : _Doc.GetPropertyInfoByName(n); }
            public override int GetTableRowsCount(int t) { return _Doc.GetTableRowCount("TAB" + t); }
            public override bool TryGetValue(string n, out string v, ref Style s) { PropertyInfo p = Prop(n); v = p == null ? "" : _Row.GetStringValue(p); return p != null; }
            public override bool TryGetValueRaw(string n, out string v) { Style s = null; return TryGetValue(n, out v, ref s); }
            public override bool TryGetProp(string n, out SimpleVisualDocument.PropertyInfo pi)
            {
                var p = Prop(n) as PropertyXInfo;
                pi = p == null ? null : new SimpleVisualDocument.PropertyInfo(p, TabNum, false);
                return p != null;
            }
            public override int GetTableIndex(string n) { return _Doc.GetPropertyInfoByName(n) == null && _Doc.GetTable("TAB1").GetPropertyByName(n) != null ? 1 : 0; }
            public override DocumentRowMerge[] GetMerges() { return null; }
            public override void SaveValue(SimpleVisualDocument.PropertyInfo p, object v, bool d) { }
            public override string GetRefBookValue(PropertyXInfo p, string v) { return v; }
            public override void AddTableRow(int t, int b) { }
            public override bool RemoveTableRow(int t, int r) { return true; }
            public override Bitmap GetStatusStamp() { return null; }
            public override Dictionary<string, object> GetRecord(DataTable t, string n, string c) { return null; }
            protected override void InitializeTempStorage() { }
        }

        const string Rtf = @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Times New Roman;}}\paperw11906\paperh16838\margl1134\margr1134\margt1134\margb1134
{\header \pard\qc [PAGE] / [NUMPAGES]\par}
\pard\qc\b\fs28 \'c0\'ea\'f2 [FIRM_NAME]\b0\fs20\par
\pard\ql \u1044?\u1072?\u1090?\u1072?: [DOCDATE]\par
\trowd\trhdr\clbrdrl\cellx4000\cellx7000\pard\intbl Name\cell Qty\cell\row
\trowd\clbrdrl\cellx4000\cellx7000\pard\intbl [NAME]\cell [QTY]\cell\row
\pard Total [TOTAL]\par}";

        static RTFDocument Document(int rows)
        {
            var tab = new PropertyXInfo("TAB1", TypeProperty.Table)
            {
                TableProperties = new List<PropertyInfo> { new PropertyXInfo("NAME", TypeProperty.String), new PropertyXInfo("QTY", TypeProperty.Integer) },
            };
            var cls = new DocumentClass
            {
                Properties = new PropertyInfo[] { new PropertyXInfo("FIRM_NAME", TypeProperty.String), new PropertyXInfo("DOCDATE", TypeProperty.Date), new PropertyXInfo("TOTAL", TypeProperty.Integer), tab },
            };
            var doc = new RTFDocument(cls, Rtf);
            doc.SetValue("FIRM_NAME", "ТОВ Ромашка");
            doc.SetValue("DOCDATE", new DateTime(2024, 3, 5));
            doc.SetValue("TOTAL", (long)rows);
            IDocumentTable t = doc.GetTable("TAB1");
            for (int i = 0; i < rows; i++)
            {
                IDocumentRow r = t.NewRow();
                r.SetValue("NAME", "Item" + i);
                r.SetValue("QTY", (long)(i * 10));
            }
            return doc;
        }

        static Renderer Render(RTFDocument doc, bool pdf)
        {
            var r = new Renderer { GoalIsPDF = pdf, ForPrint = true, ReadOnly = true, DisposeBitmaps = false };
            using (var sr = new StringReader(doc.RTFReport.RTFShema))
                r.LoadTemplate(new DocProvider(doc), sr, -1);
            r.Render();
            r.Draw();
            return r;
        }

        [Fact]
        public void PrintedPdfHoldsTheFieldsAndOneLinePerTableRow()
        {
            List<string> pages;
            using (Renderer r = Render(Document(3), true))
                pages = PdfTextReader.Pages(r.PDFFile);
            Assert.Single(pages);
            string text = pages[0];
            Assert.Contains("Акт ТОВ Ромашка", text);
            Assert.Contains("Дата: 05.03.2024", text);
            Assert.Contains("Item0 0", text);
            Assert.Contains("Item2 20", text);
            Assert.Contains("Total 3", text);
            Assert.Contains("1 / 1", text);
            Assert.True(text.IndexOf("Name Qty") < text.IndexOf("Item0"));
        }

        [Fact]
        public void LongTablesBreakPagesRepeatingTheHeaderRowAndNumberThePages()
        {
            List<string> pages;
            using (Renderer r = Render(Document(80), true))
                pages = PdfTextReader.Pages(r.PDFFile);
            Assert.Equal(2, pages.Count);
            Assert.Contains("Name Qty", pages[1]);
            Assert.Contains("Item79 790", pages[1]);
            Assert.DoesNotContain("Item79", pages[0]);
            Assert.Contains("2 / 2", pages[1]);
            Assert.Contains("Total 80", pages[1]);
        }

        [Fact]
        public void DrawingGivesOneA4BitmapPerPage()
        {
            using (Renderer r = Render(Document(80), false))
            {
                Assert.Equal(2, r.RenderedBitmaps.Length);
                Assert.Equal(793, r.RenderedBitmaps[0].Width);
                Assert.Equal(1122, r.RenderedBitmaps[0].Height);
            }
        }
    }
}
