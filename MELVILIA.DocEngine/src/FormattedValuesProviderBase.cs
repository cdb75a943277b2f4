using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.IO;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;

namespace MELVILIA.DocEngine
{
    /// <summary>A field changed: its name, table number (0 for the main fields) and row.</summary>
    public delegate void DataFieldChanged(string fieldName, int tabNum, int row);

    /// <summary>Turns a stored value into the text a template prints.</summary>
    public interface IDocValueFormatter
    {
        string GetFormattedValue(PropertyXInfo pInfo, string val);
    }

    /// <summary>A signer's facsimile or stamp to print, with the side of the route it belongs to.</summary>
    public class ReportSignerItem
    {
        public byte[] ImageData;
        public bool IsStamp;
        public string SignerName;
        public string PosName;
        public bool IsOutgoing;
        public int Side;
    }

    /// <summary>A picture field of a template (IMGFIELD…); a user field takes a picture the user gives.</summary>
    public class ReportImageFieldInfo
    {
        public ReportImageFieldInfo(PropertyXInfo info)
        {
            Info = info;
            UserImageField = info != null && info.ExtendedProperties.Contains("userimage");
        }

        public PropertyXInfo Info { get; }
        public bool UserImageField { get; }
        public string Name { get { return Info?.Name; } }
    }

    /// <summary>Parses the cell style text of a document row (the STYLE attribute of the XML).</summary>
    public static class FormatParser
    {
        public static DocumnetRowCellFormat ParseXMLPropFormat(string style)
        {
            return DocumnetRowCellFormat.Parse(style);
        }
    }

    /// <summary>
    /// The data a template is filled from: field descriptions and formatted values of the main
    /// fields (TabNum 0) or of one row of a table, pictures of the signers and the status stamp.
    /// </summary>
    public abstract class FormattedValuesProviderBase
    {
        protected Dictionary<string, object> _TempValueStorage = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        protected List<ReportImageFieldInfo> _NewImageFields = new List<ReportImageFieldInfo>();

        public abstract int TabNum { get; set; }
        public abstract int RowIndex { get; set; }
        public abstract string Guid { get; }
        public abstract string CharCode { get; }

        /// <summary>Key of the template's images: the document's guid, else its code.</summary>
        public string Uid { get { return string.IsNullOrEmpty(Guid) ? CharCode : Guid; } }

        public bool PrintSignImages { get; set; }
        public bool PrintStatusStamps { get; set; }
        public string SignsDescription { get; set; }
        public abstract List<ReportSignerItem> SignerImages { get; set; }

        public abstract event DataFieldChanged FieldChanged;

        public abstract int GetTableRowsCount(int tabNum);
        public abstract bool TryGetValue(string name, out string value, ref Style style);
        public abstract bool TryGetValueRaw(string name, out string value);
        public abstract bool TryGetProp(string name, out SimpleVisualDocument.PropertyInfo pInfo);
        public abstract int GetTableIndex(string propertyName);
        public abstract DocumentRowMerge[] GetMerges();
        public abstract void SaveValue(SimpleVisualDocument.PropertyInfo propertyInfo, object value, bool dictionarySelection);
        public abstract string GetRefBookValue(PropertyXInfo propertyXInfo, string value);
        public abstract void AddTableRow(int table, int beforeRow);
        public abstract bool RemoveTableRow(int table, int row);
        public abstract Bitmap GetStatusStamp();
        public abstract Dictionary<string, object> GetRecord(DataTable table, string num, string caption);

        /// <summary>Puts an empty entry in the temporary storage for each field filled from the signers.</summary>
        protected abstract void InitializeTempStorage();

        /// <summary>
        /// The same provider moved to a row of a table: the copy shares everything with this one
        /// but its table number and row.
        /// </summary>
        public virtual FormattedValuesProviderBase CreateForTable(int tabNum, int row)
        {
            var p = (FormattedValuesProviderBase)MemberwiseClone();
            p.TabNum = tabNum;
            p.RowIndex = row;
            return p;
        }

        /// <summary>Extended properties of the table property of that name ("TAB2"), or null.</summary>
        public virtual HybridDictionary GetExtProps(string name)
        {
            SimpleVisualDocument.PropertyInfo pi;
            var main = TabNum == 0 ? this : CreateForTable(0, 0);
            if (!main.TryGetProp(name, out pi))
                return null;
            var res = new HybridDictionary(true);
            foreach (System.Collections.DictionaryEntry e in pi.PXInfo.ExtendedProperties)
                res[e.Key.ToString()] = e.Value;
            return res;
        }

