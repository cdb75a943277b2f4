/*
 * Checks how TextFormatter splits text into Word runs and lays them out in lines. SplitContent
 * turns a string into words, space runs and breaks. A FormattedItem holding those words is added
 * to a formatter, and Format sets each word's position, either by measuring through Graphics or
 * through a measuring function passed in.
 */
using System.Collections.Generic;
using System.Drawing;
using MELVILIA.DocEngine;
using Xunit;

namespace Tests.DocEngine
{
    public class TextFormatterTests
    {
        [Fact]
        public void SplitContentSeparatesWordsSpacesTabsAndBreaks()
        {
            // The tab becomes one space run counted as 12 spaces, and the newline becomes a
            // separate word with LineBreak set.
            List<Word> w = TextFormatter.SplitContent("ab  c\td\ne");
            Assert.Equal("ab", w[0].String);
            Assert.Equal(2, w[1].SpaceCnt);
            Assert.Equal("c", w[2].String);
            Assert.Equal(12, w[3].SpaceCnt);
            Assert.Equal("d", w[4].String);
            Assert.True(w[5].LineBreak);
            Assert.Equal("e", w[6].String);
        }

        [Fact]
        public void SpacesBeforeABreakAreKeptOnce()
        {
            // Four words: "a", the run of two spaces, the break with no spaces of its own, and
            // "b".
            List<Word> w = TextFormatter.SplitContent("a  \nb");
            Assert.Equal(4, w.Count);
            Assert.Equal(2, w[1].SpaceCnt);
            Assert.True(w[2].LineBreak);
            Assert.Equal(0, w[2].SpaceCnt);
            Assert.Equal("b", w[3].String);
        }

        static FormattedItem Item(string text, Alignment align)
        {
            var para = new ContentItem();
            var ti = new TextItem(para) { Style = new Style { HorisontalAlignment = align } };
            return new FormattedItem { Source = ti, Contents = TextFormatter.SplitContent(text) };
        }

        /// <summary>
        /// The 1×1 bitmap at 96 dpi only supplies the Graphics that measures text. MaxX is the
        /// line's right edge and RowLeft its left edge.
        /// </summary>
        static TextFormatter Formatter(float maxX)
        {
            var bmp = new Bitmap(1, 1);
            bmp.SetResolution(96, 96);
            return new TextFormatter(96) { Gfx = Graphics.FromImage(bmp), MaxX = maxX, RowLeft = 0 };
        }

        // Each character is 10 units wide, whatever the font.
        static SizeF TenPerChar(string s, Style st) { return new SizeF(s.Length * 10, 12); }

        [Fact]
        public void WordsThatOverflowGoToTheNextLine()
        {
            var f = Formatter(100);
            // At ten units a character, "aaaa bbbb" fills 90 units, and "cccc" after its space
            // would end at 140, past 100. So "cccc" starts the second line at X 0.
            FormattedItem item = Item("aaaa bbbb cccc", Alignment.Left);
            f.AddItem(item);
            f.Format(0, 0, TenPerChar);
            Word c = item.Contents.Find(w => w.String == "cccc");
            Assert.Equal(0, c.PosX);
            Assert.True(c.PosY > 0);
            Assert.True(item.Multiline);
            Assert.Equal(item.Contents[0].PosY, item.FirstLinePosY);
            Assert.Equal(c.PosY, item.LastLinePosY);
        }

        [Fact]
        public void AWordLongerThanTheLineIsCutAtTheRightEdge()
        {
            var f = Formatter(100);
            FormattedItem item = Item("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", Alignment.Left);
            f.AddItem(item);
            // No measuring function is passed, so Graphics measures; the test only asks that the
            // cut pieces rejoin to all 101 characters.
            f.Format(0, 0);
            Assert.True(item.Contents.Count > 1);
            Assert.True(item.Multiline);
            Assert.Equal(101, string.Concat(item.Contents.ConvertAll(w => w.String)).Length);
        }

        [Fact]
        public void RightAndCenterAlignmentShiftTheLine()
        {
            var f = Formatter(200);
            FormattedItem right = Item("abc", Alignment.Right);
            f.AddItem(right);
            f.Format(0, 0, TenPerChar);
            // "abc" is 30 wide, so it starts at 200 − 30 − 1 = 169. Centred, "abcd" is 40 wide and
            // starts at (200 − 40) / 2 = 80.
            Assert.Equal(200 - 30 - 1, right.Contents[0].PosX);

            f = Formatter(200);
            FormattedItem center = Item("abcd", Alignment.Center);
            f.AddItem(center);
            f.Format(0, 0, TenPerChar);
            Assert.Equal(80, center.Contents[0].PosX);
        }
    }
}
