/*
 * Holds a printer name and template key-value pairs for a cancellation print.
 */
using System.Collections.Generic;

namespace KKMAgent.Printer
{
	public class CancelOrderData
	{
		public string PrinterName;
		public Dictionary<string, string> TemplateData;
	}
}
