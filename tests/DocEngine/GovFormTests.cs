/*
 * Parse wraps a given head and body in a DECLAR document and passes its UTF-8 bytes to
 * GovMakeDoc.ParseXmlDoc, so each test controls only the tags under DECLARHEAD and DECLARBODY.
 * Other cases do three things: read a schema's element list with DFSXsd, load form description
 * text through ZTPDocument, and ask GovMakeDoc and ETtnPrint to print forms that have no template
 * files.
 */
using System.IO;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi.Service.Models.ETtn;
using Xunit;

namespace Tests.DocEngine
{
    /// <summary>Tax forms: their XML read into the form's code and tables, and a form with no form files.</summary>
    public class GovFormTests
    {
        static PtnParseXmlDocResp Parse(string head, string body)
        {
            string xml = "<DECLAR xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><DECLARHEAD>" + head
                + "</DECLARHEAD><DECLARBODY>" + body + "</DECLARBODY></DECLAR>";
            return GovMakeDoc.ParseXmlDoc(new PtnParseXmlDocReq { Body = Encoding.UTF8.GetBytes(xml) });
        }

        /// <summary>
        /// Taxpayer code plus the form's code in three parts. The sub-code and the version are each
        /// padded to two digits, which gives J120103.
        /// </summary>
        const string Head = "<TIN>12345678</TIN><C_DOC>J12</C_DOC><C_DOC_SUB>1</C_DOC_SUB><C_DOC_VER>3</C_DOC_VER>";

        [Fact]
        public void CodeIsPaddedAndBodyRowsGoToTableOne()
        {
            // R01G2 is nil, and the T1 rows skip number 2.
            PtnParseXmlDocResp r = Parse(Head, "<HNAME>ТОВ</HNAME><R01G2 xsi:nil=\"true\"/><T1RXXXXG2 ROWNUM=\"1\">a</T1RXXXXG2><T1RXXXXG2 ROWNUM=\"3\">c</T1RXXXXG2>");
            Assert.Equal(Errors.OK, r.Code);
            Assert.Equal("J120103", r.Doc.CharCode);
            Assert.Equal("12345678", r.Doc.Edrpou);
            var main = r.Doc.Tables[0][0];
            Assert.Equal("ТОВ", main["HNAME"]);
            // A nil element is kept as a key whose value is null.
            Assert.True(main.ContainsKey("R01G2") && main["R01G2"] == null);
            var rows = r.Doc.Tables[1];
            // ROWNUM counts from 1, and each row goes to the index one below its number. ROWNUM 3
            // therefore makes three rows, and the skipped row 2 stays an empty dictionary.
            Assert.Equal(3, rows.Length);
            Assert.Equal("a", rows[0]["T1RXXXXG2"]);
            Assert.Empty(rows[1]);
            Assert.Equal("c", rows[2]["T1RXXXXG2"]);
        }

        [Fact]
        public void MissingCodeOrRowNumberPastTheBodyIsNotADocument()
        {
            // A head without C_DOC_SUB and C_DOC_VER gives no code. A body whose only row is
            // numbered 2, or a row numbered 0, is rejected as well.
            Assert.Equal(Errors.ENoXmlDoc, Parse("<TIN>1</TIN><C_DOC>J12</C_DOC>", "").Code);
            Assert.Equal(Errors.ENoXmlDoc, Parse(Head, "<A ROWNUM=\"2\">x</A>").Code);
            Assert.Equal(Errors.ENoXmlDoc, Parse(Head, "<A ROWNUM=\"0\">x</A>").Code);
        }

        [Fact]
        public void FieldsAfterAnEmptyLinkedDocsDeclarationAreListed()
        {
            // LINKED_DOCS uses the type DGLinkedDocs, which this schema does not declare. The list
            // still continues past it, with T1's child listed right after T1.
            const string xsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"DECLAR\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"DECLARBODY\"><xs:complexType><xs:sequence><xs:element name=\"LINKED_DOCS\" type=\"DGLinkedDocs\"/>"
                + "<xs:element name=\"T1\"><xs:complexType><xs:sequence><xs:element name=\"T1RXXXXG2\" type=\"xs:string\"/></xs:sequence></xs:complexType></xs:element>"
                + "<xs:element name=\"HNAME\" type=\"xs:string\"/></xs:sequence></xs:complexType></xs:element>"
                + "</xs:sequence></xs:complexType></xs:element></xs:schema>";
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xsd)))
                Assert.Equal(new[] { "LINKED_DOCS", "T1", "T1RXXXXG2", "HNAME" }, DFSXsd.GetXSDRekList(ms, "DECLARBODY"));
        }

        [Fact]
        public void FieldDescriptionWithAConstAndNoCommaIsKeptAsItIs()
        {
            var ztp = new ZTPDocument();
            // Code page 1251 text. A field description is cut at its comma, while one without a
            // comma is kept whole even though it holds CONST.
            ztp.LoadDocument(new System.IO.MemoryStream(Encoding.GetEncoding(1251).GetBytes("[HEAD]\r\nR01G1 = A CONST 5\r\nR02G1 = B, CONST 1\r\n")));
            var fields = ztp.SectionItemsDic["HEAD"].SectionFieldsDic;
            Assert.Equal("A CONST 5", fields["R01G1"]);
            Assert.Equal("B", fields["R02G1"]);
        }

        [Fact]
        public void AnFssTemplateWithABlankFirstLineLoads()
        {
            var ztp = new ZTPDocument();
            // LoadTemplateFssDocument is expected to skip the blank line before the first section
            // header.
            ztp.LoadTemplateFssDocument(new MemoryStream(Encoding.GetEncoding(1251).GetBytes("\r\n[HEAD]\r\nR01G1 = A\r\n")));
            Assert.Equal("A", ztp.SectionItemsDic["HEAD"].SectionFieldsDic["R01G1"]);
        }

        [Fact]
        public void FormWithoutItsFilesAnswersTheMissingTemplateError()
        {
            // The form's code is expected in the message. ETtnPrint, given only a MedocBody,
            // answers with the same error.
            PtnPrintResp r = GovMakeDoc.Print("J1201003", new PtnPrintReq(), Encoding.UTF8.GetBytes("<DECLAR/>"), null, null, false, null);
            Assert.Equal(Errors.ETmplNoFile, r.Code);
            Assert.Contains("J1201003", r.Message);
            PtnPrintResp ttn = ETtnPrint.Print(new PtnPrintReq { MedocBody = Encoding.UTF8.GetBytes("<ZVIT/>") });
            Assert.Equal(Errors.ETmplNoFile, ttn.Code);
        }
    }
}
