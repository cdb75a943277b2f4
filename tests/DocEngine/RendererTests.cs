/*
 * Prints a small act end to end. DocumentXml packs an RTF template and the field values into the
 * document XML, Print runs it through PdfCnv.Convert, and PdfTextReader reads each resulting
 * page's text back for the assertions. The template has a page-number header, a heading with the
 * firm name, a date line, a two-column table whose first row is marked as a header row, and a
 * total. Changing the row count gives one-page and two-page output, and the last test draws the
 * same document to images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using Xunit;

namespace Tests.DocEngine
{
    public class RendererTests
    {
        /// <summary>
        /// A4 paper of 11906 by 16838 twips with 1134-twip margins on every side. \trhdr marks the
        /// Name/Qty row as a header row, and the bracketed names are filled from the document's
        /// fields.
        /// </summary>
        const string Rtf = @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Times New Roman;}}\paperw11906\paperh16838\margl1134\margr1134\margt1134\margb1134
{\header \pard\qc [PAGE] / [NUMPAGES]\par}
\pard\qc\b\fs28 \'c0\'ea\'f2 [FIRM_NAME]\b0\fs20\par
\pard\ql \u1044?\u1072?\u1090?\u1072?: [DOCDATE]\par
\trowd\trhdr\clbrdrl\cellx4000\cellx7000\pard\intbl Name\cell Qty\cell\row
\trowd\clbrdrl\cellx4000\cellx7000\pard\intbl [NAME]\cell [QTY]\cell\row
\pard Total [TOTAL]\par}";

        /// <summary>
        /// A partner document as the print job takes it: the card with the form's code and its
        /// template (binary form, LZMA-packed, Base64), and the values as ROWs of the document.
        /// </summary>
        static byte[] DocumentXml(int rows)
        {
            var tab = new PropertyXInfo("TAB1", TypeProperty.Table)
            {
                TableProperties = new List<PropertyInfo> { new PropertyXInfo("NAME", TypeProperty.String), new PropertyXInfo("QTY", TypeProperty.Integer) },
            };
            var cls = new DocumentClass
            {
                Properties = new PropertyInfo[] { new PropertyXInfo("FIRM_NAME", TypeProperty.String), new PropertyXInfo("DOCDATE", TypeProperty.Date), new PropertyXInfo("TOTAL", TypeProperty.Integer), tab },
            };
            // The template is rendered to its binary RTF string against the class, read as ASCII
            // bytes, packed with raw LZMA and Base64-encoded, which is the form the TEMPLATE
            // element holds.
            string tmpl = Convert.ToBase64String(Packed.PackToRawLZMA(Encoding.ASCII.GetBytes(new RTFDocument(cls, Rtf).ToBinaryRTFString())));
            var sb = new StringBuilder("<ZVIT><ORG><CARD><FIELDS><CHARCODE>ACT01</CHARCODE></FIELDS><TEMPLATE>" + tmpl + "</TEMPLATE><DOCUMENT>");
            Action<int, int, string, string> row = (tabNum, line, name, value) =>
                sb.Append("<ROW LINE=\"" + line + "\" TAB=\"" + tabNum + "\" NAME=\"" + name + "\"><VALUE>" + value + "</VALUE></ROW>");
            row(0, 0, "FIRM_NAME", "ТОВ Ромашка");
            row(0, 0, "DOCDATE", "05.03.2024");
            // TOTAL equals the row count, so 80 rows print as Total 80.
            row(0, 0, "TOTAL", rows.ToString());
            for (int i = 0; i < rows; i++)
            {
                row(1, i, "NAME", "Item" + i);
                row(1, i, "QTY", (i * 10).ToString());
            }
            return Encoding.UTF8.GetBytes(sb.Append("</DOCUMENT></CARD></ORG></ZVIT>").ToString());
        }

        /// <summary>The print job's conversion of the document's text (after its signatures are taken off).</summary>
        static List<string> Print(int rows)
        {
            var resp = Edi.Models.PdfCnv.PdfCnv.Convert(null, DocumentXml(rows), null, new List<PtnSignImage>(), false, DocStatusImageKind.Unknown);
            // A nonzero Code fails the test and shows the converter's message.
            Assert.True(resp.Code == 0, resp.Message);
            return PdfTextReader.Pages(resp.Pdf);
        }

        [Fact]
        public void PrintedPdfHoldsTheFieldsAndOneLinePerTableRow()
        {
            List<string> pages = Print(3);
            Assert.Single(pages);
            string text = pages[0];
            Assert.Contains("Акт ТОВ Ромашка", text);
            // DOCDATE is a Date field, so it prints with the month's name.
            Assert.Contains("Дата: 05 березня 2024", text);
            // A row's cells read as one space-separated run because PdfTextReader adds a space
            // after each text operator.
            Assert.Contains("Item0 0", text);
            Assert.Contains("Item2 20", text);
            Assert.Contains("Total 3", text);
            Assert.Contains("1 / 1", text);
            Assert.True(text.IndexOf("Name Qty") < text.IndexOf("Item0"));
        }

        [Fact]
        public void LongTablesBreakPagesRepeatingTheHeaderRowAndNumberThePages()
        {
            List<string> pages = Print(80);
            // 80 rows do not fit on one A4 page. The table spills onto a second page, which
            // repeats the header row and carries the last row, the total and the page number 2 /
            // 2.
            Assert.Equal(2, pages.Count);
            Assert.Contains("Name Qty", pages[1]);
            Assert.Contains("Item79 790", pages[1]);
            Assert.DoesNotContain("Item79", pages[0]);
            Assert.Contains("2 / 2", pages[1]);
            Assert.Contains("Total 80", pages[1]);
        }

        [Fact]
        public void DrawingGivesOneA4ImagePerPage()
        {
            var resp = Edi.Models.PdfCnv.PdfCnv.ConvertToImage(null, DocumentXml(80), null, new List<PtnSignImage>(), false, DocStatusImageKind.Unknown);
            Assert.True(resp.Code == 0, resp.Message);
            Assert.Equal(2, resp.Bmp.Length);
            // 793 by 1122 pixels is A4 at 96 pixels per inch. 11906 twips is 8.27 inches, about
            // 793.7 pixels, and 16838 twips comes to about 1122.5.
            Assert.Equal(793, resp.Bmp[0].Width);
            Assert.Equal(1122, resp.Bmp[0].Height);
        }
    }
}
