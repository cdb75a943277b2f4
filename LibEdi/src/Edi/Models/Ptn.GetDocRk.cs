/*
 * Describes the fields of a document template for a given char code. Codes with certain prefixes
 * go straight to GovMakeDoc.GetDocRk. Every other code fetches a template through GetTmpl, loads
 * it into a PRtfDoc and reports its fields as a list of tables. Table 0, "MAIN", holds the
 * document's top-level properties, and each table-typed property adds one more table numbered from
 * its name. Unless AllFields is set, the field list taken from the template's RTF schema is passed
 * along to filter the fields.
 */
using System;
using System.Collections.Generic;
using Edi.Models.Xchg;
using LibEdi;
using Edi.Models.PdfCnv;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document.Data;
using MELVILIA.Document.Table;
using static Edi.Models.PDFExport;

namespace Edi.Models
{
    public partial class PtnImpl
    {
        //-------------------------------------------------------------------
        public static PtnGetDocRkResp GetDocRk(MeCallCtx mc, PtnGetDocRkReq req)
        {
            PtnGetDocRkResp resp = new PtnGetDocRkResp();

            // Codes beginning J12/F12, J13/F13, J14/F14, J02104/F02104, J02103 or J02109 skip the
            // template path; for example a code starting "J1201" goes to GovMakeDoc. A null
            // CharCode throws NullReferenceException here.
            if( req.CharCode.StartsWith("J12") || req.CharCode.StartsWith("F12") ||
                req.CharCode.StartsWith("J13") || req.CharCode.StartsWith("F13") ||
                req.CharCode.StartsWith("J14") || req.CharCode.StartsWith("F14") ||

                req.CharCode.StartsWith("J02104") || req.CharCode.StartsWith("F02104") ||
                req.CharCode.StartsWith("J02103") || req.CharCode.StartsWith("J02109")
                )
            {
                resp = GovMakeDoc.GetDocRk(req);
                return resp;
            }

            TmplReq req_tmpl = new TmplReq();
            req_tmpl.TmplCode = req.CharCode;
            req_tmpl.TmplOwnerCode = req.TmplOwnerCode;
            req_tmpl.TmplVersion = req.TmplVersion;
            TmplResp resp_tmpl = GetTmpl(mc, req_tmpl);
            if (resp_tmpl.Code != 0)
            {
                resp.Code = resp_tmpl.Code;
                resp.Message = resp_tmpl.Message;
                return resp;
            }
            PRtfDoc doc = new PRtfDoc();
            doc.LoadTemplateFromTmpl(resp_tmpl);
            List<string> allowed_fields;
            // With AllFields, LoadTabProperties receives null in place of the list read from the
            // RTF schema.
            if (req.AllFields)
            {
                allowed_fields = null;
            }
            else
            { 
                allowed_fields = GetFieldsFromRtf(doc.Doc.RTFReport.RTFShema);
            }
            resp.CharCode = doc.CharCode;
            resp.TmplOwnerCode = doc.TmplOwnerCode;
            resp.TmplVersion = doc.TmplVersion;
            resp.Description = doc.DocName;
            resp.Signers = resp_tmpl.Signers;
            resp.AutoEdition = resp_tmpl.AutoEdition;
            resp.ForbidEdition = resp_tmpl.ForbidEdition;
            resp.Tables = new List<RtfDocTableDesc>();
            // The MAIN entry is always added first with Num 0, before any table property is
            // examined.
            RtfDocTableDesc tab_desc = new RtfDocTableDesc();
            tab_desc.Num = 0;
            tab_desc.Name = "MAIN";
            tab_desc.Description = "";
            tab_desc.Fields = new List<RtfDocFieldDesc>();
            LoadTabProperties(doc.Doc.Properties, tab_desc, allowed_fields);
            resp.Tables.Add(tab_desc);
            foreach (PropertyXInfo property in doc.Doc.Properties)
            {
                if (property.Type == TypeProperty.Table)
                {
                    // The table is fetched before the 9000 check, so even a skipped table is
                    // looked up.
                    IDocumentTable tbl = doc.Doc.GetTable(property.Name);
                    tab_desc = new RtfDocTableDesc();
                    // The number is whatever follows the first three characters of the name, e.g.
                    // a name "TAB12" gives 12. A name whose tail is not an integer makes
                    // Int32.Parse throw, and that exception is not caught here.
                    tab_desc.Num = Int32.Parse(property.Name.Substring(3));
                    // Table number 9000 is never listed in the response.
                    if (tab_desc.Num == 9000)
                        continue;
                    tab_desc.Name = property.Name;
                    tab_desc.Description = property.Description;
                    tab_desc.Fields = new List<RtfDocFieldDesc>();
                    LoadTabProperties(tbl.Properties, tab_desc, allowed_fields);
                    resp.Tables.Add(tab_desc);
                }
            }
            resp.Route = resp_tmpl.Route;
            resp.IsMultisided = resp_tmpl.IsMultisided;
            // A template without a sides count is reported as 0.
            resp.SidesCount = resp_tmpl.SidesCount ?? 0;
            return resp;
        }
        //-------------------------------------------------------------------

    }
}
