using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace KKMAgent.Tests
{
    /// <summary>
    /// Test helper: the PDF files that the CUPS printer PDF writes, read with pdftotext.
    /// </summary>
    public static class Printed
    {
        /// <summary>
        /// The text of the first PDF printed since the given time that holds the marker, or null.
        /// </summary>
        public static string WaitPdf(DateTime since, string marker, int seconds = 40)
        {
            string text = null;
            Broker.WaitFor(() => (text = Texts(since).FirstOrDefault(t => t.Contains(marker))) != null, seconds);
            return text;
        }

        private static string[] Texts(DateTime since)
        {
            if (!Directory.Exists(AgentProcess.PdfDir))
                return new string[0];
            return new DirectoryInfo(AgentProcess.PdfDir).GetFiles("*.pdf")
                .Where(f => f.LastWriteTime >= since.AddSeconds(-1))
                .Select(f => Run("pdftotext", "-layout \"" + f.FullName + "\" -"))
                .ToArray();
        }

        public static string Run(string file, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
