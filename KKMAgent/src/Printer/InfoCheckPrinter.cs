/*
 * Prints an info check from title/value items. Each item becomes one entry of the "Rows" list, the
 * embedded info_check template is parsed, and the job is queued on TaskQueue for the configured
 * printer, where BlankPrinter draws it.
 */
using System.Collections.Generic;
using System.Linq;
using KKMAgent.Logic;
using KKMCommon.Messages;

namespace KKMAgent.Printer
{
	public class InfoCheckPrinter
	{
		private readonly BlankPrinter _BlankPrinter;
		private readonly TemplatesListConfig _Templates;

		internal InfoCheckPrinter(BlankPrinter printer)
		{
			_BlankPrinter = printer;
		}

		public void Print(InfoCheckItem[] infoCheck)
		{
			var values = new TemplateValues
			{
				SingleValues = new Dictionary<string, string>(),
				RowsValues = new Dictionary<string, List<Dictionary<string, string>>>
				{
					{
						"Rows", infoCheck.Select(RowTemplateValues).ToList()
					}
				}
			};
			var template = Properties.Resources.info_check;

			var receiptTemplate = BlankConfig.GetFromString(template);

			TaskQueue.AddTask(
				Properties.Settings.Default.PrinterName,
				() =>
				{
					try
					{
						// Print errors are discarded and the task always reports success.
						_BlankPrinter.Print(values, receiptTemplate, Properties.Settings.Default.PrinterName, "z-report");
					}
					catch
					{
					}
					return true;
				});
		}

		private Dictionary<string, string> RowTemplateValues(InfoCheckItem row)
		{
			return new Dictionary<string, string>
			{
				{ "Title", row.Title },
				{ "Value", row.Value },
				{ "Header", row.Header ? "1" : null }
			};
		}
	}
}
