/*
 * Prints non-fiscal text documents on a fiscal device through the IFptr driver. OpenCheck runs the
 * injected cancel, clears the electronic-receipt flag and begins a non-fiscal document. The print
 * methods then set text, alignment, font and wrap parameters and run printText. CloseCheck ends
 * the document and runs the injected cut, so calls belong between OpenCheck and CloseCheck. Every
 * layout calculation uses a line width that is queried from the device once and then cached.
 */
using Atol.Drivers10.Fptr;
using KKMCommon.Messages;
using System;

namespace KKMAgent.Logic {
    internal class AtolTextPrinter : ITextPrinter {
        private IFptr _Atol;
        /// <summary>
        /// Begin, end and print calls are passed to this delegate with a short label instead of
        /// being called on the driver here.
        /// </summary>
        private readonly Action<Func<IFptr, int>, string> ExecuteCommand;
        private readonly Action CancelCheck;
        private readonly Action CutCheck;
        /// <summary>
        /// Zero means the width has not been queried yet, and GetCharLineLength replaces it on
        /// first use.
        /// </summary>
        private int _charLineLength = 0;
        private const int FONT_NORMAL = 1;
        private const int FONT_LARGE = 2;
        private const int PARAM_TEXT = 65536;
        private const int PARAM_TEXT_WRAP = 65537;
        private const int PARAM_ALIGNMENT = 65538;
        private const int PARAM_FONT = 65539;
        private const int PARAM_FONT_DOUBLE_WIDTH = 65540;
        private const int PARAM_FONT_DOUBLE_HEIGHT = 65541;
        private const int PARAM_RECEIPT_ELECTRONICALLY = 65572;
        private const int PARAM_DATA_TYPE = 65587;
        private const int PARAM_RECEIPT_LINE_LENGTH = 65601;
        private const int DATA_TYPE_RECEIPT_LINE_LENGTH = 47;
        private const int TEXT_WRAP_WORDS = 1;
        public AtolTextPrinter (IFptr atol, Action<Func<IFptr, int>, string> executeCommand, Action cancelCheck, Action cutCheck) {
            _Atol = atol;
            ExecuteCommand = executeCommand;
            CutCheck = cutCheck;
            CancelCheck = cancelCheck;
        }
        public void OpenCheck (KkmPrint task) {
            // The injected cancel runs before the electronic flag is cleared and the non-fiscal
            // document begins.
            CancelCheck.Invoke ();            
            _Atol.setParam (PARAM_RECEIPT_ELECTRONICALLY, false);
            
            ExecuteCommand.Invoke (a => a.beginNonfiscalDocument (), "begin doc");
            
        }

        public void CloseCheck (KkmPrint task) {
            ExecuteCommand.Invoke (a => a.endNonfiscalDocument (), "end doc");
            // The cut runs only after the document has been ended.
            CutCheck.Invoke ();
        }

        public void PrintLeftAndRigth (string left, string right, bool spades = false) {
            // With width 36, left "Total" (5) and right "100.00" (6) there are 25 padding spaces.
            // If the texts fill the line, a single space joins them and PrintString splits the
            // result.
            var totalMID = GetCharLineLength () - right.Length - left.Length;
            if (totalMID > 0) {
                PrintString (left + new String (' ', totalMID) + right);
            } else {
                PrintString (left + " " + right);
            }
        }

        private int GetCharLineLength () {
            if (_charLineLength == 0) {
                // The width is requested for the normal font, so it counts normal-size characters.
                _Atol.setParam (PARAM_DATA_TYPE, DATA_TYPE_RECEIPT_LINE_LENGTH);
                _Atol.setParam (PARAM_FONT, FONT_NORMAL);
                _Atol.queryData ();
                _charLineLength = (int)_Atol.getParamInt (PARAM_RECEIPT_LINE_LENGTH);
                // If the device reports zero, 36 is used and cached, so the query is not repeated.
                if (_charLineLength == 0) {
                    _charLineLength = 36;
                }
            }
            return _charLineLength;
        }

        public void FillChar (char ch) {
            PrintString (new String (ch, GetCharLineLength ()));
        }

        public void PrintString (string caption, KKmPrintStringAlign align = KKmPrintStringAlign.Left, bool bold = false) {
            int lineLength = GetCharLineLength ();
            // Text is cut at fixed positions, not at words. With width 36, 80 characters print as
            // 36, 36 and 8, and an empty string still prints one empty line.
            while (caption.Length > lineLength) {
                PrintStringIn (caption.Substring (0, lineLength), align, bold);
                caption = caption.Substring (lineLength);
            }
            PrintStringIn (caption, align, bold);
        }

        private void PrintStringIn (string caption, KKmPrintStringAlign align, bool bold, bool isLarge = false) {
            _Atol.setParam (PARAM_TEXT, caption);
            // The driver alignment values are 0 for left, 1 for center and 2 for right, and Left
            // and any unknown value both give 0.
            switch (align) {
                case KKmPrintStringAlign.Center:
                    _Atol.setParam (PARAM_ALIGNMENT, 1);
                    break;
                case KKmPrintStringAlign.Right:
                    _Atol.setParam (PARAM_ALIGNMENT, 2);
                    break;
                default:
                    _Atol.setParam (PARAM_ALIGNMENT, 0);
                    break;
            }
            _Atol.setParam (PARAM_FONT, isLarge ? FONT_LARGE : FONT_NORMAL);
            _Atol.setParam (PARAM_FONT_DOUBLE_WIDTH, isLarge);
            _Atol.setParam (PARAM_FONT_DOUBLE_HEIGHT, isLarge);
            // Word wrapping is requested from the driver, which matters for large text because
            // PrintLargeText passes it on without splitting.
            _Atol.setParam (PARAM_TEXT_WRAP, TEXT_WRAP_WORDS);
            ExecuteCommand.Invoke (a => a.printText (), "print text");
        }
        public void PrintLargeTextLeftAndRight (string left, string right) {
            var w = GetCharLineLength ();
            // Large text is double width, so only half the normal width fits. With width 36, left
            // 4 and right 6 characters leave a gap of 8 spaces.
            var gap = (w / 2) - right.Length - left.Length;
            var text = left + (gap > 0 ? new String (' ', gap) : " ") + right;
            PrintLargeText (text);
        }

        public void PrintLargeText (string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left) {
            PrintStringIn (text, align, true, true);
        }
    }
}
