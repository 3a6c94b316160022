/*
 * Implements ITextPrinter by collecting lines in memory between OpenCheck and CloseCheck, then
 * drawing them on one page of the Windows printer named by task.WinPrinterName. CloseCheck lays
 * out, top to bottom, a fixed header, the collected lines, a QR area that always takes no space,
 * and a fixed footer. Each drawing step returns the height it used. The three fixed-position
 * methods print nothing and PrintQrCode throws.
 */
using KKMCommon.Messages;
using KKMAgent.KKM;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace KKMAgent.Logic
{
    class WindowsTextPrinter : ITextPrinter
    {
        /// <summary>
        /// Printable width in page units; every row spans it.
        /// </summary>
        private const int PageWidth = 260;
        /// <summary>
        /// Character count above which a left text plus right text no longer share one row.
        /// </summary>
        private const int CharsWidth = 40;
        private const string FontName = "MERCURY-114.1-TORNADO_V.3";

        private struct PrintLine
        {
            public string Text;
            public string RightText;
            public KKmPrintStringAlign Align;
            public bool IsBold;
            public bool IsLarge;

            /// <summary>
            /// Maps the check alignment to GDI+ alignment: Right becomes Far, Center stays Center,
            /// and anything else becomes Near.
            /// </summary>
            public StringAlignment StringAlignment
            {
                get
                {
                    switch (Align)
                    {
                        case KKmPrintStringAlign.Center:
                            return StringAlignment.Center;
                        case KKmPrintStringAlign.Right:
                            return StringAlignment.Far;
                        default:
                            return StringAlignment.Near;
                    }
                }
            }
        }

        /// <summary>
        /// Created only by OpenCheck, so the adding methods need OpenCheck called first.
        /// </summary>
        private List<PrintLine> _Lines;

        public IKKMDriver GetDriver()
        {
            return null;
        }

        public void OpenCheck(KkmPrint task)
        {
            _Lines = new List<PrintLine>();
        }

        public void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right)
        {
        }
        public void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false)
        {
        }
        public void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false)
        {
        }

        /// <summary>
        /// The buffered lines are drawn only when the print job raises PrintPage. There is a single
        /// page, so lines past its end are not printed.
        /// </summary>
        public void CloseCheck(KkmPrint task)
        {
            using var pd = new PrintDocument()
            {
                PrinterSettings =
                {
                    PrinterName = task.WinPrinterName
                }
            };

            pd.PrintPage += (o, e) =>
            {
                int y = PrintHeader(e.Graphics, 0);

                foreach (var line in _Lines)
                {
                    y += PrintLineItem(line, e.Graphics, y);
                }

                if (task.FD != null)
                {
                    y += PrintQRCode(task.FD, task.IsReturn, e.Graphics, y);
                }

                PrintFooter(e.Graphics, y);
            };
            pd.Print();
        }

        /// <summary>
        /// Draws one buffered line and returns the height used: 24 for large rows and 12 for normal
        /// ones, doubled when the right text wraps. Right text is drawn right-aligned over the same
        /// row as the left text. When left, a space and right together exceed 40 characters, the
        /// right text splits at its first space: the part before it stays on the row and the rest
        /// moves below. Example: a 30-character left text with right text "12 x 150.00" gives 42,
        /// so "12" stays, "x 150.00" drops a row, and a normal line returns 24.
        /// </summary>
        private int PrintLineItem(PrintLine line, Graphics gfx, int currentY)
        {
            using var font = new Font(FontName, (line.IsLarge ? 16 : 8), (line.IsBold ? FontStyle.Bold : FontStyle.Regular));
            using var format = new StringFormat()
            {
                Alignment = line.StringAlignment
            };

            var rect = new Rectangle(0, currentY, PageWidth, (line.IsLarge ? 24 : 12));
            gfx.DrawString(line.Text, font, Brushes.Black, rect, format);
            if (!string.IsNullOrEmpty(line.RightText))
            {
                format.Alignment = StringAlignment.Far;

                if ((line.Text + " " + line.RightText).Length > CharsWidth)
                {
                    int idx = line.RightText.IndexOf(' ');
                    // A space at index 0 gives no first part, so that case takes the whole-text
                    // path below.
                    if (idx > 0)
                    {
                        gfx.DrawString(line.RightText.Substring(0, idx), font, Brushes.Black, rect, format);
                        gfx.DrawString(line.RightText.Substring(idx + 1), font, Brushes.Black, new Rectangle(rect.X, rect.Y + rect.Height, rect.Width, rect.Height), format);

                        return rect.Height * 2;
                    }
                    // With no space to part it at, the right text goes whole onto the next line.
                    gfx.DrawString(line.RightText, font, Brushes.Black, new Rectangle(rect.X, rect.Y + rect.Height, rect.Width, rect.Height), format);
                    return rect.Height * 2;
                }
                else
                {
                    // Every '=' is replaced by '≡', but only when the right text fits on the row.
                    gfx.DrawString(line.RightText.Replace('=', '≡'), font, Brushes.Black, rect, format);
                }
            }

            return rect.Height;
        }

        /// <summary>
        /// Always returns 0, so CloseCheck leaves no space for the fiscal data.
        /// </summary>
        private int PrintQRCode(CheckFiscalData fd, bool isReturn, Graphics gfx, int currentY)
        {
            return 0;
        }

        /// <summary>
        /// Three centered lines of 18, 14 and 18 units plus a rule take 55 units in all before the
        /// first item.
        /// </summary>
        private int PrintHeader(Graphics gfx, int currentY)
        {
            currentY += PrintHeaderFooterLine(gfx, currentY, "ООО", true);
            currentY += PrintHeaderFooterLine(gfx, currentY, "\"Образцовая торговля\"", false);
            currentY += PrintHeaderFooterLine(gfx, currentY, "ДОБРО ПОЖАЛОВАТЬ!", true);
            currentY += PrintHLine(gfx, currentY);
            return currentY;
        }

        private int PrintFooter(Graphics gfx, int currentY)
        {
            currentY += PrintHeaderFooterLine(gfx, currentY, "СПАСИБО", true);
            currentY += PrintHeaderFooterLine(gfx, currentY, "ЗА ПОКУПКУ!", true);
            currentY += PrintHLine(gfx, currentY, true);
            return currentY;
        }

        private int PrintHeaderFooterLine(Graphics gfx, int currentY, string text, bool isBold)
        {
            using var font = new Font(FontName, (isBold ? 10 : 8), (isBold ? FontStyle.Bold : FontStyle.Regular));

            using var format = new StringFormat()
            {
                Alignment = StringAlignment.Center
            };

            var rect = new Rectangle(0, currentY, PageWidth, (isBold ? 18 : 14));
            gfx.DrawString(text, font, Brushes.Black, rect, format);
            return rect.Height;
        }

        /// <summary>
        /// Draws a one-unit rule but advances 5, leaving a gap under it.
        /// </summary>
        private int PrintHLine(Graphics gfx, int currentY, bool light=false)
        {
            var rect = new Rectangle(0, currentY, PageWidth, 1);
            gfx.FillRectangle(light ? Brushes.LightGray : Brushes.Black, rect);
            return 5;
        }

        public void PrintLargeText(string text, KKmPrintStringAlign align)
        {
            _Lines.Add(new PrintLine()
            {
                Text = text,
                IsLarge = true,
                Align = align
            });
        }

        public void PrintLargeTextLeftAndRight(string left, string right)
        {
            _Lines.Add(new PrintLine()
            {
                Text = left,
                RightText = right,
                IsLarge = true,
                Align = KKmPrintStringAlign.Left
            });
        }

        /// <summary>
        /// With spades set, the left text is prefixed and the right text suffixed with the
        /// character 'Ќ'.
        /// </summary>
        public void PrintLeftAndRigth(string left, string right, bool spades=false)
        {
            if (spades)
            {
                left = "Ќ" + left;
                right = right + "Ќ";
            }

            _Lines.Add(new PrintLine()
            {
                Text = left,
                RightText = right,
                Align = KKmPrintStringAlign.Left
            });
        }

        /// <summary>
        /// Always adds 20 copies of the character, centered, regardless of CharsWidth.
        /// </summary>
        public void FillChar(char ch)
        {
            _Lines.Add(new PrintLine()
            {
                Text = new string(ch, 20),
                Align = KKmPrintStringAlign.Center
            });
        }

        public void PrintString(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false)
        {
            _Lines.Add(new PrintLine()
            {
                Text = text,
                Align = align,
                IsBold = bold
            });
        }

        public void PrintQrCode(string qr)
        {
            throw new NotSupportedException();
        }
    }
}
