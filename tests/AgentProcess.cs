using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace KKMAgent.Tests
{
    /// <summary>
    /// Test helper: the agent started as a user starts it (mono KKMAgent.exe under the test run's X
    /// display), from a copy of its build in a folder of its own, with its user settings written to
    /// the user.config that the program reads, and its register tape and label file in that folder.
    /// </summary>
    public sealed class AgentProcess : IDisposable
    {
        public static readonly string BuildDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AgentProcess).Assembly.Location), "../../../../KKMAgent/bin/Debug/net48"));
        public static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");

        public readonly string Id = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Dir;
        private readonly Dictionary<string, string> _Settings;
        private Process _Process;
        private bool _OwnsHttp;
        public readonly Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

        public AgentProcess(Dictionary<string, string> settings = null, Dictionary<string, string> appSettings = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "kkm-tests", Id);
            CopyDirectory(BuildDir, Dir);
            _Settings = new Dictionary<string, string> { { "AgentId", Id } };
            foreach (var setting in settings ?? new Dictionary<string, string>())
                _Settings[setting.Key] = setting.Value;
            var configPath = Path.Combine(Dir, "KKMAgent.exe.config");
            var config = File.ReadAllText(configPath);
            foreach (var setting in appSettings ?? new Dictionary<string, string>())
                config = config.Replace("<add key=\"" + setting.Key + "\" value=\"\" />", "<add key=\"" + setting.Key + "\" value=\"" + setting.Value + "\" />")
                    .Replace("<add key=\"" + setting.Key + "\" value=\"true\" />", "<add key=\"" + setting.Key + "\" value=\"" + setting.Value + "\" />");
            File.WriteAllText(configPath, config);
            WriteUserConfig();
        }

        public string Home => Path.Combine(Dir, "home");
        public string TapePath => Path.Combine(Dir, "tape.txt");
        public string LabelsPath => Path.Combine(Dir, "labels.xml");
        public string LogPath => Path.Combine(Dir, "logs", "kkmagent.log");
        public string Tape => File.Exists(TapePath) ? File.ReadAllText(TapePath) : "";
        public string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        /// <summary>
        /// Mono keeps user settings in $HOME/.local/share/KKMAgent/KKMAgent.exe_Url_(hash of the exe's url)/user.config.
        /// </summary>
        public string UserConfigPath
        {
            get
            {
                var url = new Uri(Path.Combine(Dir, "KKMAgent.exe")).AbsoluteUri;
                var hash = string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(url)).Select(b => b.ToString("x2")));
                return Path.Combine(Home, ".local/share/KKMAgent", "KKMAgent.exe_Url_" + hash, "user.config");
            }
        }

        private void WriteUserConfig()
        {
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <configSections>\n" +
                "    <sectionGroup name=\"userSettings\" type=\"System.Configuration.UserSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\">\n" +
                "      <section name=\"KKMAgent.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" requirePermission=\"false\" />\n" +
                "    </sectionGroup>\n  </configSections>\n  <userSettings><KKMAgent.Properties.Settings>\n");
            foreach (var setting in _Settings)
                text.AppendFormat("  <setting name=\"{0}\" serializeAs=\"String\"><value>{1}</value></setting>\n", setting.Key, WebUtility.HtmlEncode(setting.Value));
            text.Append("</KKMAgent.Properties.Settings></userSettings>\n</configuration>\n");
            Directory.CreateDirectory(Path.GetDirectoryName(UserConfigPath));
            File.WriteAllText(UserConfigPath, text.ToString());
        }

        /// <summary>
        /// Starts the program and waits until its HTTP port answers, which it opens after joining the broker.
        /// </summary>
        public AgentProcess Start(bool waitForHttp = true)
        {
            var start = new ProcessStartInfo("mono", "KKMAgent.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["KKM_TAPE"] = TapePath;
            start.EnvironmentVariables["FENLEFEN_LABELS"] = LabelsPath;
            foreach (var variable in EnvironmentVariables)
                start.EnvironmentVariables[variable.Key] = variable.Value;
            _Process = Process.Start(start);
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
            _OwnsHttp = waitForHttp;
            if (waitForHttp && !Broker.WaitFor(() => Answers(), 60))
                throw new Exception("The agent did not answer on its HTTP port. Log:\n" + Log);
            return this;
        }

        private static bool Answers()
        {
            try
            {
                Post("/kkm/info", "");
                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        public void Stop()
        {
            if (_Process == null || _Process.HasExited)
                return;
            _Process.Kill();
            _Process.WaitForExit();
            // The next agent binds the same HTTP port.
            if (_OwnsHttp)
                Broker.WaitFor(() => !Answers(), 10);
        }

        public void Dispose()
        {
            Stop();
            foreach (var queue in new[] { "PrintCheck_", "PrintKkmService_", "Payment_", "PrintBlank_", "RoutingSheet_" })
                Broker.Use(ch => ch.QueueDelete(queue + Id, false, false));
        }

        public static string Post(string path, object body, string origin = null)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (origin != null)
                    client.Headers["Origin"] = origin;
                return client.UploadString("http://127.0.0.1:12888" + path, body as string ?? JsonConvert.SerializeObject(body));
            }
        }

        /// <summary>
        /// The tape once it holds the text, or what it holds when the time is up.
        /// </summary>
        public string WaitTape(string text, int seconds = 30)
        {
            Broker.WaitFor(() => Tape.Contains(text), seconds);
            return Tape;
        }

        public void Publish(string exchange, object message)
        {
            Broker.Publish(exchange, Id, JsonConvert.SerializeObject(message));
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            // What a run of the build left beside it (its tape, its labels) stays there.
            foreach (var file in Directory.GetFiles(from).Where(f => !f.EndsWith(".txt") && !f.EndsWith(".xml")))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
    }
}
