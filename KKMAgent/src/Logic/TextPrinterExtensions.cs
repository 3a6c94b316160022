/*
 * Prints checks through an ITextPrinter, either as plain multi-line text with an optional QR code
 * or from a BlankConfig or TermoConfig template filled from TemplateValues. Every public method
 * brackets its output with OpenCheck and CloseCheck, so one call gives one complete check.
 * Template printing walks the template's rows, repeats rows that have a LoopKey once per value set
 * in RowsValues, and hands each row to FiscalPrintBlank or FiscalPrintRoutingSheet. Those two
 * select texts by IfAttribute and resolve a literal Text or a Var from SingleValues. They then
 * choose three-column, wide-first-column or single-line output; PrintTextMultiline underlies plain
 * text.
 */
using KKMAgent.KKM;
using KKMAgent.Printer;
using KKMCommon.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

// Расширения для принтера чеков.
namespace KKMAgent.Logic
{
    public static class TextPrinterExtensions
    {
        /// <summary>
        /// Печатает много строк на кассе. Завершения строк всегда `\n`.
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="text"></param>
        public static void PrintCheckMultiline(this ITextPrinter printer, string text, string qr = null)
        {
            // Everything prints inside one check, with the text first and then the QR code; a null
            // text throws in PrintTextMultiline after OpenCheck has been called.
            printer.OpenCheck(null);
            printer.PrintTextMultiline(text);
            if (!string.IsNullOrEmpty(qr))
            {
                printer.PrintQrCode(qr);
            }
            printer.CloseCheck(null);
        }

        /// <summary>
        /// Prints a routing-sheet row on the register. Child rows print first, each only if its
        /// IfAttribute is empty or present, then the row's own texts.
        /// </summary>
        private static void FiscalPrintRoutingSheet(this ITextPrinter a_printer, TermoRow a_row, TemplateValues a_values, KKmPrintStringAlign a_align = KKmPrintStringAlign.Left)
        { 
            // Recursion is depth-first: a child's own children print before it, and all children
            // print before this row's rule line and texts. This method never checks the row's own
            // IfAttribute, so top-level termo rows always print; only children are filtered here.
            if (a_row.Rows != null && a_row.Rows.Any())
            {
                foreach (var childRow in a_row.Rows)
                {
                    if (string.IsNullOrEmpty(childRow.IfAttribute) || a_values.SingleValues.ContainsKey(childRow.IfAttribute))
                    {
                        FiscalPrintRoutingSheet(a_printer, childRow, a_values, a_align);
                    }
                }
            }
            // final keeps each non-empty text for the column layouts, and finalStr joins the same
            // texts with single spaces for the one-line layout; skip_space is false only until the
            // first text is appended.
            var finalStr = "";
            List<string> final = new List<string> { };
            bool skip_space = false;
            bool isRowProduct = false;
            bool isPizzaCount = false;
            // A rule height of exactly 1 prints an underscore line; other heights print none.
            if (a_row.HrHeight == 1f)
            {
                a_printer.PrintString("_______________________________________________", a_align);
            }
            // A text whose IfAttribute is set but absent from SingleValues is skipped. Text wins
            // over Var when both are set. A Var missing from SingleValues yields an empty string,
            // so that text is dropped from final and later positions shift: a count row written
            // with 4 texts but one missing value has 3 entries and prints nothing below.
            foreach (var text in a_row.Texts)
            {
                if (string.IsNullOrEmpty(text.IfAttribute) || a_values.SingleValues.ContainsKey(text.IfAttribute))
                {
                    var str = "";
                    if (text.Text != null)
                    {
                        str = text.Text;
                    }
                    else if (text.Var != null)
                    {
                        if (a_values.SingleValues.ContainsKey(text.Var))
                        {
                            str = a_values.SingleValues[text.Var];
                        }
                    }
                    if (!string.IsNullOrEmpty(str))
                    {
                        // The ruble sign is replaced with the letter Р before printing.
                        str = str.Replace("₽", "Р");
                        final.Add(str);
                        if (a_row.LoopKey == "PRODUCT")
                        {
                            isRowProduct = true;
                        }
                        else
                        {
                            // Count fields switch the row to column output; in product rows they
                            // have no effect.
                            if (text.Var == "Change" || text.Var == "PacketsCount" || text.Var == "PizzaCount" ||
                                text.Var == "DrinksCount" || text.Var == "HotSnackCount" || text.Var == "DessertsCount" || text.Var == "CoffeeCount" || text.Var == "TeaCount")
                            {
                                isPizzaCount = true;
                            }
                        }
                        // An extra empty line is printed before the total, ahead of the row's own
                        // text.
                        if (text.Var == "TOTAL_COST")
                        {
                            a_printer.PrintString("\n");
                        }
                        // Example: texts "Итого" and "500 ₽" give finalStr "Итого 500 Р" and final
                        // ["Итого", "500 Р"].
                        if (skip_space)
                        {
                            finalStr += " ";
                        }
                        finalStr += str;
                        skip_space = true;
                    }
                }
            }
            // Count rows print in columns only with exactly 6 values (two lines of three) or 4
            // values (pairs 0-2 and 1-3); any other count prints nothing.
            if (isPizzaCount)
            {
                // Count rows use only this column output and never print finalStr. Trim('\r')
                // strips carriage returns only at the ends of each value.
                if (final.Count() == 6)
                {
                    a_printer.PrintTextFixPosition(final[0].Trim('\r'),
                        final[1].Trim('\r'),
                        final[2].Trim('\r'));
                    a_printer.PrintTextFixPosition(final[3].Trim('\r'),
                        final[4].Trim('\r'),
                        final[5].Trim('\r'));
                }
                else
                {
                    // Example: values [A, B, C, D] print as A and C on one line and B and D on the
                    // next, each with an empty third column.
                    if (final.Count()== 4)
                    {
                        a_printer.PrintTextFixPosition(final[0].Trim('\r'),
                        final[2].Trim('\r'),
                        "");
                        a_printer.PrintTextFixPosition(final[1].Trim('\r'),
                        final[3].Trim('\r'),
                        "");
                    }
                }
            }
            else
            {
                // Product rows with at least 3 values print in columns with a wide first column
                // and a 4th value on its own line; values after the 4th are dropped.
                if (isRowProduct && final.Count >= 3)
                {
                    // Example: values [Pizza, 2, 900, note] print Pizza, 2 and 900 in the
                    // wide-first-column layout, then note on its own line with a_align.
                    a_printer.PrintTextFixPositionFirstColumnBig(
                        final[0].Trim('\r'),
                        final[1].Trim('\r'),
                        final[2].Trim('\r'));
                    if (final.Count >= 4)
                    {
                        a_printer.PrintString(final[3].Trim('\r'), a_align);
                    }
                }
                else if (finalStr != "")
                    a_printer.PrintString(finalStr.Trim('\r'), a_align);
            }
        }

