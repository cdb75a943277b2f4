/*
 * Runs the service's document jobs end to end through its HTTP routes. The fixture signs an RTF
 * act template and publishes it in an exchange container, places a waybill form and a tax form on
 * the form site, then starts the template server by reflection and hands its resolver to PtnImpl;
 * Dispose undoes this in reverse. Each test makes a document from the template or a form with
 * fixed header and table values. It then parses, prints, draws or converts that document and
 * checks the values that come back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Assembly = System.Reflection.Assembly;
using System.Text;
using Edi.Models;
using MELVILIA.Document;
using MELVILIA.Document.EDI;
using MELVILIA.Document.MetaInfo;
using Newtonsoft.Json.Linq;
using Tests.Crypto;
using Tests.DocEngine;
using Tests.Partners;
using Xunit;

namespace Tests.Documents
{
    /// <summary>
    /// The service with the document-exchange stand-in, an act template (form ACT01, set up for
    /// the ECOM document INVOICE) published there by its owner 12345678, the waybill form T0100102
    /// on the form site, and both taken up as the service's start does it (MeRtfTmplServer, the
    /// template resolver, the tax forms).
    /// </summary>
    public sealed class DocumentJobsFixture : IDisposable
    {
        public const string Owner = "12345678";
        public readonly PartnerJobsFixture P = new PartnerJobsFixture();
        static readonly Type TmplServer = Assembly.Load("Edi").GetType("Edi.MeRtfTmplServer", true);

        /// <summary>
        /// Each bracketed name is replaced by the document property of that name, and the table row
        /// is printed once per TAB1 line. The paper size, 11906 by 16838 twips, is A4, which
        /// AssertA4Page checks later.
        /// </summary>
        const string Rtf = @"{\rtf1\ansi\ansicpg1251{\fonttbl{\f0 Times New Roman;}}\paperw11906\paperh16838\margl1134\margr1134\margt1134\margb1134
\pard\qc\b\fs28 Act [DOCNUM] [FIRM_NAME]\b0\fs20\par
\trowd\clbrdrl\cellx4000\cellx7000\pard\intbl [NAME]\cell [QTY]\cell\row
\pard Total [TOTAL]\par}";

        public DocumentJobsFixture()
        {
            // TAB1 is the table property whose NAME and QTY columns fill the RTF table row. The
            // class also declares the header properties that the placeholders name.
            var tab = new PropertyXInfo("TAB1", TypeProperty.Table)
            {
                TableProperties = new List<PropertyInfo> { new PropertyXInfo("NAME", TypeProperty.String), new PropertyXInfo("QTY", TypeProperty.Integer) },
            };
            var cls = new DocumentClass
            {
                Properties = new PropertyInfo[] { new PropertyXInfo("DOCNUM", TypeProperty.String), new PropertyXInfo("FIRM_NAME", TypeProperty.String), new PropertyXInfo("TOTAL", TypeProperty.Integer), tab },
            };
            var tmpl = new RTFDocument(cls, Rtf) { EDITransform = new EDITransform() };
            // Under the ECOM provider the template maps to an INVOICE document: NUMBER and BUYER
            // go to the header properties, and each LINE element to a TAB1 row. The round-trip
            // test uses this mapping in both directions.
            tmpl.EDITransform.ProviderDoc["ECOM"] = new EDITransformDoc
            {
                Name = "INVOICE",
                Fields = { ["NUMBER"] = "DOCNUM", ["BUYER"] = "FIRM_NAME" },
                Tables = { ["TAB1"] = "LINE" },
            };
            // The template's binary RTF string is signed with the partner fixture's first key and
            // certificate. Zero is success, and body is the signed data that goes into the
            // container.
            Assert.Equal(0, LibEdi.UniCryptWrapper.MakeSign(Encoding.ASCII.GetBytes(tmpl.ToBinaryRTFString()), out var body, P.Keys.Key1, null, P.Keys.Cert1, CryptoFixture.Password));
            // An exchange container of one template item (Edi.Models.EdiMessage).
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Each string is written as its UTF-8 byte length followed by the bytes.
            Action<string> str = s => { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); };
            // After the header come 1, the item type, 3 for the three name–value pairs that
            // follow, and last the signed body preceded by its length.
            w.Write(Encoding.ASCII.GetBytes("MEDOC_XCHG\0"));
            w.Write(1);
            w.Write((int)EdiMsgItemType.TEMPLATE);
            w.Write(3);
            str("P_GLOBAL_ID"); str(Guid.NewGuid().ToString());
            str("CHARCODE"); str("ACT01");
            str("GB_NAME"); str("Акт");
            w.Write(body.Length);
            w.Write(body);
            // Result 0 is asserted here, so a failed publish stops the fixture instead of failing
            // each test later.
            Assert.Equal(0, (int)P.Svc.Call("/ws/sdopublishglobaltemplate", new { EdiMessage = ms.ToArray() })["Result"]);
            // The waybill form (fields, and the printed layout of its stand-in format) on the form site.
            P.Svc.Give("TMPL/T0100102.xfld", "<class xsdname=\"T0100102\"><table tabnum=\"0\"><field name=\"PNUM\" /><field name=\"N3\" /></table>"
                + "<table tabnum=\"1\"><field name=\"TAB1_A81\" /><field name=\"TAB1_A10\" type=\"FLOAT\" /></table><table tabnum=\"2\"><field name=\"TAB2_VAL\" /></table><table tabnum=\"3\"><field name=\"TAB3_TEXT\" /></table></class>");
            // The layout rows place text and fields by column, and the row with table TAB1 repeats
            // for each cargo line. The waybill test reads these values back in that order from the
            // PDF.
            P.Svc.Give("TMPL/T0100102.tgr", "<tgr><row><text w=\"1\">TTN</text><field name=\"PNUM\" x=\"1\" /><field name=\"N3\" x=\"2\" /></row>"
                + "<row table=\"TAB1\"><field name=\"TAB1_A81\" w=\"2\" /><field name=\"TAB1_A10\" x=\"2\" /></row></tgr>");
            // A tax form, printed by the partner print with its status stamps.
            P.Svc.Give("TMPL/J1201010.xfld", "<class xsdname=\"J1201010\"><table tabnum=\"0\"><field name=\"HNAME\" /></table></class>");
            P.Svc.Give("TMPL/J1201010.tgr", "<tgr><row><text w=\"1\">DECLAR</text><field name=\"HNAME\" x=\"1\" /></row></tgr>");
            P.Svc.Give("TMPL/J1201010.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"DECLAR\" /></xs:schema>");
            P.Svc.Give("TMPL/J1201010.ztp", "");

            // The waybill jobs lay their forms out in Windows Forms controls on the service's
            // threads: the settings program's tests' UI thread makes the process's first control.
            Tests.EdiCfg.Ui.Run(() => new System.Windows.Forms.Control().CreateControl());

            // The order matters: the server starts and loads its templates, and only then does
            // PtnImpl take the resolver from it.
            TmplServer.GetMethod("Start").Invoke(null, null);
            TmplServer.GetMethod("ForceLoadTemplates").Invoke(null, null);
            PtnImpl.TmplResolver = (Edi.Models.Xchg.ITmplResolver)TmplServer.GetMethod("GetTmplResolver").Invoke(null, null);
        }

        public void Dispose()
        {
            // Undoes the constructor in reverse: the server stops, PtnImpl drops the resolver,
            // both forms leave GovMakeDoc.Forms, and the partner fixture goes last.
            TmplServer.GetMethod("Stop").Invoke(null, null);
            PtnImpl.TmplResolver = null;
            GovMakeDoc.Forms.Remove("T0100102");
            GovMakeDoc.Forms.Remove("J1201010");
            P.Dispose();
        }
    }

    /// <summary>The document jobs through the running service, as a client asks them.</summary>
    public class DocumentJobsTests : IClassFixture<DocumentJobsFixture>
    {
        const int OK = 0;
        readonly DocumentJobsFixture f;

        public DocumentJobsTests(DocumentJobsFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Every route answers with a Code; anything but OK fails the test and reports the route
        /// with the service's Message.
        /// </summary>
        JObject Call(string route, object req)
        {
            var r = f.P.Svc.Call(route, req);
            Assert.True((int)r["Code"] == OK, route + ": " + (string)r["Message"]);
            return r;
        }

        /// <summary>
        /// Table 0 holds the single header row and table 1 the TAB1 rows. The keys are the
        /// template's property names, and the values are what AssertPrinted looks for.
        /// </summary>
        static Dictionary<int, Dictionary<string, string>[]> Tables()
        {
            return new Dictionary<int, Dictionary<string, string>[]>
            {
                [0] = new[] { new Dictionary<string, string> { ["DOCNUM"] = "A-17", ["FIRM_NAME"] = "ТОВ Ромашка", ["TOTAL"] = "30" } },
                [1] = new[] { new Dictionary<string, string> { ["NAME"] = "Цукор", ["QTY"] = "10" }, new Dictionary<string, string> { ["NAME"] = "Сіль", ["QTY"] = "20" } },
            };
        }

        byte[] Made()
        {
            // The template owner and the company making the document share one code here, and only
            // Body is read from the answer.
            var made = Call("/ptn/makexmldoc", new { CharCode = "ACT01", TmplOwnerCode = DocumentJobsFixture.Owner, Edrpou = DocumentJobsFixture.Owner, DocId = "D1", Tables = Tables(), NoPdf = 1 });
            return (byte[])made["Body"];
        }

        static void AssertPrinted(byte[] pdf)
        {
            // Each check looks for a placeholder replaced by its value: the header line, both
            // table rows with their cells side by side, and the total.
            string text = string.Join("\n", PdfTextReader.Pages(pdf));
            Assert.Contains("Act A-17 ТОВ Ромашка", text);
            Assert.Contains("Цукор 10", text);
            Assert.Contains("Сіль 20", text);
            Assert.Contains("Total 30", text);
        }

        /// <summary>The first image is of a page of A4 proportions.</summary>
        static void AssertA4Page(JToken images)
        {
            // A4 is 297 by 210 mm, a ratio near 1.414; the range leaves room for rounding of the
            // image size.
            using (var bmp = new Bitmap(new MemoryStream((byte[])images[0])))
                Assert.InRange(bmp.Height / (double)bmp.Width, 1.37, 1.45);
        }

        [Fact]
        public void DocumentMadeFromTheTemplate_ParsesBack_PrintsAndDraws()
        {
            byte[] body = Made();
            var doc = Call("/ptn/parsexmldoc", new { Body = body })["Doc"];
            Assert.Equal("ACT01", (string)doc["CharCode"]);
            Assert.Equal("D1", (string)doc["DocId"]);
            Assert.Equal("ТОВ Ромашка", (string)doc["Tables"]["0"][0]["FIRM_NAME"]);
            Assert.Equal("Сіль", (string)doc["Tables"]["1"][1]["NAME"]);

            AssertPrinted((byte[])Call("/ptn/print", new { MedocBody = body })["Pdf"]);
            AssertA4Page(Call("/ptn/draw", new { MedocBody = body })["Images"]);
        }

        [Fact]
        public void RouteRowsNumberedFromOne_ParseIntoTheRoute()
        {
            var x = new System.Xml.XmlDocument();
            x.Load(new MemoryStream(Made()));
            var document = x.SelectSingleNode("//ZVIT/ORG/CARD/DOCUMENT");
            // Two route rows, numbered from 1, are added for the owner and a second code; the
            // parsed Route keeps them in line order.
            foreach (var side in new[] { new[] { "1", DocumentJobsFixture.Owner }, new[] { "2", "87654321" } })
            {
                var row = x.CreateElement("ROW");
                row.SetAttribute("LINE", side[0]);
                row.SetAttribute("TAB", "9000");
                row.SetAttribute("NAME", "DOCROUTE_EDRPOU");
                row.AppendChild(x.CreateElement("VALUE")).InnerText = side[1];
                document.AppendChild(row);
            }
            var ms = new MemoryStream();
            x.Save(ms);
            var route = (JArray)Call("/ptn/parsexmldoc", new { Body = ms.ToArray() })["Doc"]["Route"];
            Assert.Equal(2, route.Count);
            Assert.Equal(DocumentJobsFixture.Owner, (string)route[0]["Edrpou"]);
            Assert.Equal("87654321", (string)route[1]["Edrpou"]);
        }

        [Fact]
        public void AttachmentsArePrintedAndDrawnBesideTheDocument()
        {
            var req = new
            {
                MedocBody = Made(),
                AttachmentBody = new[]
                {
                    new PtnDocFile { FileName = "note.txt", Body = Encoding.UTF8.GetBytes("Оплата до п'ятниці") },
                    new PtnDocFile { FileName = "data.xml", Body = Encoding.UTF8.GetBytes("<a/>") },
                },
            };
            var printed = Call("/ptn/printatt", req);
            AssertPrinted((byte[])printed["Pdf"]);
            // A file of a kind that has no printed form is left out.
            var att = (JArray)printed["AttachmentBody"];
            Assert.Single(att);
            Assert.Equal("note.txt", (string)att[0]["FileName"]);
            // The text attachment becomes a PDF of its own whose first page holds its text.
            Assert.Contains("Оплата до п'ятниці", PdfTextReader.Pages((byte[])att[0]["Body"])[0]);

            var drawn = Call("/ptn/drawatt", req);
            AssertA4Page(drawn["Images"]);
            // Drawing keeps the same single attachment and gives it page images of A4 proportions.
            Assert.Single((JArray)drawn["AttachmentBody"]);
            AssertA4Page(drawn["AttachmentBody"][0]["Images"]);
        }

        [Fact]
        public void WaybillPrintsItsValuesAndDraws_TaxFormPrintsWithItsStamps()
        {
            var head = new Dictionary<string, string> { ["HFILL"] = "2025-03-04", ["HNUM"] = "TTN-7", ["HTIN"] = DocumentJobsFixture.Owner, ["R01G2S"] = "AA1234BB", ["R02G11S"] = "87654321", ["R02G21S"] = "44444444" };
            var cargo = new[] { new Dictionary<string, string> { ["T1RXXXXG81S"] = "Цукор", ["T1RXXXXG10"] = "10" }, new Dictionary<string, string> { ["T1RXXXXG81S"] = "Сіль", ["T1RXXXXG10"] = "4" } };
            // Table 0 is the waybill header and table 1 its cargo lines.
            var body = (byte[])Call("/ettn/makexmldoc", new { Tables = new Dictionary<int, object> { [0] = new[] { head }, [1] = cargo } })["Body"];
            // The form's layout prints through the report engine (one glyph a time): poppler reads it.
            var pdf = Path.Combine(ProcessRun.NewFolder(), "ttn.pdf");
            File.WriteAllBytes(pdf, (byte[])Call("/ettn/print", new { MedocBody = body })["Pdf"]);
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", pdf + " -") { UseShellExecute = false, RedirectStandardOutput = true });
            // All whitespace is collapsed to single spaces, so values laid out in separate cells
            // read as one line. The cargo quantities 10 and 4 print as 10.00 and 4.00.
            string text = System.Text.RegularExpressions.Regex.Replace(run.StandardOutput.ReadToEnd(), @"\s+", " ");
            Assert.Contains("TTN TTN-7 AA1234BB Цукор 10.00 Сіль 4.00", text);
            AssertA4Page(Call("/ettn/draw", new { MedocBody = body })["Images"]);

            // A tax form prints through the same engine with the status stamps asked for.
            var declar = Encoding.UTF8.GetBytes("<DECLAR><DECLARHEAD><TIN>" + DocumentJobsFixture.Owner + "</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>10</C_DOC_VER><PERIOD_MONTH>1</PERIOD_MONTH><PERIOD_YEAR>2025</PERIOD_YEAR><PERIOD_TYPE>1</PERIOD_TYPE></DECLARHEAD><DECLARBODY><HNAME>ТОВ Ромашка</HNAME></DECLARBODY></DECLAR>");
            // With two status stamps requested, only the %PDF header of the result is checked.
            var stamped = (byte[])Call("/ptn/print", new { MedocBody = declar, StatusImageArr = new[] { DocStatusImageKind.GovAccepted, DocStatusImageKind.PtnDelivered } })["Pdf"];
            Assert.Equal("%PDF", Encoding.ASCII.GetString(stamped, 0, 4));
        }

        [Fact]
        public void EcomDocument_RoundTripsThroughTheTemplatesTransform()
        {
            var ecom = Call("/ptn/convertxmltoecom", new { Body = Made() });
            Assert.Equal("ACT01", (string)ecom["CharCode"]);
            var x = new System.Xml.XmlDocument();
            x.Load(new MemoryStream((byte[])ecom["Body"]));
            // The transform gives NUMBER from DOCNUM and one LINE per TAB1 row, two here.
            Assert.Equal("A-17", x.SelectSingleNode("/INVOICE/NUMBER").InnerText);
            Assert.Equal(2, x.SelectNodes("/INVOICE/LINE").Count);

            // Only NUMBER changes; every other value must survive the trip back unchanged.
            x.SelectSingleNode("/INVOICE/NUMBER").InnerText = "B-2";
            var back = Call("/ptn/makexmldocfromecom", new { Body = Encoding.UTF8.GetBytes(x.OuterXml), CharCode = "ACT01", TmplOwnerCode = DocumentJobsFixture.Owner, Edrpou = DocumentJobsFixture.Owner });
            var doc = Call("/ptn/parsexmldoc", new { Body = (byte[])back["Body"] })["Doc"];
            Assert.Equal("B-2", (string)doc["Tables"]["0"][0]["DOCNUM"]);
            Assert.Equal("ТОВ Ромашка", (string)doc["Tables"]["0"][0]["FIRM_NAME"]);
            Assert.Equal("Цукор", (string)doc["Tables"]["1"][0]["NAME"]);
            Assert.Contains("Act B-2", PdfTextReader.Pages((byte[])back["Pdf"])[0]);
        }
    }
}
