/*
 * Starts the agent: it builds the device manager, agent and HTTP server, wires them together and
 * starts them. It then runs the settings window on the UI thread until the window closes, and
 * stops everything afterwards. The tray icon lives for the whole run and is disposed after
 * shutdown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KKMAgent.Logic;
using KKMAgent.OrderList;
using NLog;

namespace KKMAgent
{
    static class Program
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised when the window closes, before the parts stop.
        /// </summary>
        public static event EventHandler AppExit;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            _Logger.Info("Start, agent {0}", Properties.Settings.Default.AgentId);

            var form = new SettingsForm();
            using (var notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "ККМ-агент", Visible = true })
            {
                UIHelper.Instance.SetNotifyIcon(notifyIcon);

                var deviceManager = new DeviceManager();
                var agent = new Agent(deviceManager);
                // DeviceManager and Agent refer to each other, so the agent is set once both exist
                // and before either Init runs.
                deviceManager.SetAgent(agent);
                deviceManager.CheckPrintComplete += (o, e) => agent.PrintChekLog(e.Order, e.FD);
                // BeginInvoke runs Application.Restart on the form's UI thread, whatever thread
                // raises the event.
                deviceManager.RestartApp += (o, e) => form.BeginInvoke((Action)Application.Restart);
                var httpServer = new HttpServer(deviceManager);

                deviceManager.Init();
                agent.Init(Properties.Settings.Default.AgentId);
                httpServer.Start();
                OrderListManager.StartUpdateTimer(Properties.Settings.Default.AgentId);
                agent.GetQueuePrintCheck().ClearOutdatedFiles();

                Application.Run(form);

                // AppExit fires before the agent, server and devices stop, so its handlers can
                // still use them.
                AppExit?.Invoke(null, EventArgs.Empty);
                agent.Stop();
                httpServer.Stop();
                deviceManager.Dispose();
            }
            _Logger.Info("Exit");
        }
    }
}