        /// <summary>
        /// Same as the routing-sheet version but for blank templates: the row's own IfAttribute is
        /// checked, child rows are ignored, and product rows start with an empty line.
        /// </summary>
        private static void FiscalPrintBlank(this ITextPrinter a_printer, TermoRow a_row, TemplateValues a_values, KKmPrintStringAlign a_align = KKmPrintStringAlign.Left)
        {
            // When the row's own IfAttribute fails, the method returns before printing anything,
            // including the rule line and the product blank line.
            if (!(string.IsNullOrEmpty(a_row.IfAttribute) || a_values.SingleValues.ContainsKey(a_row.IfAttribute)))
            {
                return;
            }
            var finalStr = "";
            List<string> final = new List<string> { };
            bool skip_space = false;
            bool isRowProduct = false;
            bool isPizzaCount = false;
            if (a_row.HrHeight == 1f)
            {
                a_printer.PrintString("_______________________________________________", a_align);
            }
            // The blank line is sent for every product row, and for each entry of a looped product
            // row, before its texts and even when all of them are empty.
            if (a_row.LoopKey == "PRODUCT")
            {
                a_printer.PrintString("\n");
            }
            // From here to the end the logic matches FiscalPrintRoutingSheet line for line, so a
            // layout change in one needs the same change in the other to keep blank and termo
            // checks alike.
            foreach (var text in a_row.Texts)
            {
                if (string.IsNullOrEmpty(text.IfAttribute) || a_values.SingleValues.ContainsKey(text.IfAttribute))
                {
                    var str = "";
                    if (text.Text != null)
                    {
                        str = text.Text;
                    }
                    else if (text.Var != null)
                    {
                        if (a_values.SingleValues.ContainsKey(text.Var))
                        {
                            str = a_values.SingleValues[text.Var];
                        }
                    }
                    if (!string.IsNullOrEmpty(str))
                    {
                        str = str.Replace("₽", "Р");
                        final.Add(str);
                        if (a_row.LoopKey == "PRODUCT")
                        {
                            isRowProduct = true;
                        }
                        else 
                        {
                            if (text.Var == "Change" || text.Var == "PacketsCount" || text.Var == "PizzaCount" ||
                                text.Var == "DrinksCount" || text.Var == "HotSnackCount" || text.Var == "DessertsCount" || text.Var == "CoffeeCount" || text.Var == "TeaCount")
                            {
                                isPizzaCount = true;
                            }
                        }
                        if (text.Var == "TOTAL_COST")
                        {
                            a_printer.PrintString("\n");
                        }
                        if (skip_space)
                        {
                            finalStr += " ";
                        }
                        finalStr += str;
                        skip_space = true;
                    }
                }
            }
            if (isPizzaCount)
            {
                if (final.Count() == 6)
                {
                    a_printer.PrintTextFixPosition(final[0].Trim('\r'),
                        final[1].Trim('\r'),
                        final[2].Trim('\r'));
                    a_printer.PrintTextFixPosition(final[3].Trim('\r'),
                        final[4].Trim('\r'),
                        final[5].Trim('\r'));
                }
                else {
                    if (final.Count() == 4)
                    {
                        a_printer.PrintTextFixPosition(final[0].Trim('\r'),
                        final[2].Trim('\r'),
                        "");
                        a_printer.PrintTextFixPosition(final[1].Trim('\r'),
                        final[3].Trim('\r'),
                        "");
                    }
                }
            }
            else
            {

                if (isRowProduct && final.Count >= 3)
                {
                    a_printer.PrintTextFixPositionFirstColumnBig(
                        final[0].Trim('\r'),
                        final[1].Trim('\r'),
                        final[2].Trim('\r'));
                    if (final.Count >= 4)
                    {
                        a_printer.PrintString(final[3].Trim('\r'), a_align);
                    }
                }
                else if (finalStr != "")
                    a_printer.PrintString(finalStr.Trim('\r'), a_align);
            }
        }

