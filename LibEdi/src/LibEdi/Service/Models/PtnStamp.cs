using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace LibEdi.Service.Models
{
	/// <summary>Draws the image of a stamp (a seal) for a signer that has none: the name and the code in a double ring.</summary>
	public static class PtnStamp
	{
		private const int Size = 300;

		public static byte[] GetStampImageData(string name, string code)
		{
			using (var bmp = new Bitmap(Size, Size))
			using (var g = Graphics.FromImage(bmp))
			using (var pen = new Pen(Color.Blue, 4))
			using (var font = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold))
			using (var ms = new MemoryStream())
			{
				g.Clear(Color.Transparent);
				g.DrawEllipse(pen, 4, 4, Size - 8, Size - 8);
				g.DrawEllipse(pen, 30, 30, Size - 60, Size - 60);
				var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				g.DrawString(name ?? string.Empty, font, Brushes.Blue, new RectangleF(45, 60, Size - 90, Size - 150), fmt);
				g.DrawString(code ?? string.Empty, font, Brushes.Blue, new RectangleF(45, Size - 100, Size - 90, 40), fmt);
				bmp.Save(ms, ImageFormat.Png);
				return ms.ToArray();
			}
		}
	}
}
