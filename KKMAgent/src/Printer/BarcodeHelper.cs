/*
 * Renders a barcode value as an image. GetBarcodeImage takes the string from a named single value
 * or from the Barcode field, then draws it as a QR code when the type is "qr" and as a labelled
 * EAN-13 otherwise. A null or empty value gives no image.
 */
using System.Drawing;
using System.Drawing.Imaging;
using BarcodeLib;
using QRCoder;

namespace KKMAgent.Printer
{
	public class BarcodeHelper
	{
		/// <summary>
		/// Default barcode box size, used when a template leaves width or height at zero.
		/// </summary>
		public const int WIDTH = 120;
		public const int HEIGHT = 70;

		public Image GetBarcodeImage(TemplateValues values, int width, int height, int fontSize = 7, string varName = null, string type = null)
		{
			var barcode = GetBarcode(values, varName);
			if (string.IsNullOrEmpty(barcode))
				return null;

			// Any type other than "qr", including null, falls through to EAN-13.
			return type == "qr" ? GetBarcodeQr(barcode) : GetBarcodeEan(width, height, fontSize, barcode);
		}

		private Image GetBarcodeQr(string barcode)
		{
			using var qrCodeGenerator = new QRCodeGenerator();
			using var qrCodeData = qrCodeGenerator.CreateQrCode(barcode, QRCodeGenerator.ECCLevel.Q);
			using var qrCode = new QRCode(qrCodeData);
			// GetGraphic(20) draws each module as 20 pixels, so the QR size depends on the data
			// and ignores width and height.
			return qrCode.GetGraphic(20);
		}

		private static Image GetBarcodeEan(int width, int height, int fontSize, string barcode)
		{
			using (var barCode = new Barcode())
			{
				barCode.BackColor = Color.White;
				barCode.ForeColor = Color.Black;
				barCode.IncludeLabel = true;
				barCode.Width = width;
				barCode.Height = height;
				barCode.LabelFont = new Font("Arial", fontSize);

				var image = barCode.Encode(TYPE.EAN13, barcode);
				return image;
			}
		}

		private string GetBarcode(TemplateValues values, string varName)
		{
			// A named variable is read with the dictionary indexer, so it must exist in
			// SingleValues.
			return !string.IsNullOrEmpty(varName) ? values.SingleValues[varName] : values.Barcode;
		}

		public static string GetFromAutoNumber(long autoNo)
		{
			// Adds a fixed offset, so auto number 5 becomes "490000000005".
			return (autoNo + 490000000000).ToString();
		}
	}
}