        /// <summary>
        /// Accepts a BlankConfig or TermoConfig; any other type prints an empty check. Loop rows
        /// print once per entry in RowsValues, which must contain the loop key, and each entry's
        /// values replace the outer ones.
        /// </summary>
        public static void PrintCheckMultilineTemplate<T>(this ITextPrinter a_printer, TemplateValues a_values, T a_template)
        {
            a_printer.OpenCheck(null);
            // The as casts give null for any other type and for a null template, so both fall
            // through to an empty check.
            BlankConfig blankTemplate = a_template as BlankConfig;
            if (blankTemplate != null)
            {
                foreach (var row in blankTemplate.Rows)
                {
                    // Only a null LoopKey means print once with the outer values; an empty string
                    // is not null, so it goes to the loop branch, which then looks up the empty
                    // key.
                    if (row.LoopKey == null)
                    {
                        a_printer.FiscalPrintBlank(row, a_values);
                    }
                    else
                    {
                        // A loop key missing from RowsValues throws KeyNotFoundException, and a
                        // null RowsValues throws NullReferenceException; an empty list prints the
                        // row zero times.
                        foreach (var ticketVals in a_values.RowsValues[row.LoopKey])
                        {
                            // Only SingleValues is set, so within a looped row an IfAttribute or
                            // Var naming an outer key counts as absent.
                            var values = new TemplateValues { SingleValues = ticketVals };
                            a_printer.FiscalPrintBlank(row, values);
                        }
                    }
                }
            }
            else 
            { 
                // Termo rows go to FiscalPrintRoutingSheet, the only path that prints nested Rows;
                // blank templates never print them.
                var termoTemplate = a_template as TermoConfig;
                if (termoTemplate != null)
                {
                    foreach (var row in termoTemplate.Rows)
                    {
                        if (row.LoopKey == null)
                        {
                            a_printer.FiscalPrintRoutingSheet(row, a_values);
                        }
                        else
                        {
                            foreach (var ticketVals in a_values.RowsValues[row.LoopKey])
                            {
                                var values = new TemplateValues { SingleValues = ticketVals };
                                a_printer.FiscalPrintRoutingSheet(row, values);
                            }
                        }
                    }
                }
            }
            //Переход на новую строку в чеке на Штрих-1Ф
            if (a_printer.GetDriver() is ShtrihmKKMDriver)
            {
                // The ten feeds are printed before CloseCheck, so they belong to the check; no
                // other driver gets them.
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
                a_printer.PrintString("\n");
            }
            a_printer.CloseCheck(null);
        }

        /// <summary>
        /// Splits on '\n' and trims '\r', so both line-ending styles print alike.
        /// </summary>
        public static void PrintTextMultiline(this ITextPrinter printer, string text, KKmPrintStringAlign align = KKmPrintStringAlign.Left)
        {
            // Example: "a\r\nb\n" prints "a", "b" and then an empty line, because a trailing
            // newline leaves an empty last piece.
            foreach (var str in text.Split('\n'))
            {
                printer.PrintString(str.Trim('\r'), align);
            }
        }
    }
}
