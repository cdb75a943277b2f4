// Stand-in for BarcodeLib (namespace BarcodeStandard): draws a barcode of a field's value as a
// bitmap, handing the encoding on to ZXing.Net.
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace BarcodeStandard
{
    public static class Barcode
    {
        /// <summary>Barcode of the kind named ("Code128", "EAN13", "QR", …), sized for the resolution.</summary>
        public static Bitmap Encode(string type, string data, int resolution)
        {
            BarcodeFormat format;
            switch ((type ?? "").ToUpperInvariant())
            {
                case "QR": case "QRCODE": format = BarcodeFormat.QR_CODE; break;
                case "EAN13": format = BarcodeFormat.EAN_13; break;
                case "CODE39": format = BarcodeFormat.CODE_39; break;
                default: format = BarcodeFormat.CODE_128; break;
            }
            bool square = format == BarcodeFormat.QR_CODE;
            var writer = new BarcodeWriter
            {
                Format = format,
                Options = new EncodingOptions
                {
                    Width = resolution * (square ? 1 : 2),
                    Height = square ? resolution : resolution / 2,
                    Margin = 0,
                    PureBarcode = true,
                },
            };
            Bitmap bmp = writer.Write(data);
            bmp.SetResolution(resolution, resolution);
            return bmp;
        }
    }
}
