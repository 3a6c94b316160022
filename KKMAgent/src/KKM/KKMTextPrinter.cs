/*
 * Lays out receipt text in fixed-width columns and forwards each line to the driver. Layout
 * methods pad with spaces up to the driver's character line length, which is fetched on first use
 * and cached. Large text goes through the same driver call with both bold and large flags set.
 * OpenCheck cancels any open check through a callback from the owner and then starts non-fiscal
 * mode; CloseCheck ends that mode and cuts the paper.
 */
using System;
using KKMCommon.Messages;
using KKMAgent.Logic;

namespace KKMAgent.KKM
{
    class KKMTextPrinter : ITextPrinter
    {
        private IKKMDriver _Driver;
        /// <summary>
        /// KKMDevice supplies its CancelCurrentCheck here, so the text printer cancels checks the
        /// same way the device does.
        /// </summary>
        private readonly Action CancelCheck;
        
        public IKKMDriver GetDriver()
        {
            return _Driver;
        }

        public KKMTextPrinter(IKKMDriver driver, Action cancelCheck)
        {
            _Driver = driver;
            CancelCheck = cancelCheck;
        }

        public void OpenCheck(KkmPrint task)
        {
            CancelCheck();
            _Driver.OpenNonFiscal();
        }

        public void CloseCheck(KkmPrint task)
        {
            _Driver.CloseNonFiscal();
            _Driver.CutCheck();
        }

        public void PrintLeftAndRigth(string left, string right, bool spades = false)
        {
            // On a 32-character line, "ИТОГ" and "=270.00" get 32 - 4 - 7 = 21 spaces between
            // them. When the texts do not fit, a single space separates them.
            int dif = GetCharLineLength() - right.Length - left.Length;
            if (dif > 0)
            {
                PrintString(left + new string(' ', dif) + right, KKmPrintStringAlign.Left);
            }
            else
            {
                PrintString(left + " " + right, KKmPrintStringAlign.Left);
            }
        }

        /// <summary>
        /// Zero means not fetched yet, so a driver that reports 0 is queried again on every call.
        /// </summary>
        private int _charLineLength = 0;
        private int GetCharLineLength()
        {
            if (_charLineLength == 0)
            {
                _charLineLength = _Driver.GetCharLineLength();
            }
            return _charLineLength;
        }

        public void FillChar(char ch)
        {
            PrintString(new string(ch, GetCharLineLength()), KKmPrintStringAlign.Left);
        }

        public void PrintString(string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false)
        {
            _Driver.PrintString(caption, align, bold, false);
        }

        public void PrintLargeTextLeftAndRight(string left, string right)
        {
            // On a 32-character line half is 16, so "ИТОГ" and "=270.00" get 16 - 4 - 7 = 5
            // spaces.
            var l = GetCharLineLength();
            // Large text is double width, so only half the line is available. With no room, the
            // halves are joined by one space, as in PrintLeftAndRigth.
            string str = left + new string(' ', Math.Max(1, l / 2 - right.Length - left.Length)) + right;

            PrintLargeText(str, KKmPrintStringAlign.Left);
        }

        public void PrintLargeTextLeftAndRightThird(string a_left, string a_center, string a_right)
        {
            int l = GetCharLineLength();
            // Three columns of l/3 each; too-long texts are parted by one space.
            string str = a_left + new string(' ', Math.Max(1, l / 3 - a_center.Length - a_left.Length)) + a_center;
            str = str + new string(' ', Math.Max(1, l / 3 - a_right.Length - a_center.Length)) + a_right;

            PrintLargeText(str, KKmPrintStringAlign.Left);
        }

        public void PrintTextFixPositionFirstColumnBig(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            int LineLength = GetCharLineLength();
            
            // The first column takes 65% of the line and the other two split the rest: 32
            // characters give 20 and 6. A left text longer than 18 characters is cut to 18
            // characters plus two spaces, and its remainder is printed as a second line.
            int cf = (int)(GetCharLineLength() * 0.65);
            int cs = (LineLength - cf) / 2;

            string str1 = a_left;
            string str2 = "";
            string str3 = a_center;
            string str4 = a_right;

            char sym = ' ';
            if (str1.Length > cf - 2)
            {
                str1 = str1.Substring(0, cf - 2);
                str1 += new string(sym, 2);
                str2 = a_left.Substring(cf - 2);
            }
            else
            {
                if (a_left.Length <= cf - 2)
                {
                    str1 += new string(sym, cf - a_left.Length);
                }
            }

            str1 += str3;
            if (str3.Length < cs)
            {
                str1 += new string(sym, cs - str3.Length);
            }
            str1 += str4;

            PrintString(str1, KKmPrintStringAlign.Left, a_bold);
            if (str2 != "")
            {
                PrintString(str2, KKmPrintStringAlign.Left, a_bold);
            }

        }

        public void PrintTextFixPosition(string a_left, string a_center, string a_right, bool a_bold = false)
        {
            // Three equal columns of a third of the line each. A too-long left text is cut to c -
            // 2 characters plus two spaces and the rest is dropped; the centre and right texts are
            // only padded, never cut.
            int c = GetCharLineLength() / 3;

            string str1 = a_left;
            string str2 = a_center;
            string str3 = a_right;

            char sym = ' ';
            if (str1.Length > c - 2)
            {
                str1 = str1.Substring(0, c - 2);
                str1 += new string(sym, 2);
            }
            else
            {
                if (a_left.Length <= c - 2)
                {
                    str1 += new string(sym, c - a_left.Length);
                }
            }

            str1 += str2;
            if (str2.Length < c)
            {
                str1 += new string(sym, c - str2.Length);
            }
            str1 += str3;
            if (str3.Length < c)
            {
                str1 += new string(sym, c - str3.Length);
            }

            PrintString(str1, KKmPrintStringAlign.Left, a_bold);
        }

        public void PrintLargeText(string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left)
        {
            _Driver.PrintString(text, align, true, true);
        }

        public void PrintQrCode(string qr)
        {
            _Driver.PrintQrCode(qr);
        }
    }

    public enum CheckType
    {
        /// <summary>
        /// Passed to the driver's OpenCheck to choose a sale check or a return check.
        /// </summary>
        Income = 0,
        Return = 1,
    }
}
