/*
 * Prints a one-page service ticket on the Windows printer named in the request. A bold 16-point
 * header shows the current short time, then each item's title is wrapped in a 240-unit column with
 * its count, if any, at x 250. Each row moves the vertical position down by its measured height
 * plus 5.
 */
using KKMCommon.Messages;
using System.Drawing;
using System.Drawing.Printing;

namespace KKMAgent.Logic
{
    public class ServiceCheckPrinter
    {
        public void Print(PrintServiceCheckRequest request)
        {
            using var pd = new PrintDocument()
            {
                PrinterSettings =
                {
                    PrinterName = request.PrinterName
                }
            };

            pd.PrintPage += (o, e) =>
            {
                int y = PrintHeader(e.Graphics);

                using var font = new Font("Arial", 14, FontStyle.Regular);
                foreach (var item in request.Items)
                {
                    y += PrintItem(e.Graphics, y, font, item);
                }

                // Draws a one-unit mark 50 units below the last row; everything goes on one page,
                // since HasMorePages is never set.
                e.Graphics.DrawLine(Pens.Black, 0, y + 50, 1, y + 50);
            };
            pd.Print();
        }

        private int PrintHeader(Graphics grfx)
        {
            using var font = new Font("Arial", 16, FontStyle.Bold);
            return PrintItem(grfx, 0, font, new ServiceCheckItem()
            {
                Title = "Заказ от " + System.DateTime.Now.ToShortTimeString()
            });
        }

        private static int PrintItem(Graphics grfx, int y, Font font, ServiceCheckItem item)
        {
            // Measuring with the same 240 width as the draw rectangle makes the returned height
            // include wrapped lines. For a title measured 22 high, the next row starts 27 lower.
            var textSize = grfx.MeasureString(item.Title, font, 240);
            grfx.DrawString(item.Title, font, Brushes.Black, new RectangleF(0, y, 240, 1000), new StringFormat());

            if (item.Count != null)
            {
                grfx.DrawString(item.Count.ToString(), font, Brushes.Black, 250, y);
            }

            return (int)textSize.Height + 5;
        }
    }
}
