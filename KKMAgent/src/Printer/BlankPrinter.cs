/*
 * Prints a form laid out by a template through System.Drawing printing. Print wires a PrintPage
 * handler that calls DrawRows. DrawRows walks the template rows, draws each through DrawRow
 * (tables, texts, barcodes, pictures) plus horizontal rules, and stops once the vertical position
 * passes Height. Two counters live in Print and are passed by ref, so each new page resumes where
 * the last one stopped: the next template row, and the position inside a looped row's value list.
 * Afterwards the job is registered with PrintQueueMonitoring under fileName.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;

namespace KKMAgent.Printer
{
	public class BlankPrinter
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Set on each page: Width from the printable area, used for rules, and Height as a fixed
		/// 1150 limit, also used as the wrap-box height in DrawString.
		/// </summary>
		private float Width;
		private int Height;

		private readonly BarcodeHelper _BarcodeHelper;

		public BlankPrinter(BarcodeHelper barcodeHelper)
		{
			_BarcodeHelper = barcodeHelper;
		}


		public void Print(TemplateValues values, BlankConfig template, string printerName, string fileName)
		{
			using var pd = new PrintDocument();
			// Names the spool job after ORDER_ID when present, e.g. "123.xml".
			if (values.SingleValues.ContainsKey("ORDER_ID"))
				pd.DocumentName = values.SingleValues["ORDER_ID"] + ".xml";
			pd.PrinterSettings.PrinterName = printerName;

			var startRow = 0;
			var startLoopIndex = 0;
			pd.PrintPage += (o, e) =>
			{
				try
				{
					Width = e.PageSettings.PrintableArea.Width;
					Height = 1150;
					// DrawRows returns true once all rows are done, so another page is requested
					// while it returns false. Exceptions are logged, not rethrown.
					e.HasMorePages = !DrawRows(e.Graphics, values, template, ref startRow, ref startLoopIndex);
				}
				catch (Exception ex)
				{
					Logger.Error("Error print blank {0} {1}", ex, ex.InnerException);
				}
			};
			pd.Print();
			PrintQueueMonitoring.Instance.AddTask(fileName, printerName);
		}

		private void DrawPictures(Graphics grfx, TemplateValues values, TermoRow row, int currentY)
		{
			foreach (var bc in row.Barcodes)
			{
				// A zero size falls back to 120×70. The image is generated at double size with
				// font 14, then drawn into the width×height box.
				var width = bc.Width > 0 ? bc.Width : BarcodeHelper.WIDTH;
				var height = bc.Height > 0 ? bc.Height : BarcodeHelper.HEIGHT;
				using (var image = _BarcodeHelper.GetBarcodeImage(values, width * 2, height * 2, 14, bc.VarName, bc.Type))
				{
					if (image != null)
					{
						grfx.DrawImage(image, new Rectangle(bc.X, currentY + bc.Y, width, height));
					}
				}
			}

			foreach (var pictur in row.Pictures)
			{
				// Sources resolve against the running assembly's directory. A missing or
				// unreadable file is logged and the remaining pictures still draw.
				var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), pictur.Source);
				try
				{
					using (var bmp = new Bitmap(path))
					{
						grfx.DrawImage(bmp, new Rectangle(pictur.X, currentY + pictur.Y, pictur.Width, pictur.Height));
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Error print image. {0} {1}", path, ex);
				}
			}
		}

		private bool DrawRows(Graphics grfx, TemplateValues values, BlankConfig template, ref int printedRows,
			ref int startLoopIndex)
		{
			// Each page starts at y 0; rows finished on earlier pages are skipped.
			var currentY = 0;
			foreach (var row in template.Rows.Skip(printedRows))
			{
				if (row.LoopKey == null)
				{
					currentY += DrawRow(grfx, currentY, row, values);
				}
				else
				{
					// Draws once per item of RowsValues[LoopKey], using that item as the single
					// values and skipping items printed on earlier pages. When the page breaks
					// here, printedRows is not advanced, so the next page continues this row.
					foreach (var loopValue in values.RowsValues[row.LoopKey].Skip(startLoopIndex))
					{
						currentY += DrawRow(grfx, currentY, row,
							new TemplateValues { SingleValues = loopValue });
						startLoopIndex++;
						if (currentY > Height)
						{
							return false;
						}
					}
				}
				// The rule is drawn only if the row's IfAttribute is absent or present, but its
				// height is added either way.
				if (row.HrHeight > 0.0)
				{
					if (string.IsNullOrEmpty(row.IfAttribute)
							|| values.SingleValues.ContainsKey(row.IfAttribute))
					{
						grfx.FillRectangle(Brushes.Black,
							new RectangleF(0, currentY, Width, row.HrHeight));
					}
				}
				currentY += (int)row.HrHeight;
				printedRows++;
				// Reset after a finished row so the next looped row starts at its first item.
				startLoopIndex = 0;
				// The check runs after drawing: with Height 1150, a row ending at 1160 prints
				// fully and the next row starts a new page.
				if (currentY > Height)
				{
					return false;
				}
			}
			return true;
		}

		private int DrawRow(Graphics grfx, int currentY, TermoRow row, TemplateValues vals)
		{

			// A hidden row returns 0 and takes no space.
			if (!string.IsNullOrEmpty(row.IfAttribute) && !vals.SingleValues.ContainsKey(row.IfAttribute))
				return 0;

			// Row height is the largest of the configured Height, the tallest table, and the
			// bottom of any text.
			var maxY = row.Height;

			var maxTableHeight = 0;
			if (row.Tables.Count > 0)
			{
				maxTableHeight = row.Tables.Max(table => DrawTable(grfx, currentY, table, vals));
			}
			if (maxY < maxTableHeight)
			{
				maxY = maxTableHeight;
			}

			foreach (var text in row.Texts)
			{
				// Literal Text wins over Var. A Var missing from the values leaves the text empty,
				// and empty text is not drawn.
				if (string.IsNullOrEmpty(text.IfAttribute) || vals.SingleValues.ContainsKey(text.IfAttribute))
				{
					var textToPrint = "";
					if (text.Text != null)
					{
						textToPrint = text.Text;
					}
					else if (text.Var != null && vals.SingleValues.ContainsKey(text.Var))
					{
						textToPrint = vals.SingleValues[text.Var];
					}
					if (!string.IsNullOrEmpty(textToPrint))
					{
						// With MarginTop, the text sits below everything measured so far (maxY 40,
						// MarginTop 5 gives 45); otherwise it sits at its fixed Y.
						var y1 = text.MarginTop.HasValue ? (maxY + text.MarginTop.Value) : text.Y;
						var rowHeight = DrawString(grfx, textToPrint, text.X, currentY + y1, text.FontSize,
							IsBold(text, vals), text.Width, text.Allignment);
						if (rowHeight > 0 && (rowHeight + y1) > maxY)
						{
							maxY = rowHeight + y1;
						}
					}
				}
			}
			// Barcodes and pictures do not change the returned height.
			DrawPictures(grfx, vals, row, currentY);
			return maxY;
		}

		private bool IsBold(TermoRowText text, TemplateValues vals)
		{
			var isBold = text.IsBold;
			// BoldIfAttribute overrides IsBold: the text is bold only when that key holds a
			// non-empty value.
			if (!string.IsNullOrEmpty(text.BoldIfAttribute))
			{
				isBold = vals.SingleValues.ContainsKey(text.BoldIfAttribute)
						 && !string.IsNullOrEmpty(vals.SingleValues[text.BoldIfAttribute]);
			}
			return isBold;
		}

		private int DrawTable(Graphics grfx, int y, Table table, TemplateValues values)
		{
			// Returns table.Y plus the drawn rows' heights, so the table's offset counts toward
			// the row height.
			var rowY = table.Y;
			// A table tied to an empty list draws nothing but still reports its offset.
			if (!string.IsNullOrEmpty(table.IfAttribute)
				&& values.RowsValues[table.IfAttribute].Count == 0)
			{
				return rowY;
			}
			foreach (var tableRow in table.Rows)
			{
				rowY += DrawTableRow(grfx, tableRow, table.X, rowY + y, table.BorderWidth, values);
			}
			return rowY;
		}

		private int DrawTableRow(Graphics grfx, TableRow row, int x, int y, int border, TemplateValues values)
		{
			using var brush = new SolidBrush(Color.Black);
			// At least row.Size is returned, even for an empty loop list.
			var maxY = row.Size;
			if (row.Looped)
			{
				var rowY = y;

				foreach (var vals in values.RowsValues[row.Var])
				{
					var rowX = x;
					foreach (var cell in row.Cells)
					{
						// A zero font size defaults to half the row height, and the margin centres
						// it: Size 20 gives font 10 and margin 5.
						var fontSize = cell.FontSize == 0 ? row.Size / 2 : cell.FontSize;
						var margin = (row.Size - fontSize) / 2;

						// A cell Var missing from the item falls back to the cell's literal Text.
						if (cell.Var != null && vals.ContainsKey(cell.Var))
							DrawString(grfx, vals[cell.Var], rowX + margin, rowY + margin, fontSize,
								cell.Bold, cell.Size, "left");
						else
						{
							DrawString(grfx, cell.Text, rowX + margin, rowY + margin, fontSize,
								cell.Bold, cell.Size, "left");
						}

						// Vertical borders go at both edges of each cell, then lines span the
						// row's top and bottom.
						grfx.FillRectangle(brush, new Rectangle(rowX, rowY, border, row.Size));
						rowX += cell.Size;
						grfx.FillRectangle(brush, new Rectangle(rowX, rowY, border, row.Size));
					}
					grfx.FillRectangle(brush, new Rectangle(x, rowY, rowX - x, border));
					rowY += row.Size;
					grfx.FillRectangle(brush, new Rectangle(x, rowY, rowX - x, border));
				}
				// Example: three items of Size 20 give 60, which replaces the default 20.
				if (maxY < (rowY - y))
				{
					maxY = rowY - y;
				}
			}
			else
			{
				var rowX = x;
				foreach (var cell in row.Cells)
				{
					var fontSize = cell.FontSize == 0 ? row.Size / 2 : cell.FontSize;
					var margin = (row.Size - fontSize) / 2;

					if (cell.Var != null && values.SingleValues.ContainsKey(cell.Var))
					{
						DrawString(grfx, values.SingleValues[cell.Var], rowX + margin, y + margin,
							fontSize, cell.Bold, cell.Size, "left");
					}
					else
					{
						DrawString(grfx, cell.Text, rowX + margin, y + margin, fontSize,
							cell.Bold, cell.Size, "left");
					}

					grfx.FillRectangle(brush, new Rectangle(rowX, y, border, row.Size));
					rowX += cell.Size;
					grfx.FillRectangle(brush, new Rectangle(rowX, y, border, row.Size));
				}
				grfx.FillRectangle(brush, new Rectangle(x, y, rowX - x, border));
				grfx.FillRectangle(brush, new Rectangle(x, y + row.Size, rowX - x, border));
			}
			return maxY;
		}

		private int DrawString(Graphics grfx, string text, int x, int y, int fontSize, bool isBold, int width, string allignment)
		{
			var fontStyle = isBold ? FontStyle.Bold : FontStyle.Regular;
			using var font = new Font("Arial", fontSize, fontStyle);
			using var brush = new SolidBrush(Color.Black);
			using var format = new StringFormat { LineAlignment = StringAlignment.Near, Alignment = StringAlignment.Near };
			if (allignment == "right")
			{
				format.Alignment = StringAlignment.Far;
			}
			else if (allignment == "left")
			{
				format.Alignment = StringAlignment.Near;
			}
			else if (allignment == "center")
			{
				format.Alignment = StringAlignment.Center;
			}
			// Without a width the text is drawn unwrapped at a point; with one it wraps inside a
			// box Height tall.
			if (width == 0)
			{
				grfx.DrawString(text, font, brush, new PointF(x, y),
					format);
			}
			else
			{
				grfx.DrawString(text, font, brush, new RectangleF(x, y, width, Height),
					format);
			}
			// One line's height for unwrapped text, otherwise the measured wrapped height, which
			// DrawRow uses to grow the row.
			return width == 0
				? font.Height
				: (int)grfx.MeasureString(text, font, width).Height;
		}
	}
}
