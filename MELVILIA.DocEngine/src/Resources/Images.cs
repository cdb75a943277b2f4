/*
 * Each property draws a new 200 × 48 pixel bitmap through Stamp, so every read returns a fresh
 * Bitmap that the caller owns and must dispose. Stamp clears the bitmap to transparent, draws a
 * 3-pixel frame in the given colour, then centres the word in bold 14-pixel text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MELVILIA.DocEngine.Resources
{
    /// <summary>Status stamps printed over a document: a framed word in the stamp's colour.</summary>
    public static class Images
    {
        public static Bitmap imgDocImported { get { return Stamp("ПРИЙНЯТО", Color.DarkGreen); } }
        public static Bitmap imgDocReturned { get { return Stamp("ПОВЕРНУТО", Color.DarkRed); } }
        public static Bitmap imgDocDelivered { get { return Stamp("ДОСТАВЛЕНО", Color.DarkBlue); } }
        public static Bitmap imgDocCanceled { get { return Stamp("АНУЛЬОВАНО", Color.DarkRed); } }
        public static Bitmap blocked { get { return Stamp("ЗАБЛОКОВАНО", Color.DarkRed); } }

        static Bitmap Stamp(string text, Color color)
        {
            var bmp = new Bitmap(200, 48);
            bmp.SetResolution(96, 96);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var pen = new Pen(color, 3))
            using (var brush = new SolidBrush(color))
            using (var font = new Font("DejaVu Sans", 14, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // The frame runs from 2,2 to 197,45. A 3-pixel pen is centred on that line, so the
                // outer edge reaches pixel 198.5, which still fits inside the 200 × 48 bitmap.
                g.DrawRectangle(pen, 2, 2, bmp.Width - 5, bmp.Height - 5);
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(text, font, brush, new RectangleF(0, 0, bmp.Width, bmp.Height), sf);
            }
            return bmp;
        }
    }
}
