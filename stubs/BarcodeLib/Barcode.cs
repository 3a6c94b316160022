// Stand-in for BarcodeLib (Barcode, TYPE), which no registry serves; written from the agent's calls.
// The encoding and drawing are handed on to ZXing.Net.
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace BarcodeLib
{
    public enum TYPE
    {
        EAN13
    }

    public class Barcode : IDisposable
    {
        public Color BackColor { get; set; } = Color.White;
        public Color ForeColor { get; set; } = Color.Black;
        public bool IncludeLabel { get; set; }
        public int Width { get; set; } = 300;
        public int Height { get; set; } = 150;
        public Font LabelFont { get; set; }

        /// <summary>
        /// Encode ignores its type argument and always draws EAN-13 through ZXing.Net, unlike
        /// BarcodeLib, which encodes the type it is given.
        /// </summary>
        public Image Encode(TYPE type, string data)
        {
            var renderer = new BitmapRenderer { Background = BackColor, Foreground = ForeColor };
            if (LabelFont != null)
                renderer.TextFont = LabelFont;
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.EAN_13,
                Options = new EncodingOptions { Width = Width, Height = Height, PureBarcode = !IncludeLabel },
                Renderer = renderer,
            };
            return writer.Write(data);
        }

        public void Dispose()
        {
        }
    }
}