        /// <summary>
        /// Fills the signer fields: IMAGEFIELDn and POSNAMEn (POSTNAMEn) from the n-th signer
        /// image, SIGNERINFO… from the description of the signatures.
        /// </summary>
        public void FillTempStorage()
        {
            var names = new List<string>(_TempValueStorage.Keys);
            foreach (string name in names)
            {
                int n = TrailingNumber(name);
                ReportSignerItem signer = SignerImages != null && n > 0 && n <= SignerImages.Count ? SignerImages[n - 1] : null;
                if (name.StartsWith("IMAGEFIELD", StringComparison.OrdinalIgnoreCase))
                    _TempValueStorage[name] = signer?.ImageData == null ? null : LoadBitmap(signer.ImageData);
                else if (name.StartsWith("POSNAME", StringComparison.OrdinalIgnoreCase) || name.StartsWith("POSTNAME", StringComparison.OrdinalIgnoreCase))
                    _TempValueStorage[name] = signer?.PosName;
                else if (name.StartsWith("SIGNERINFO", StringComparison.OrdinalIgnoreCase))
                    _TempValueStorage[name] = SignsDescription;
            }
        }

        /// <summary>The value of a field filled from the signers (text or Bitmap), when it is one.</summary>
        public bool TryGetTempValue(string name, out object value)
        {
            return _TempValueStorage.TryGetValue(name, out value);
        }

        /// <summary>Signer pictures no field of the template takes; they are printed after the text.</summary>
        public List<ReportSignerItem> GetUnboundSignerImages()
        {
            var res = new List<ReportSignerItem>();
            if (SignerImages == null)
                return res;
            for (int i = 0; i < SignerImages.Count; i++)
                if (!_TempValueStorage.ContainsKey("IMAGEFIELD" + (i + 1)))
                    res.Add(SignerImages[i]);
            return res;
        }

        /// <summary>Applies a cell format of the data over a copy of the template's style.</summary>
        protected Style ApplyFormat(Style style, DocumnetRowCellFormat format)
        {
            Style s = style == null ? new Style() : style.Clone();
            if (format.Bold.HasValue) s.Bold = format.Bold.Value;
            if (format.Italic.HasValue) s.Italic = format.Italic.Value;
            if (format.Underline.HasValue) s.Underline = format.Underline.Value;
            if (format.Color != null) s.Color = ColorTranslator.FromHtml(format.Color);
            if (format.BackColor != null) s.BackColor = ColorTranslator.FromHtml(format.BackColor);
            s.SpaceWidth = 0;
            return s;
        }

        static int TrailingNumber(string name)
        {
            int i = name.Length;
            while (i > 0 && char.IsDigit(name[i - 1]))
                i--;
            return i < name.Length ? int.Parse(name.Substring(i)) : 1;
        }

        internal static Bitmap LoadBitmap(byte[] data)
        {
            return new Bitmap(new MemoryStream(data));
        }
    }

    /// <summary>Document shown in the simple (RTF) form.</summary>
    public class SimpleVisualDocument
    {
        /// <summary>A field as a template shows it: how it prints and where its data stands.</summary>
        public class PropertyInfo
        {
            public PropertyInfo(PropertyXInfo pxInfo, int tabNum, bool checkN8AsBarcode)
            {
                PXInfo = pxInfo;
                TabNum = tabNum;
                IsCheckBox = pxInfo.IsCheckBoxType == true;
                if (pxInfo.Name.StartsWith("IMAGEFIELD", StringComparison.OrdinalIgnoreCase) || pxInfo.Name.StartsWith("IMGFIELD", StringComparison.OrdinalIgnoreCase))
                    ImageFieldName = pxInfo.Name;
                if (pxInfo.ExtendedProperties.Contains("barcode"))
                    BarcodeType = pxInfo.ExtendedProperties["barcode"].ToString();
                else if (checkN8AsBarcode && pxInfo.Name.StartsWith("N8", StringComparison.OrdinalIgnoreCase))
                    BarcodeType = "Code128";
                BlockedReceiverEditing = pxInfo.ExtendedProperties.Contains("blockedreceiverediting");
            }

            public PropertyXInfo PXInfo { get; }
            public int TabNum { get; }
            public DocumnetRowCellFormat Format { get; set; }
            /// <summary>Resolved and formatted but left out of the print.</summary>
            public bool NotPrinting { get; set; }
            public bool IsCheckBox { get; }
            public string ImageFieldName { get; }
            /// <summary>Barcode kind the field prints as ("Code128", "QR"), or null.</summary>
            public string BarcodeType { get; }
            public bool BlockedReceiverEditing { get; }
        }
    }
}
