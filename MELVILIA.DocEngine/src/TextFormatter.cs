/*
 * Lays out a run of formatted text items into rows and sets each word's position and size.
 * SplitContent turns raw text into words, space runs and line breaks. Format measures each word,
 * wraps rows at MaxX, splits words too wide for a row, places every element, and then copies
 * first- and last-line metrics onto each item. Format needs Items to be non-null, so AddItem must
 * run first (Clear sets Items to null). The pen position, row height and pending row of words are
 * shared across items, so one row can hold words from several items; Align then shifts each
 * finished row for right, centre or justified alignment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace MELVILIA.DocEngine
{
    public class TextFormatter
    {
        /// <summary>
        /// Resolution passed to GetZFont. Align also uses _Resolution / 96f as the gap before MaxX
        /// for right alignment, e.g. 3.125 units at 300.
        /// </summary>
        int _Resolution;

        public List<FormattedItem> Items { get; set; }

        /// <summary>
        /// Right edge of the layout area. A text word that would cross it starts a new row, and
        /// right, centre and justify alignment are measured against it.
        /// </summary>
        public float MaxX { get; set; }
        /// <summary>
        /// Left edge for every row after the first; the first row starts at the startX given to
        /// Format.
        /// </summary>
        public float RowLeft;

        public Graphics Gfx { get; set; }

        public TextFormatter(int resolution) { _Resolution = resolution; }

        public void Clear() { Items = null; }

        public void AddItem(FormattedItem item)
        {
            if (Items == null) { Items = new List<FormattedItem>(); }

            Items.Add(item);
        }

        // параметризация измерения слов
        public delegate SizeF MeasureWordDelegate(string str, Style style);

        /// <summary>
        /// Moves the words of one finished row, starting at start. With Justify, single-space gaps
        /// are widened toward MaxX while longer space runs keep SpaceCnt × SpaceWidth. For example,
        /// four words totalling 300 units with start 0, MaxX 400 and SpaceWidth 5 give min(max(5,
        /// 75), 100 / 3) = 33.3 per gap. Other alignments keep the measured widths and only shift
        /// the row.
        /// </summary>
        void Align(Style st, List<Word> words, float start)
        {
            float width = 0f;
            float spaceWidth = 0f;

            if (st.HorisontalAlignment == Alignment.Justify)
            {
                // Rows of zero or one element keep the positions Format gave them.
                if (words.Count <= 1) { return; }

                int wordsCount = 0;

                foreach (Word word in words)
                {
                    if (word.String != null)
                    {
                        width += word.Width;
                        wordsCount++;
                    }
                    else if (word.SpaceCnt > 1)
                    {
                        width += (word.SpaceCnt - 1) * st.SpaceWidth;
                    }
                }

                spaceWidth = Math.Min(Math.Max(st.SpaceWidth, width / wordsCount), (MaxX - width - start) / (wordsCount - 1));

                foreach (Word element in words)
                {
                    if (element.String != null)
                    {
                        element.PosX = start;
                        start += element.Width;
                        width -= element.Width;
                        wordsCount--;
                    }
                    else if (element.SpaceCnt > 1)
                    {
                        float space_len = element.SpaceCnt * st.SpaceWidth;

                        element.PosX = start;
                        element.Width = space_len;
                        start += space_len;
                    }
                    else
                    {
                        element.PosX = start;
                        start += spaceWidth;
                        element.Width = spaceWidth;
                    }
                }
            }
            else
            {
                // A trailing space element is left out of the row width, so it does not push
                // right- or centre-aligned text inward.
                for (int count = words.Count, i = 0; i < count; i++)
                {
                    Word element = words[i];

                    if (element.String != null || i < count - 1)
                    {
                        width += element.Width;
                    }
                }

                // Right alignment stops _Resolution / 96 units short of MaxX. Centring splits the
                // free space between start and MaxX evenly. Any other alignment leaves start
                // unchanged.
                if (st.HorisontalAlignment == Alignment.Right) { start = MaxX - width - _Resolution / 96f; }
                else if (st.HorisontalAlignment == Alignment.Center) { start = (((MaxX - width - start) / 2) + start); }


                // spaceWidth is still 0 on this path, so elements are laid end to end using only
                // their own widths.
                foreach (Word element in words)
                {
                    element.PosX = start;
                    start = start + element.Width + spaceWidth;
                }
            }
        }

        /// <summary>
        /// Splits text into Word elements. Each maximal run of non-whitespace becomes a word with
        /// String set; whitespace becomes space runs (SpaceCnt) or line-break markers. A tab counts
        /// as 12 spaces, '\n' as a break, and any other whitespace, '\r' included, as one space. So
        /// "ab  cd" yields [ab][2 spaces][cd], "ab\ncd" yields [ab][break][cd], and empty text
        /// yields an empty list.
        /// </summary>
        public static List<Word> SplitContent(string txt)
        {
            List<Word> words = new List<Word>();

            int pos1 = 0; int l = 0;

            for (int i = 0; i < txt.Length; i++)
            {
                char ch = txt[i];

                // The first whitespace ends the word collected so far. For leading whitespace l is
                // still 0, so nothing is emitted.
                if (Char.IsWhiteSpace(ch))
                {
                    if (l > 0) { words.Add(new Word() { String = txt.Substring(pos1, l) }); }

                    int spaceCnt = 0; bool hasBreak = false;

                    //Выделим все пробелы, причем если встретим переход на новую строку - запомним и будем ждать и реального слова, ибо перенос строки без слова быть не может по смыслу
                    do
                    {
                        if (ch == '\t') { spaceCnt += 12; }
                        else if (ch == '\n') { hasBreak = true; }
                        else { spaceCnt++; }

                        if (++i >= txt.Length) { break; }
                        ch = txt[i];

                        // A break is emitted once the character after '\n' has been read. Pending
                        // spaces go first as their own element, then the break, always with
                        // SpaceCnt 0.
                        if (hasBreak)
                        {
                            if (spaceCnt > 0) { words.Add(new Word() { SpaceCnt = spaceCnt }); spaceCnt = 0; }

                            words.Add(new Word() { LineBreak = hasBreak, SpaceCnt = spaceCnt });

                            hasBreak = false;
                        }
                    }
                    while (Char.IsWhiteSpace(ch));

                    // Flushes whitespace collected since the last emission, including a '\n' at
                    // the very end of the text that the loop left pending.
                    if (spaceCnt > 0 || hasBreak) { words.Add(new Word() { LineBreak = hasBreak, SpaceCnt = spaceCnt }); }

                    // i now points at the first character of the next word, so the word starts
                    // there with length 1 and the outer i++ moves past it. If the text ended, pos1
                    // equals txt.Length, and the final check skips the last add.
                    pos1 = i; l = 1;
                }
                else { l++; }
            }

            if (l > 0 && pos1 < txt.Length) { words.Add(new Word() { String = txt.Substring(pos1, l) }); }

            return words;
        }

        /// <summary>
        /// Uses the default measurer, which takes width and height from the style's font at this
        /// resolution; Gfx must be set beforehand.
        /// </summary>
        public void Format(float startX, float startY)
        {
            this.Format(startX, startY, delegate (string str, Style style)
            {
                // расчет ширины слова
                var zFont = style.GetZFont(this.Gfx, this._Resolution);
                return new SizeF(zFont.MeasureWord(str), zFont.FontHeight);
            });
        }

        /// <summary>
        /// Lays out every item's Contents in order, writing PosX, PosY, Width, Height and
        /// CellDescent into each Word. X and Y are the pen position. rowHeight is the tallest font
        /// in the current row, 0 while the row is empty. words holds the current row until a break,
        /// when the row is aligned as a group.
        /// </summary>
        public void Format(float startX, float startY, MeasureWordDelegate measureWordHandler)
        {
            float X = startX;
            float Y = startY;
            float rowHeight = 0;

            List<Word> words = new List<Word>();

            foreach (FormattedItem formatted in Items)
            {
                TextItem textItem = formatted.Source as TextItem;
                formatted.Multiline = false;

                List<Word> contents = formatted.Contents;

                Style st = formatted.Style ?? formatted.Source.Style;
                bool isDataField = ((TextItem)formatted.Source).IsDataField;


                GraphicsCache.ZFont font = st.GetZFont(Gfx, _Resolution);

                // SpaceWidth is derived once and stored on the style: width("X X") minus
                // width("XX") isolates one space, and later items sharing the style reuse it.
                if (st.SpaceWidth == 0)
                {
                    st.SpaceWidth = font.MeasureWord("X X") - font.MeasureWord("XX");
                    st.FontHeight = font.FontHeight;
                }

                Word word;
                int wordLen = contents.Count;
                formatted.MaxCellDescent = 0f;

                for (int i = 0; i < wordLen; i++)
                {
                    word = contents[i];

                    // считаем ширину
                    float w1;

                    if (word.String != null)
                    {
                        // расчет ширины слова
                        w1 = measureWordHandler(word.String, st).Width;
                    }
                    else { w1 = word.SpaceCnt * st.SpaceWidth; }


                    // вычисление длины слов, которые не помещаются в строку и отрезание от них того, что помещаться будет. 
                    // Остальное обрубкой ниже перенесется на следующую строку. На всякий случай, если длина метра текста меньше, чем одна буква, то длину строки примем за одну букву.
                    if (MaxX > startX && word.String != null && word.String.Length > 1 && w1 > MaxX - startX)
                    {
                        // Finds the longest prefix that fits in MaxX - startX. Halving narrows to
                        // a fitting length, a linear scan up to twice that finds the first length
                        // that overflows, and index-- steps back. For a 20-character word whose
                        // first 7 characters fit, halving tests 20, 10 and 5, the scan stops at 8,
                        // and the prefix keeps 7 characters.
                        int index = word.String.Length;

                        for (; index > 1; index /= 2)
                        {
                            w1 = font.MeasureWord(word.String.Substring(0, index));

                            if (w1 <= MaxX - startX) { break; }
                        }

                        for (int rightBorder = Math.Min(word.String.Length, index * 2); index <= rightBorder; index++)
                        {
                            w1 = font.MeasureWord(word.String.Substring(0, index));

                            if (w1 > MaxX - startX) { break; }
                        }

                        index--;
                        w1 = font.MeasureWord(word.String.Substring(0, index));

                        // The remainder is inserted right after the current word and wordLen
                        // grows. The same loop therefore measures it, wraps it to the next row,
                        // and may split it again.
                        Word forNewLine = new Word() { String = word.String.Substring(index) };

                        //Вставляем новое слово, чтобы измерить его позже.
                        contents.Insert(i + 1, forNewLine);
                        wordLen++;

                        forNewLine = new Word() { String = word.String.Substring(0, index) };
                        contents[i] = forNewLine;
                        word = forNewLine;
                    }

                    // для датафилдов отводим минимально два пробела
                    if (isDataField && wordLen == 1 && w1 < st.SpaceWidth * 2)
                    {
                        // A data field made of a single element gets at least two space widths, so
                        // a short value still takes visible room.
                        w1 = (float)(st.SpaceWidth * 2);
                    }

                    // A new row starts on an explicit break, or when a text word would cross MaxX
                    // and the row already holds something. A too-wide word on an empty row stays
                    // where it is.
                    if (word.LineBreak || (word.String != null && rowHeight > 0 && (X + w1 > MaxX)))
                    {
                        X = RowLeft;

                        // An empty row, such as two breaks in a row, still advances by the style's
                        // font height.
                        if (rowHeight == 0) { Y += st.FontHeight; }
                        else { Y += rowHeight; }

                        rowHeight = 0;

                        // The finished row is aligned with the source item's style rather than the
                        // override in formatted.Style, and Left rows are not touched. From here
                        // on, rows start at RowLeft.
                        if (formatted.Source.Style.HorisontalAlignment != Alignment.Left && words.Count > 0) { Align(formatted.Source.Style, words, startX); }
                        startX = RowLeft;
                        words.Clear();

                        // Multiline is set only when a break falls after the item's first element.
                        // An item that merely begins on a new row stays single-line.
                        if (i > 0) { formatted.Multiline = true; }
                    }

                    // The break element itself joins the new row at X with zero width.
                    words.Add(word);

                    word.PosX = X;
                    word.PosY = Y;
                    word.Height = font.FontHeight;
                    word.CellDescent = font.CellDescent;
                    word.Width = w1;

                    if (font.FontHeight > rowHeight) { rowHeight = font.FontHeight; }

                    if (word.CellDescent > formatted.MaxCellDescent) { formatted.MaxCellDescent = word.CellDescent; }
                    X += w1;
                }

                // MaxPosX is MaxX rounded up, e.g. 400.2 gives 401.
                formatted.MaxPosX = (int)Math.Ceiling(MaxX);
                formatted.RowLeft = RowLeft;
            }

            // The last row has no break after it, so it is aligned here with the first item's
            // style. Justify is excluded, so the final row of a justified paragraph is not
            // stretched.
            Style style = Items.Count > 0 ? (Items[0].Style ?? Items[0].Source.Style) : null;

            if (Items.Count > 0 && (style.HorisontalAlignment != Alignment.Left &&
                    style.HorisontalAlignment != Alignment.Justify) && words.Count > 0)
            {
                Align(style, words, startX);
            }

            // задача 488: выравнивание по правому краю для полей с тошками приводит к страшным последствиям.
            if (Items.Count > 0)
            {
                // When the last item is a table-of-contents entry, its final word is placed flush
                // against MaxX whatever the alignment.
                var lastItem = Items[Items.Count - 1];
                if (((TextItem)Items[Items.Count - 1].Source).IsTocItem) lastItem.Contents.ZLast().PosX = MaxX - lastItem.Contents.ZLast().Width;
            }

            foreach (FormattedItem item in Items)
            {
                // Records where each item's first and last elements landed. Items with no contents
                // keep their previous values.
                int len = item.Contents.Count;

                if (len > 0)
                {
                    Word first = item.Contents[0];
                    Word last = item.Contents[len - 1];

                    item.LastLineHeight = last.Height;
                    item.LastLinePosX = last.PosX + last.Width;
                    item.LastLinePosY = last.PosY;

                    item.FirstLineHeight = first.Height;
                    item.FirstLinePosX = first.PosX;
                    item.FirstLinePosY = first.PosY;

                    // Multiline items get -2147483647 instead of a width. A single-line width runs
                    // from the first element's left edge to the last element's right edge.
                    item.Width = item.Multiline ? -2147483647.0F : last.Width + last.PosX - first.PosX;
                }
            }
        }
    }
}
