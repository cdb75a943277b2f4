/*
 * Builds a document template from RTF. The constructor parses the reader with NRtfTree and
 * converts the tree into a ContentItem hierarchy plus a list of bitmaps. It then walks the body,
 * headers and footers to prepare them for data: text is split into words, data-field bindings are
 * collected, barcode placeholders are inserted, and table rows bound to repeating data tables are
 * marked. The same walk rewrites '|name|' markers in vertical-table header and footer rows into
 * fields and fades header/footer images; the collected bindings are then resolved through the data
 * provider. TextItem and Word hold the text nodes and measured words that TextFormatter lays out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;

using DataContextItem = MELVILIA.DocEngine.DataContext.DataContextItem;
using MetaInfo = MELVILIA.Document.MetaInfo;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using MELVILIA.DocEngine.Infrastructure;
using MELVILIA.Config;

using PropertyInfo = MELVILIA.Report.Info.PropertyInfo;
using SkiaSharp;
using QRCoder;
using BarcodeStandard;
using System.Threading;

namespace MELVILIA.DocEngine
{
    /// <summary>
    /// Holds the converted content tree, images and data bindings, and converts page geometry from
    /// twips to device units at the chosen resolution.
    /// </summary>
    [LightweightSerializable]
    public class Template
    {
        public ContentItem Root { get; set; }
        /// <summary>
        /// Headers and footers come straight from the converter's lists, so Contextualize changes
        /// their items in place.
        /// </summary>
        public List<Header> Headers { get { return _Converter.Headers; } }
        public List<Footer> Footers { get { return _Converter.Footers; } }
        private List<Table> _Tables = new List<Table>();
        private List<Bitmap> _Images = new List<Bitmap>();
        private List<DataContextItem> _DataBindings = new List<DataContextItem>();
        /// <summary>
        /// Placeholders inserted before barcode data fields, in the order Contextualize found them.
        /// </summary>
        private List<Image> _BarcodeImages = new List<Image>();

        public static ReaderWriterLock _CacheLock = new ReaderWriterLock();
        /// <summary>
        /// Templates stored by StoreCache under a char code. The field is static, so every thread
        /// shares it.
        /// </summary>
        public static Dictionary<string, Template> _Cache = new Dictionary<string, Template>();

        /// <summary>
        /// Per-thread copies of template images keyed by data provider Uid. GetInstance fills them
        /// and GetBitmap reads them on the same thread; each thread starts with null.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, List<Bitmap>> _ImageStorage;

        private int _Resolution;
        private TextFormatter _Formatter;
        private Graphics _Gfx;
        private BRATAVEX.RtfToHtml.Converter _Converter;
        private Shifts _PageMargins;
        private FormattedValuesProviderBase _DataProvider;

        public string Charcode { get; set; }
        public string Guid { get; set; }

        /// <summary>
        /// Returns Guid when it is non-empty, otherwise Charcode.
        /// </summary>
        public string Uid
        {
            get
            {
                if (!string.IsNullOrEmpty(Guid)) { return Guid; }
                else { return Charcode; }
            }
        }

        public List<Table> Tables { get { return _Tables; } }
        public int Resolution { get { return _Resolution; } }
        public List<DataContextItem> DataBindings { get { return _DataBindings; } }

        /// <summary>
        /// Steps run in a fixed order. The converter fills Root and _Images, then a Graphics at the
        /// target resolution is prepared for measuring. Contextualize walks the body and then
        /// headers and footers, fading their images. Only after that are the collected top-level
        /// bindings resolved against the provider.
        /// </summary>
        public Template(System.IO.TextReader reader, FormattedValuesProviderBase dataProvider, int resolution)
        {
            _DataProvider = dataProvider;
            Charcode = _DataProvider.CharCode;
            Guid = _DataProvider.Guid;

            Net.Sgoliver.NRtfTree.Core.RtfTree rt_tree = new Net.Sgoliver.NRtfTree.Core.RtfTree();
            rt_tree.LoadRtfFromReader(reader);

            Root = new ContentItem();
            Root.Style = new Style();
            Root.ChildItems = new List<ContentItem>();

            _Converter = new BRATAVEX.RtfToHtml.Converter(rt_tree, Root, _Images, false, resolution);
            _Converter.Convert();

            // The 1×1 bitmap only carries the resolution into the Graphics used for text
            // measuring.
            Bitmap bmp = new Bitmap(1, 1);
            bmp.SetResolution(resolution, resolution);
            _Resolution = resolution;
            _Gfx = Graphics.FromImage(bmp);
            _Formatter = new TextFormatter(_Resolution);

            Contextualize(Root, _DataBindings, false);

            foreach (Header header in _Converter.Headers)
                Contextualize(header, _DataBindings, true);

            foreach (Footer footer in _Converter.Footers)
                Contextualize(footer, _DataBindings, true);

            // When TryGetProp fails, the binding keeps whatever PropInfo it already had.
            foreach (DataContextItem dataItem in _DataBindings)
            {
                SimpleVisualDocument.PropertyInfo info;

                if (_DataProvider.TryGetProp(dataItem.TextItem.PropName, out info))
                    dataItem.TextItem.PropInfo = info;
            }
        }

        /// <summary>
        /// Printable height: paper height minus the top and bottom margins, in device units.
        /// </summary>
        public int PaperHeightClear { get { return GetPoints(_Converter.DocProps.PaperHeight - _Converter.DocProps.MargB - _Converter.DocProps.MargT); } }

        public int PaperWidth { get { return GetPoints(_Converter.DocProps.PaperWidth); } }
        public int PaperHeight { get { return GetPoints(_Converter.DocProps.PaperHeight); } }

        public List<Image> BarcodeImages { get { return _BarcodeImages; } }

        /// <summary>
        /// Converts twips to device units at 1440 twips per inch, so 720 twips at 96 gives 48;
        /// integer division drops the remainder.
        /// </summary>
        private int GetPoints(int twips) { return twips * _Resolution / 1440; }

        /// <summary>
        /// Recomputed from the document margins on every read, into one reused Shifts instance.
        /// </summary>
        public Shifts PageMargins
        {
            get
            {
                if (_PageMargins == null) { _PageMargins = new Shifts(); }

                _PageMargins[BorderSide.Left] = GetPoints(_Converter.DocProps.MargL);
                _PageMargins[BorderSide.Right] = GetPoints(_Converter.DocProps.MargR);
                _PageMargins[BorderSide.Top] = GetPoints(_Converter.DocProps.MargT);
                _PageMargins[BorderSide.Bottom] = GetPoints(_Converter.DocProps.MargB);

                return _PageMargins;
            }
        }

        /// <summary>
        /// Always builds a new template. The first time a provider Uid is seen on this thread,
        /// clones of its images are stored for GetBitmap. Later templates with the same Uid on that
        /// thread keep the images stored first.
        /// </summary>
        public static Template GetInstance(System.IO.TextReader reader, FormattedValuesProviderBase dataProvider, int resolution)
        {
            Template template = new Template(reader, dataProvider, resolution);

            if (_ImageStorage == null || !_ImageStorage.ContainsKey(dataProvider.Uid))
            {
                if (_ImageStorage == null) { _ImageStorage = new Dictionary<string, List<Bitmap>>(); }

                List<Bitmap> images = new System.Collections.Generic.List<System.Drawing.Bitmap>();
                _ImageStorage[dataProvider.Uid] = images;

                foreach (Bitmap image in template._Images)
                    images.Add((Bitmap)image.Clone());
            }

            return template;
        }

        /// <summary>
        /// Walks tItem's children recursively. Text items are split into words, and data fields
        /// become entries in bindings. Tables collect their own bindings, section headers and
        /// footers are walked as header/footer content, and images inside headers or footers are
        /// faded. ChildItems can grow during the walk, so Count is read on every pass.
        /// </summary>
        private void Contextualize(ContentItem tItem, List<DataContextItem> bindings, bool isHeaderFooter)
        {
            if (tItem.ChildItems == null) { return; }

            for (int i = 0; i < tItem.ChildItems.Count; ++i)
            {
                ContentItem childItem = tItem.ChildItems[i];

                if (childItem.Type == ContentItemType.Text)
                {
                    TextItem textItem = childItem as TextItem;

                    if (textItem.Contents == null || textItem.Contents.Count == 0) { continue; }

                    // Only Contents[0].String is split; any further words already in Contents are
                    // replaced by the result.
                    textItem.Contents = TextFormatter.SplitContent(textItem.Contents[0].String);

                    if (textItem.IsDataField)
                    {
                        bindings.Add(new DataContextItem() { TextItem = textItem });

                        SimpleVisualDocument.PropertyInfo pi;

                        _DataProvider.TryGetProp(textItem.PropName, out pi);

                        if (pi != null && pi.BarcodeType != null)
                        {
                            // A barcode field gets an Image inserted before it. i is advanced so
                            // the loop continues with the same text item.
                            Image image = new Image();
                            tItem.ChildItems.Insert(i, image);
                            i++;
                            image.PropSource = pi;
                            _BarcodeImages.Add(image);
                        }
                    }
                }
                else if (childItem.Type == ContentItemType.Table)
                {
                    Table table = childItem as Table;
                    var cellHashes = new Dictionary<CellPosition, Cell>();
                    var allFieldsBindings = new List<List<DataContextItem>>();

                    int tabNum = 0;
                    int firstDynRow = -1;
                    int dynRowsCnt = 0;

                    // Первоначально разберем содержимое - может есть таблицы с ворма, а также какие поля должны браться из табличной области
                    // Если есть таблицы из ворма - то таблица должна замножаться, необходимо определить, есть ли такая таблица и если есть - проверить, какая, собственно
                    // И определить значения, с учетом того обстоятельства, что бинды будут замножаемые.
                    for (int rowIdx = 0; rowIdx < table.ChildItems.Count; ++rowIdx)
                    {
                        // First pass over the rows: count repeating header rows, walk each cell
                        // into its own binding list, and mark rows bound to a data table.
                        RowTemplate row = (RowTemplate)table.ChildItems[rowIdx];

                        if (row.RepeatingHeader)
                        {
                            // Only the first header row's index and a count are kept, so the
                            // header is treated as one block starting there.
                            if (table.RepeatingHeaderRowStart < 0) { table.RepeatingHeaderRowStart = rowIdx; }

                            ++table.RepeatingHeaderRowCount;
                        }

                        int rowTabNum = 0;

                        for (int j = 0; j < row.ChildItems.Count; ++j)
                        {
                            Cell cell = (Cell)row.ChildItems[j];
                            List<DataContextItem> cellBindings = new List<DataContextItem>();
                            allFieldsBindings.Add(cellBindings);

                            Contextualize(cell, cellBindings, isHeaderFooter);

                            // In each cell the scan stops at the first binding whose table index
                            // exceeds the row's current one. For example, a cell with indexes 0,
                            // 2, 3 raises the row to 2, and a later cell can only raise it
                            // further.
                            foreach (DataContextItem item in cellBindings)
                            {
                                int tNum = _DataProvider.GetTableIndex(item.TextItem.PropName);

                                if (rowTabNum < tNum)
                                {
                                    rowTabNum = tNum;
                                    break;
                                }
                            }
                        }

                        // A row with a non-zero table index is dynamic. The table keeps the index
                        // of its last dynamic row and the position of its first.
                        if (rowTabNum > 0)
                        {
                            row.IsDynRow = true;

                            tabNum = rowTabNum;

                            // определим первую динамическую строку
                            if (firstDynRow == -1) { firstDynRow = rowIdx; }
                            ++dynRowsCnt;
                        }
                    }

                    // FirstDynRow stays -1 and DynRowsCnt stays 0 when no row is bound to a data
                    // table.
                    table.FirstDynRow = firstDynRow;
                    table.DynRowsCnt = dynRowsCnt;
                    table.TabNum = tabNum;

                    // Если динамические строки определены, и динамические свойства полей таблиц относятся к первой динамической таблице -
                    // к имени поля добавляем вырезаем префикс и этот префикс - счетчик таблицы для выбора actual значения
                    FormattedValuesProviderBase tableDataProvider;

                    // Tables without dynamic rows resolve against the main provider; the others
                    // use a provider created for their table number.
                    if (tabNum == 0) { tableDataProvider = _DataProvider; }
                    else { tableDataProvider = _DataProvider.CreateForTable(tabNum, 0); }

                    // Проходимся по всем полям шаблона и переименовываем только для первой динамической таблицы - остальным добавляется префикс и изменять их не стоит.
                    foreach (List<DataContextItem> cellBindings in allFieldsBindings)
                    {
                        foreach (DataContextItem item in cellBindings)
                        {
                            SimpleVisualDocument.PropertyInfo info;

                            // Bindings the table provider knows go to the table. For a dynamic
                            // table, the rest fall back to the main provider and join the
                            // template-level bindings instead. Bindings neither provider knows are
                            // dropped.
                            if (tableDataProvider.TryGetProp(item.TextItem.PropName, out info))
                            {
                                item.TextItem.PropInfo = info;
                                table.DataBindings.Add(item);
                            }
                            // если поле не зарезолвлено, это могут быть поля по вертикальной таблице
                            else if (tabNum > 0 && _DataProvider.TryGetProp(item.TextItem.PropName, out info))
                            {
                                item.TextItem.PropInfo = info;
                                _DataBindings.Add(item);
                            }
                        }
                    }

                    // The table gets null rather than an empty list when it has no bindings.
                    if (table.DataBindings.Count == 0) { table.DataBindings = null; }

                    if (tabNum > 0)
                    {
                        // The extended properties named "TAB" plus the table number describe
                        // vertical grouping. "vrttab" is read from its fourth character on, so
                        // "TAB3" gives 3. The row numbers are stored 1-based and turned into
                        // 0-based indexes.
                        System.Collections.Specialized.HybridDictionary header = _DataProvider.GetExtProps("TAB" + tabNum.ToString());

                        // Определим требование вертикальной группировки
                        if (header != null && header.Contains("vrttab"))
                        {
                            // vertical groupping
                            table.VrtTab = Convert.ToInt16(header["vrttab"].ToString().Substring(3));

                            // проставляем, в каких строках вертикальные заголовки/итоги
                            if (header.Contains("rowheader")) table.VrtHeaderRow = Convert.ToInt32(header["rowheader"]) - 1;

                            if (header.Contains("rowfooter")) table.VrtFooterRow = Convert.ToInt32(header["rowfooter"]) - 1;

                            if (header.Contains("grpfldname")) table.VrtGrpField = header["grpfldname"].ToString();

                            var vrtDataProvider = _DataProvider.CreateForTable(table.VrtTab, 0);

                            // обходим заголовок и футер и перепарсим текстовые поля для получения имен полей
                            ParseVrtFields(table, vrtDataProvider, tableDataProvider);
                        }
                    }

                    // continue skips the generic recursion at the end of the loop, because the
                    // cells were already walked above.
                    _Tables.Add(table);
                    continue;
                }
                else if (childItem.Type == ContentItemType.Section)
                {
                    // Section headers and footers add to the same bindings list but are treated as
                    // header/footer content. The section's own children are then walked by the
                    // recursion at the end of the loop.
                    Section section = (Section)childItem;

                    if (section.Headers != null && section.Headers.Count > 0)
                        foreach (Header header in section.Headers)
                            Contextualize(header, bindings, true);

                    if (section.Footers != null && section.Footers.Count > 0)
                        foreach (Footer footer in section.Footers)
                            Contextualize(footer, bindings, true);
                }
                else if (childItem.Type == ContentItemType.Image)
                {
                    Image image = (Image)childItem;

                    // если колонтитул - генерируем из изображения блеклый вариант
                    if (isHeaderFooter)
                    {
                        // The original bitmap is appended to _Images and its new index kept in
                        // NonTrasparentBitmapIndex; the slot at BitmapIndex receives a
                        // half-opacity copy.
                        image.NonTrasparentBitmapIndex = _Images.Count;
                        _Images.Add(_Images[image.BitmapIndex]);
                        _Images[image.BitmapIndex] = ChangeImageOpacity(_Images[image.BitmapIndex], 0.5);
                    }
                }

                if (childItem != null) { Contextualize(childItem, bindings, isHeaderFooter); }
            }
        }

        /// <summary>
        /// Returns a 32-bit ARGB copy with every non-zero alpha scaled by opacity, e.g. alpha 200
        /// at 0.5 becomes 100; fully transparent pixels are left alone. Indexed-format images are
        /// returned unchanged.
        /// </summary>
        private Bitmap ChangeImageOpacity(Bitmap originalImage, double opacity)
        {
            if ((originalImage.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) ==
                System.Drawing.Imaging.PixelFormat.Indexed)
            {
                return originalImage;
            }
            Bitmap bmp;

            switch (originalImage.PixelFormat)
            {
                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
                case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
                    // 32-bit formats are cloned; other formats are redrawn onto a new ARGB bitmap
                    // at the same DPI.
                    bmp = (Bitmap)originalImage.Clone();
                    break;

                default:
                    bmp = new System.Drawing.Bitmap(originalImage.Width, originalImage.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    bmp.SetResolution(originalImage.HorizontalResolution, originalImage.VerticalResolution);

                    using (Graphics gfx = Graphics.FromImage(bmp))
                    {
                        gfx.DrawImage(originalImage, 0, 0);
                    }

                    break;
            }

            System.Drawing.Imaging.PixelFormat pxFormat = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
            int pixelSize = 4; // RGBA

            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
            // Locked as Format32bppArgb, each pixel takes 4 bytes in B, G, R, A order, which gives
            // the copy size of width × height × 4.
            System.Drawing.Imaging.BitmapData bitmapData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, pxFormat);

            IntPtr scan0 = bitmapData.Scan0;
            int dataSize = bmp.Width * bmp.Height * pixelSize;
            byte[] data = new byte[dataSize];

            System.Runtime.InteropServices.Marshal.Copy(scan0, data, 0, dataSize);

            for (int i = 0; i < data.Length; i += pixelSize)
            {
                if (data[i + (pixelSize - 1)] != 0)
                {
                    // adv ends at 3, the pixel's alpha byte.
                    int adv = 0;
                    ++adv; ++adv; ++adv;
                    data[i + adv] = (byte)((double)data[i + adv] * opacity);
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(data, 0, scan0, dataSize);

            bmp.UnlockBits(bitmapData);

            return bmp;
        }

        /// <summary>
        /// Rewrites '|name|' markers in the vertical header and footer rows; each row is processed
        /// only when its index is above -1.
        /// </summary>
        private void ParseVrtFields(Table table, FormattedValuesProviderBase vrtDataProvider, FormattedValuesProviderBase tableDataProvider)
        {
            if(table.VrtHeaderRow > -1)
                ParseVrtFields(table.ChildItems[table.VrtHeaderRow], vrtDataProvider, tableDataProvider);

            if (table.VrtFooterRow > -1)
                ParseVrtFields(table.ChildItems[table.VrtFooterRow], vrtDataProvider, tableDataProvider);
        }

        /// <summary>
        /// Splits each word containing '|' in a plain text item into pieces: text before the
        /// marker, a disabled data field for each '|name|' pair, and text after it. Untouched runs
        /// of words become separate text items, so "a|Sum|b" turns into "a", a field named Sum, and
        /// "b". The field resolves against the vertical provider first, then the table provider,
        /// and uses its name as its text. Non-text children are searched recursively.
        /// </summary>
        private void ParseVrtFields(ContentItem ci, FormattedValuesProviderBase vrtDataProvider, FormattedValuesProviderBase tableDataProvider)
        {
            if (ci.ChildItems == null) { return; }

            for (int i = 0; i < ci.ChildItems.Count; ++i)
            {
                ContentItem childItem = ci.ChildItems[i];

                if (childItem.Type == ContentItemType.Text)
                {
                    TextItem textItem = childItem as TextItem;
                    if (!textItem.IsDataField && textItem.Contents != null)
                    {
                        int lastIdx = 0;
                        List<ContentItem> newFields = null;

                        int wordIdx;
                        int itemIdx = i;

                        for (wordIdx = 0; wordIdx < textItem.Contents.Count; ++wordIdx)
                        {
                            Word word = textItem.Contents[wordIdx];

                            // При парсинге выделться все концовки строчек, чтобы было праильно делить строку на слова
                            if (word.String != null && word.String.IndexOf('|') >= 0)
                            {
                                int idx = word.String.IndexOf('|');

                                if (idx >= 0)
                                {
                                    if (newFields == null) { newFields = new List<ContentItem>(); }

                                    // Добавление предыдущего фрагмента
                                    if (lastIdx < wordIdx)
                                    {
                                        // Words between the previous split word and this one are
                                        // kept together as one text item.
                                        newFields.Add(new TextItem(ci) { Contents = textItem.Contents.GetRange(lastIdx, wordIdx - lastIdx), Style = textItem.Style });
                                    }

                                    int endIdx = 0;

                                    TextItem newItem;

                                    while (idx >= 0)
                                    {
                                        if (endIdx < idx)
                                        {
                                            newItem = new TextItem(ci) { Contents = new List<Word>() { new Word() { String = word.String.Substring(endIdx, idx - endIdx) } }, Style = textItem.Style };
                                            newFields.Add(newItem);


                                            ++i;
                                        }
                                        // A name must be closed by a second '|' on the same word;
                                        // an unmatched one is kept as plain text.
                                        endIdx = word.String.IndexOf('|', idx + 1);

                                        if (endIdx < 0)
                                        {
                                            endIdx = idx - 1;
                                            break;
                                        }

                                        newItem = new TextItem(ci);
                                        newItem.IsDataField = true;
                                        newItem.Disabled = true;
                                        newItem.PropName = word.String.Substring(idx + 1, endIdx - idx - 1);

                                        SimpleVisualDocument.PropertyInfo info;

                                        if (vrtDataProvider.TryGetProp(newItem.PropName, out info))
                                        {
                                            newItem.PropInfo = info;
                                        }
                                        else if (tableDataProvider.TryGetProp(newItem.PropName, out info))
                                        {
                                            newItem.PropInfo = info;
                                        }

                                        newItem.Contents = new List<Word>() { new Word() { String = newItem.PropName } };
                                        newItem.Style = textItem.Style;

                                        ++i;

                                        newFields.Add(newItem);

                                        idx = word.String.IndexOf('|', endIdx + 1);
                                    }

                                    // Последний кусок
                                    if (endIdx < word.String.Length - 1)
                                    {
                                        newItem = new TextItem(ci) { Contents = new List<Word>() { new Word() { String = word.String.Substring(endIdx + 1, word.String.Length - endIdx - 1) } }, Style = textItem.Style };
                                        ++i;
                                        newFields.Add(newItem);
                                    }

                                    lastIdx = wordIdx + 1;
                                }
                            }
                        }

                        if (newFields != null)
                        {
                            if (lastIdx < wordIdx)
                            {
                                newFields.Add(new TextItem(ci) { Contents = textItem.Contents.GetRange(lastIdx, wordIdx - lastIdx), Style = textItem.Style });
                            }

                            // The original item is replaced by the pieces, and i moves to the last
                            // piece so the loop resumes after it; this assignment overrides the
                            // earlier ++i steps.
                            ci.ChildItems.RemoveAt(itemIdx);

                            ci.ChildItems.InsertRange(itemIdx, newFields);

                            i = itemIdx + newFields.Count - 1;
                        }
                    }
                }
                else
                {
                    ParseVrtFields(childItem, vrtDataProvider, tableDataProvider);
                }
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, high nibble first, so "1f" gives 31. Any
        /// non-digit is read as a lowercase letter a to f.
        /// </summary>
        private byte[] FromHEX(string repr)
        {
            byte[] res = new byte[repr.Length / 2];

            for (int i = 0; i < repr.Length; i += 2)
            {
                if (repr[i] >= '0' && repr[i] <= '9') { res[i / 2] = (byte)((int)(repr[i] - '0') << 4); }
                else { res[i / 2] = (byte)((int)(repr[i] - 'a' + 10) << 4); }

                if (repr[i + 1] >= '0' && repr[i + 1] <= '9') { res[i / 2] |= (byte)(repr[i + 1] - '0'); }
                else { res[i / 2] |= (byte)(repr[i + 1] - 'a' + 10); }
            }

            return res;
        }

        /// <summary>
        /// Stores this template in the shared cache under charCode, replacing any earlier entry.
        /// </summary>
        public void StoreCache(string charCode)
        {
            Serializer ser = new Serializer();
            _Cache[charCode] = this;
        }

        /// <summary>
        /// Reads this thread's image store under Uid, so GetInstance must already have run on the
        /// same thread with a provider whose Uid matches this key.
        /// </summary>
        public Bitmap GetBitmap(int index){ return _ImageStorage[Uid][index]; }

        private void StoreBitmap(Bitmap bmp, int index) { _ImageStorage[Uid][index] = bmp; }
    }

    /// <summary>
    /// A run of text in the content tree, which may be a data field bound to a property.
    /// </summary>
    [LightweightSerializable]
    public class TextItem : ContentItem
    {
        public List<Word> Contents;
        public bool IsDataField;
        public string PropName;
        public string Link;
        public bool IsSpecialField;

        private string _HRef;

        public string HRef
        {
            get { return _HRef; }
            set { _HRef = value; }
        }

        public ContentItem Parent;

        public bool IsChecker;
        public bool IsImageField;

        private SimpleVisualDocument.PropertyInfo _PropInfo;

        /// <summary>
        /// Assigning PropInfo recomputes IsChecker, IsSpecialField and IsImageField from it.
        /// IsSpecialField is overwritten, so a page number or page count flag set earlier stops
        /// contributing to it.
        /// </summary>
        public SimpleVisualDocument.PropertyInfo PropInfo
        {
            get { return _PropInfo; }
            set
            {
                _PropInfo = value;
                IsChecker = _PropInfo.IsCheckBox;
                IsSpecialField = (value.ImageFieldName != null || value.IsCheckBox || value.BarcodeType != null);
                IsImageField = (value.ImageFieldName != null);
            }
        }

        private bool _PageNumberField;

        public bool IsPageNumberField
        {
            get { return _PageNumberField; }
            // Turning this flag on also sets IsSpecialField; turning it off leaves IsSpecialField
            // unchanged.
            set { _PageNumberField = value; IsSpecialField |= value; }
        }

        private bool _PageCountField;

        public bool IsPageCountField
        {
            get { return _PageCountField; }
            set { _PageCountField = value; IsSpecialField |= value; }
        }

        public TextItem(ContentItem parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Copies every field. Contents get new Word objects through Word.Clone, while PropInfo is
        /// shared by reference. The FixedList cache is not copied and is recomputed on first read.
        /// </summary>
        public TextItem(ContentItem parent, TextItem src) : base(src)
        {
            Parent = parent;
            Contents = src.GetClonedContents();
            IsDataField = src.IsDataField;
            PropName = src.PropName;
            Link = src.Link;
            IsSpecialField = src.IsSpecialField;
            _HRef = src._HRef;
            IsChecker = src.IsChecker;
            IsImageField = src.IsImageField;
            _PropInfo = src._PropInfo;
            _PageNumberField = src._PageNumberField;
            _PageCountField = src._PageCountField;
            _Disabled = src._Disabled;
        }

        public override object Clone()
        {
            return new TextItem(Parent, this);
        }

        public List<Word> GetClonedContents()
        {
            // Missing or empty contents give null, not an empty list.
            if (Contents == null || Contents.Count == 0) { return null; }

            List<Word> wordsList = new List<Word>();

            foreach (Word word in Contents)
                wordsList.Add(word.Clone());

            return wordsList;
        }

        public override ContentItemType Type
        {
            get
            {
                return ContentItemType.Text;
            }
            set
            {
                throw new InvalidOperationException();
            }
        }

        public override PositionType Positioning
        {
            get
            {
                return PositionType.Float;
            }
            // Assignments are ignored; text items always report Float.
            set
            {
            }
        }

        bool _Disabled;

        public bool Disabled
        {
            // The field is read-only when disabled explicitly, when its metadata marks it not
            // editable, when it is a fixed drop-down list, or when receiver editing is blocked.
            get
            {
                return _Disabled || (_PropInfo != null && _PropInfo.PXInfo != null && (((MetaInfo.PropertyInfo)_PropInfo.PXInfo).IsEditable == MELVILIA.Report.Info.EEditableValue.No || FixedList || _PropInfo.BlockedReceiverEditing));
            }
            set { _Disabled = value; }
        }

        bool? _FixedList;

        public bool FixedList
        {
            get
            {
                // Computed on first read and cached, so a PropInfo assigned later does not change
                // it. It is true when the metadata has "dropdownlist" and "dropdownlistType" is
                // absent or anything other than "edited".
                if (!_FixedList.HasValue)
                    _FixedList = _PropInfo != null &&
                        _PropInfo.PXInfo != null &&
                        _PropInfo.PXInfo.ExtendedProperties.Contains("dropdownlist") &&
                        (!_PropInfo.PXInfo.ExtendedProperties.Contains("dropdownlistType") ||
                         _PropInfo.PXInfo.ExtendedProperties["dropdownlistType"].ToString() != "edited");

                return _FixedList.Value;
            }
        }
    }

    /// <summary>
    /// Represents single word - a some text with same style
    /// </summary>
    [LightweightSerializable]
    public class Word
    {
        /// <summary>
        /// Position and size are written by TextFormatter.Format and Align.
        /// </summary>
        public float PosX = 0;
        public float PosY = 0;

        public float Height = 0;
        public float Width { get; set; }
        public float CellDescent;

        /// <summary>
        /// Null for space runs and line breaks, which use SpaceCnt and LineBreak instead.
        /// </summary>
        public string String = null;

        public bool LineBreak = false;
        public int SpaceCnt = 0;

        public Word() { }

        public Word(int width, int height) { Width = width; Height = height; }

        /// <summary>
        /// Copies the text, width and spacing fields only; position, height and cell descent start
        /// at 0 again.
        /// </summary>
        public Word Clone()
        {
            return new Word()
            {
                String = this.String,
                Width = this.Width,
                LineBreak = this.LineBreak,
                SpaceCnt = this.SpaceCnt
            };
        }

        /// <summary>
        /// Returns null for space and break elements.
        /// </summary>
        public override string ToString() => String;
    }
}
