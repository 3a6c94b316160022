/*
 * Records each document sent to a printer, with file name, printer and local send time, in one
 * process-wide list, and logs it.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace KKMAgent.Printer
{
	/// <summary>
	/// Keeps the documents sent to printers, with printer and time.
	/// </summary>
	public class PrintQueueMonitoring
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public static readonly PrintQueueMonitoring Instance = new PrintQueueMonitoring();

		private readonly List<Tuple<string, string, DateTime>> _Tasks = new List<Tuple<string, string, DateTime>>();

		public void AddTask(string fileName, string printerName)
		{
			// The lock serialises concurrent adds; nothing here removes entries, so the list only
			// grows.
			lock (_Tasks)
			{
				_Tasks.Add(Tuple.Create(fileName, printerName, DateTime.Now));
			}
			Logger.Info("Document {0} sent to printer {1}", fileName, printerName);
		}
	}
}
