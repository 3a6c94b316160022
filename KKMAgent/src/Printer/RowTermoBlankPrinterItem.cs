/*
 * Draws one row of a thermal blank onto a Graphics. Each text in the row is taken literally or
 * looked up by its variable name in the value dictionary, then drawn in one of two ways: as a
 * single Arial string, or word by word with the words containing the highlight shown in bold.
 * CalcHeight either returns the row's fixed height or adds up the measured height of every text
 * plus the rule height, reusing the highlighted routine in measure-only mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace KKMAgent.Printer
{
    class RowTermoBlankPrinterItem : TermoBlankPrinterItem
    {
        readonly TermoRow _Row;
        readonly Dictionary<string, string> _Values;
        public RowTermoBlankPrinterItem(TermoRow row, Dictionary<string, string> vals)
        {
            _Row = row;
            _Values = vals;
        }
        public override void Draw(Graphics grfx, int currentY)
        {
            foreach (var text in _Row.Texts)
            {
                string str = GetStr(text);
                // When the highlight matches, the text's own bold setting is ignored; only the
                // matching words become bold.
                if (!IsHighlight(text, str))
                {
                    DrawString(grfx, str, text.X, currentY + text.Y, text.FontSize, IsBold(text), text.Width);
                }
                else
                {
                    DrawStringHighlighted(grfx, str, text.X, currentY + text.Y, text.FontSize, text.Width, text.Highlight);
                }
            }
            if (_Row.HrHeight > 0)
            {
                // The rule goes just below the row, at the height GetHeight reports, and spans the
                // full PageWidth.
                grfx.FillRectangle(Brushes.Black, new RectangleF(0, currentY + GetHeight(grfx), PageWidth, _Row.HrHeight));
            }
        }
        private int DrawString(Graphics grfx, string text, int x, int y, int fontSize, bool isBold, int width)
        {
            FontStyle fontStyle = isBold ? FontStyle.Bold : FontStyle.Regular;
            using Font font = new Font("Arial", fontSize, fontStyle);
            // Width 0 draws unwrapped at a point; any other width wraps inside a box 200 units
            // tall, which clips anything taller.
            if (width == 0)
            {
                grfx.DrawString(text, font, Brushes.Black, new PointF(x, y));
            }
            else
            {
                grfx.DrawString(text, font, Brushes.Black, new RectangleF(x, y, width, 200));
            }
            // Draw does not use this returned height.
            return (int)grfx.MeasureString(text, font, width).Height;
        }
        protected override int CalcHeight(Graphics grfx)
        {
            if (!_Row.IsAutoHeight)
            {
                return _Row.Height;
            }
            // Heights are stacked as if each text were on its own line, whatever its Y offset;
            // texts 20 and 35 high with HrHeight 2.5 give 57.
            return _Row.Texts.Sum(t => GetTextHeight(t, grfx)) + (int)_Row.HrHeight;
        }
        private int GetTextHeight(TermoRowText text, Graphics grfx)
        {
            string str = GetStr(text);
            if (IsHighlight(text, str))
            {
                // This is a measure-only pass (draw false), so x and y do not affect the result.
                return DrawStringHighlighted(grfx, str, text.X, 0, text.FontSize, text.Width, text.Highlight, false);
            }
            else
            {
                using Font font = GetFont(text.FontSize, IsBold(text));
                return (int)grfx.MeasureString(str, font, text.Width).Height;
            }
        }

        private bool IsBold(TermoRowText text)
        {
            var b = text.IsBold;
            if (!string.IsNullOrEmpty(text.BoldIfAttribute))
            {
                // A set BoldIfAttribute overrides IsBold: the text is bold only when the named
                // value exists and is non-empty.
                b = _Values.ContainsKey(text.BoldIfAttribute) && !string.IsNullOrEmpty(_Values[text.BoldIfAttribute]);
            }
            return b;
        }

        private string GetStr(TermoRowText text)
        {
            string str = "";
            if (text.Text != null)
            {
                // Literal Text takes precedence over Var, and with neither set the result is
                // empty.
                str = text.Text;
            }
            else if (text.Var != null)
            {
                // A Var missing from the dictionary throws KeyNotFoundException.
                str = _Values[text.Var];
            }
            return str;
        }
        private bool IsHighlight(TermoRowText text, string str)
        {
            // Only the string is lower-cased before the search; a null or empty highlight never
            // matches.
            return !string.IsNullOrEmpty(text.Highlight) && str.ToLower().Contains(text.Highlight);
        }

        private Font GetFont(int fontSize, bool isBold)
        {
            FontStyle fontStyle = isBold ? FontStyle.Bold : FontStyle.Regular;
            Font font = new Font("Arial", fontSize, fontStyle);
            return font;
        }

        private int DrawStringHighlighted(Graphics grfx, string str, int x, int y, int fontSize, int maxWidth, string highlight, bool draw = true)
        {
            using var font = GetFont(fontSize, false);
            using var fontStrong = GetFont(fontSize, true);
            // Holds the next word's position relative to (x, y).
            Point curPoint = new Point(0, 0);
            // Words are split on single spaces and placed a space's width apart; empty items from
            // repeated spaces are skipped.
            int spaceWidth = (int)grfx.MeasureString(" ", font).Width;
            string[] words = str.Split(' ');
            int h = 0;
            foreach (var word in words)
            {
                if (string.IsNullOrEmpty(word))
                {
                    continue;
                }
                var curFont = word.ToLower().Contains(highlight) ? fontStrong : font;
                SizeF wordSize = grfx.MeasureString(word, curFont);
                // A word that would pass maxWidth starts a new line one "\r\n" height lower; with
                // maxWidth 100, space 5 and words 60 and 50 wide, the second word's end would be
                // 115, so it wraps.
                if (wordSize.Width + curPoint.X > maxWidth)
                {
                    SizeF emptySpace = grfx.MeasureString("\r\n", curFont);
                    Point point = new Point(0, (int)emptySpace.Height + curPoint.Y);
                    if (draw)
                    {
                        grfx.DrawString(word, curFont, Brushes.Black, x + point.X, y + point.Y);
                    }
                    point.X += (int)wordSize.Width + spaceWidth;
                    curPoint = point;
                }
                else
                {
                    if (draw)
                    {
                        grfx.DrawString(word, curFont, Brushes.Black, x + curPoint.X, y + curPoint.Y);
                    }
                    curPoint.X += (int)wordSize.Width + spaceWidth;
                }
                // The result is the bottom of the last placed word's line, and 0 when there are no
                // words.
                h = curPoint.Y + (int)wordSize.Height;
            }
            return h;
        }
    }
}
