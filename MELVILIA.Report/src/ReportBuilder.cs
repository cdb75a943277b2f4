using System.Collections.Generic;

namespace MELVILIA.Report.Document.Utilites
{
    /// <summary>Builds the row list of the forms laid out otherwise than row by row (see Report.BuildFirst).</summary>
    internal static class ReportBuilder
    {
        /// <summary>A row of no height or no cells takes no place.</summary>
        public static bool IsHiddenRow(IDocumentReport doc, ReportRow row)
        {
            return row.Height <= 0 || row.Cells.Count == 0;
        }

        /// <summary>
        /// Forms printed one copy per row of their table TAB1: the whole layout once for each row
        /// (at least once), each copy from a new page.
        /// </summary>
        public static List<ReportDataRow> BuildPagedReport(IDocumentReport doc, ReportShema shema, string charCode)
        {
            var res = new List<ReportDataRow>();
            int copies = doc == null ? 1 : System.Math.Max(1, doc.GetTableRowCount("TAB1"));
            for (int k = 0; k < copies; k++)
                foreach (ReportRow rr in shema.Rows)
                    if (!IsHiddenRow(doc, rr))
                        res.Add(new ReportDataRow { RowTemplate = rr, TableRowIndex = rr.Table == "MAIN" ? 0 : k });
            // Each copy starts a new page: the layout's first row opens one.
            if (copies > 1 && res.Count > 0)
                res[0].RowTemplate.StartFromNewPage = true;
            return res;
        }

        /// <summary>
        /// Forms of groups with their details: each run of rows of one table is repeated for every
        /// row of that table; headers and footers of a table (PrintSett 3) are kept apart to be
        /// repeated on each page, the REP_KS row is left out when it is hidden.
        /// </summary>
        public static List<ReportDataRow> BuildGroupDetailReport(IDocumentReport doc, ReportShema shema,
            ref Dictionary<int, List<ReportDataRow>> pageHeaderRows, ref Dictionary<int, List<ReportDataRow>> pageFooterRows,
            bool repKSRowHiden, ReportDataRow repKSFooterPageRow)
        {
            var res = new List<ReportDataRow>();
            int i = 0;
            while (i < shema.Rows.Count)
            {
                ReportRow rr = shema.Rows[i];
                if (IsHiddenRow(doc, rr) || (repKSRowHiden && HasField(rr, "REP_KS")))
                {
                    i++;
                    continue;
                }
                if ((rr.FragmentType == FragRowType.PageHeader || rr.FragmentType == FragRowType.PageFooter) && rr.PrintSett == 3)
                {
                    Dictionary<int, List<ReportDataRow>> d = rr.FragmentType == FragRowType.PageHeader ? pageHeaderRows : pageFooterRows;
                    List<ReportDataRow> l;
                    if (!d.TryGetValue(rr.GrpID, out l))
                        d[rr.GrpID] = l = new List<ReportDataRow>();
                    l.Add(new ReportDataRow { RowTemplate = rr });
                    i++;
                    continue;
                }
                // The run of data rows of one table.
                int end = i;
                while (end + 1 < shema.Rows.Count && shema.Rows[end + 1].Table == rr.Table && shema.Rows[end + 1].FragmentType == FragRowType.Data)
                    end++;
                int count = rr.Table == "MAIN" || doc == null ? 1 : System.Math.Max(1, doc.GetTableRowCount(rr.Table));
                for (int t = 0; t < count; t++)
                    for (int r = i; r <= end; r++)
                        if (!IsHiddenRow(doc, shema.Rows[r]))
                            res.Add(new ReportDataRow { RowTemplate = shema.Rows[r], TableRowIndex = t });
                i = end + 1;
            }
            return res;
        }

        static bool HasField(ReportRow rr, string name)
        {
            foreach (ReportCell c in rr.Cells)
                if ((c as ReportDBCell)?.FieldName == name)
                    return true;
            return false;
        }
    }
}
