/*
 * Pages opens the PDF for import. For each page it maps every font resource name to that font's
 * ToUnicode table, then walks the page's content. Walk tracks the font chosen by the last Tf and
 * decodes each shown string through Decode with that font's map. ToUnicode reads the bfchar and
 * bfrange entries of the CMap, and Utf16 turns the hex of single mappings into text. Every
 * text-showing operator appends a trailing space, so neighbouring table cells come out as words
 * separated by spaces.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Tests.DocEngine
{
    /// <summary>Reads the text of a PDF's pages back: glyph codes through each font's ToUnicode map.</summary>
    static class PdfTextReader
    {
        public static List<string> Pages(byte[] pdf)
        {
            var res = new List<string>();
            using (var ms = new MemoryStream(pdf))
            {
                PdfDocument doc = PdfReader.Open(ms, PdfDocumentOpenMode.Import);
                foreach (PdfPage page in doc.Pages)
                {
                    // Keyed by the font's resource name, which Tf operands refer to. A font
                    // without a readable ToUnicode stream maps to null.
                    var maps = new Dictionary<string, Dictionary<int, string>>();
                    PdfDictionary fonts = page.Resources.Elements.GetDictionary("/Font");
                    if (fonts != null)
                        foreach (string key in fonts.Elements.Keys)
                            maps[key] = ToUnicode(fonts.Elements.GetDictionary(key));
                    var sb = new StringBuilder();
                    Walk(ContentReader.ReadContent(page), maps, null, sb);
                    res.Add(sb.ToString());
                }
            }
            return res;
        }

        static void Walk(CSequence seq, Dictionary<string, Dictionary<int, string>> maps, Dictionary<int, string> font, StringBuilder sb)
        {
            foreach (CObject o in seq)
            {
                if (o is COperator op)
                {
                    // A Tf that names no known font sets font to null, and the strings after it
                    // pass through raw.
                    if (op.Name == "Tf" && op.Operands.Count > 0 && op.Operands[0] is CName n)
                        maps.TryGetValue(n.Name, out font);
                    else if ((op.Name == "Tj" || op.Name == "TJ") && op.Operands.Count > 0)
                    {
                        // TJ takes an array in which only the strings are printed and its numeric
                        // spacing entries are skipped. Tj prints the strings among its operands.
                        foreach (CObject a in op.Operands[0] is CArray arr ? (IEnumerable<CObject>)arr : op.Operands)
                            if (a is CString s)
                                sb.Append(Decode(s.Value, font));
                        // One space after each operator keeps separate runs, such as table cells,
                        // apart in the text.
                        sb.Append(' ');
                    }
                }
                else if (o is CSequence inner)
                    Walk(inner, maps, font, sb);
            }
        }

        static string Decode(string raw, Dictionary<int, string> map)
        {
            if (map == null)
                return raw;
            var sb = new StringBuilder();
            // Each glyph code is two bytes, high byte first; the chars 0x00 and 0x41 form code
            // 0x0041. Codes with no entry are dropped, and an odd last byte is ignored.
            for (int i = 0; i + 1 < raw.Length; i += 2)
            {
                string u;
                if (map.TryGetValue((raw[i] << 8) | raw[i + 1], out u))
                    sb.Append(u);
            }
            return sb.ToString();
        }

        static Dictionary<int, string> ToUnicode(PdfDictionary font)
        {
            PdfDictionary tu = font?.Elements.GetDictionary("/ToUnicode");
            if (tu?.Stream == null)
                return null;
            string cmap = Encoding.ASCII.GetString(tu.Stream.UnfilteredValue);
            var map = new Dictionary<int, string>();
            foreach (Match m in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                foreach (Match p in Regex.Matches(m.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                    map[System.Convert.ToInt32(p.Groups[1].Value, 16)] = Utf16(p.Groups[2].Value);
            foreach (Match m in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
                foreach (Match p in Regex.Matches(m.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                {
                    int a = System.Convert.ToInt32(p.Groups[1].Value, 16), b = System.Convert.ToInt32(p.Groups[2].Value, 16);
                    int u = System.Convert.ToInt32(p.Groups[3].Value, 16);
                    // Consecutive codes map to consecutive code points. For example, <0003> <0005>
                    // <0041> maps 3 to A, 4 to B and 5 to C.
                    for (int g = a; g <= b; g++)
                        map[g] = char.ConvertFromUtf32(u + g - a);
                }
            return map;
        }

        static string Utf16(string hex)
        {
            var sb = new StringBuilder();
            // Four hex digits make one UTF-16 unit, so "00410042" gives "AB". Fewer than four
            // leftover digits are ignored.
            for (int i = 0; i + 3 < hex.Length; i += 4)
                sb.Append((char)System.Convert.ToInt32(hex.Substring(i, 4), 16));
            return sb.ToString();
        }
    }
}
