using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using NLog;

namespace KKMAgent.Printer
{
	/// <summary>
	/// Prints a TermoConfig template on a thermal printer: one item per row, all on one page, as long
	/// as the items when they are longer than the printer's page.
	/// </summary>
	public class TermoBlankPrinter
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private readonly BarcodeHelper _BarcodeHelper;

		public TermoBlankPrinter(BarcodeHelper barcodeHelper)
		{
			_BarcodeHelper = barcodeHelper;
		}

		/// <summary>
		/// x and y move the whole blank from the page's corner; null leaves it there.
		/// </summary>
		public void Print(TemplateValues values, TermoConfig termoConfig, string printerName, int? x, string documentName, int? y)
		{
			var items = GetItems(termoConfig.Rows, values).ToList();
			var pd = new PrintDocument();
			pd.DocumentName = documentName;
			pd.PrinterSettings.PrinterName = printerName;
			var paper = pd.DefaultPageSettings.PaperSize;
			int height;
			using (var bitmap = new Bitmap(1, 1))
			using (var graphics = Graphics.FromImage(bitmap))
			{
				height = items.Sum(item => item.GetHeight(graphics)) + (y ?? 0);
			}
			// A sheet longer than the printer's page gets one page of its own length.
			pd.DefaultPageSettings.PaperSize = new PaperSize(documentName, paper.Width, Math.Max(height, paper.Height));
			pd.PrintPage += (o, e) =>
			{
				try
				{
					e.Graphics.TranslateTransform(x ?? 0, y ?? 0);
					var currentY = 0;
					foreach (var item in items)
					{
						item.PageWidth = paper.Width;
						item.Draw(e.Graphics, currentY);
						currentY += item.GetHeight(e.Graphics);
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Error print termo blank {0} {1}", ex, ex.InnerException);
				}
				e.HasMorePages = false;
			};
			pd.Print();
			PrintQueueMonitoring.Instance.AddTask(documentName, printerName);
		}

		/// <summary>
		/// Loop rows give one item per entry of their list; a row or child row whose IfAttribute is
		/// absent is skipped, and child rows come before their row, as on the register.
		/// </summary>
		private static IEnumerable<TermoBlankPrinterItem> GetItems(IEnumerable<TermoRow> rows, TemplateValues values)
		{
			foreach (var row in rows)
			{
				if (!string.IsNullOrEmpty(row.IfAttribute) && !values.SingleValues.ContainsKey(row.IfAttribute))
				{
					continue;
				}
				foreach (var item in GetItems(row.Rows, values))
				{
					yield return item;
				}
				if (row.LoopKey == null)
				{
					yield return new RowTermoBlankPrinterItem(row, values.SingleValues);
				}
				else
				{
					foreach (var loopValues in values.RowsValues[row.LoopKey])
					{
						yield return new RowTermoBlankPrinterItem(row, loopValues);
					}
				}
			}
		}
	}

	/// <summary>
	/// One printed piece of a thermal blank. The height is measured once.
	/// </summary>
	public abstract class TermoBlankPrinterItem
	{
		private int? _Height;

		public float PageWidth { get; set; }

		public abstract void Draw(Graphics grfx, int currentY);

		protected abstract int CalcHeight(Graphics grfx);

		public int GetHeight(Graphics grfx)
		{
			if (!_Height.HasValue)
			{
				_Height = CalcHeight(grfx);
			}
			return _Height.Value;
		}
	}
}
