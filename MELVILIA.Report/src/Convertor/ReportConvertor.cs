/*
 * Builds a ReportShema from the layout element of an IgrDoc. Page size and margins come from the
 * root, then each row element becomes a ReportRow whose text and field cells keep document order.
 * Attributes are read through Num and Str, so a missing or unparsable number takes its default.
 * The kind and align names are given to Enum.Parse and must name a value of their enum.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml;
using MELVILIA.Tgr;

namespace MELVILIA.Report.Convertor
{
    /// <summary>Makes a report layout of a form's .tgr layout.</summary>
    public static class ReportConvertor
    {
        /// <summary>
        /// Page size and margins from the root's attributes (A4 and the default margins when
        /// absent); each &lt;row&gt; (height, table, kind, grp, printsett, fixed, keepprev, newpage)
        /// becomes a row, each &lt;text&gt; a text cell and each &lt;field&gt; (name, table, digits,
        /// sum, split, numstr) a field's cell; cells take x, w, border, align, font, size, bold.
        /// </summary>
        public static ReportShema FromTigr(IgrDoc igr)
        {
            XmlElement root = igr.Layout;
            var shema = new ReportShema();
            // The defaults are A4 in inches, 8.27 by 11.69, with 0.4 margins on each side.
            shema.DefPageSize = new SizeF(Num(root, "width", 8.27f), Num(root, "height", 11.69f));
            shema.Margin = new ReportMargin
            {
                Left = Num(root, "left", 0.4f), Right = Num(root, "right", 0.4f), Top = Num(root, "top", 0.4f), Bottom = Num(root, "bottom", 0.4f),
            };
            // GetAttribute gives an empty string when charcode is absent.
            shema.CharCode = root.GetAttribute("charcode");
            foreach (XmlElement r in root.SelectNodes("row"))
            {
                // Flags are numbers: any non-zero value sets them, while a word such as "true"
                // fails to parse and counts as 0. grp and printsett are truncated, so "2.7" gives
                // 2. kind is matched ignoring case, and an unknown name makes Enum.Parse throw.
                var row = new ReportRow
                {
                    Height = Num(r, "height", 0.2f),
                    Table = Str(r, "table", "MAIN"),
                    FixedHeight = Num(r, "fixed", 0) != 0,
                    KeepPrevious = Num(r, "keepprev", 0) != 0,
                    StartFromNewPage = Num(r, "newpage", 0) != 0,
                    GrpID = (int)Num(r, "grp", 0),
                    PrintSett = (int)Num(r, "printsett", 0),
                    FragmentType = (FragRowType)Enum.Parse(typeof(FragRowType), Str(r, "kind", "Data"), true),
                };
                // Only element children are taken, through OfType below; elements other than field
                // and text are skipped.
                foreach (XmlElement c in r.ChildNodes.OfType())
                {
                    ReportCell cell;
                    // A field cell takes the row's table unless it names its own. digits is -1
                    // when the attribute is absent.
                    if (c.Name == "field")
                        cell = new ReportDBCell
                        {
                            FieldName = c.GetAttribute("name"),
                            Table = Str(c, "table", row.Table),
                            Digits = (int)Num(c, "digits", -1),
                            IsSummary = Num(c, "sum", 0) != 0,
                            SplitToCells = (int)Num(c, "split", 0),
                            IsNumStr = Num(c, "numstr", 0) != 0,
                        };
                    else if (c.Name == "text")
                        cell = new ReportTextCell { Text = c.InnerText, VerticalDirection = Num(c, "vertical", 0) != 0 };
                    else
                        continue;
                    // x defaults to 0 and w to 1.
                    cell.OffsetX = Num(c, "x", 0);
                    cell.Width = Num(c, "w", 1);
                    // Cells always take the row's height.
                    cell.Height = row.Height;
                    float border = Num(c, "border", 0);
                    // One border width goes to all four sides.
                    cell.BorderLeftWidth = cell.BorderRigthWidth = cell.BorderTopWidth = cell.BorderBottomWidth = border;
                    cell.Alignment = (StringAlignment)Enum.Parse(typeof(StringAlignment), Str(c, "align", "Near"), true);
                    // Font size is in points, and the default is Arial 8 regular.
                    cell.SetFontData(Str(c, "font", "Arial"), Num(c, "size", 8), Num(c, "bold", 0) != 0 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                    row.Cells.Add(cell);
                }
                shema.Rows.Add(row);
            }
            return shema;
        }

        /// <summary>
        /// Yields only XmlElement nodes, skipping text, comment and whitespace nodes.
        /// </summary>
        static System.Collections.Generic.IEnumerable<XmlElement> OfType(this XmlNodeList nodes)
        {
            foreach (XmlNode n in nodes)
                if (n is XmlElement)
                    yield return (XmlElement)n;
        }

        /// <summary>
        /// An attribute that is present but empty returns the empty string, not def.
        /// </summary>
        static string Str(XmlElement e, string name, string def)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : def;
        }

        /// <summary>
        /// Parses with the invariant culture, so the decimal separator is always '.'. A missing
        /// attribute reads as empty, fails to parse and gives def.
        /// </summary>
        static float Num(XmlElement e, string name, float def)
        {
            float v;
            return float.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
