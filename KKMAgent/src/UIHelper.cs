using System.Threading;
using System.Windows.Forms;
using NLog;

namespace KKMAgent
{
    /// <summary>
    /// Notifications for the cashier: each text goes to the log and, when the program has its tray
    /// icon, to a balloon on it. Called from worker threads.
    /// </summary>
    public class UIHelper
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        public static readonly UIHelper Instance = new UIHelper();

        private NotifyIcon _NotifyIcon;
        private SynchronizationContext _Context;

        /// <summary>
        /// Called on the UI thread, which then shows the balloons.
        /// </summary>
        public void SetNotifyIcon(NotifyIcon notifyIcon)
        {
            _NotifyIcon = notifyIcon;
            _Context = SynchronizationContext.Current;
        }

        public void Notify(string text)
        {
            _Logger.Info("Notify: {0}", text);
            var icon = _NotifyIcon;
            if (icon == null)
            {
                return;
            }
            SendOrPostCallback show = _ => icon.ShowBalloonTip(5000, "ККМ-агент", text, ToolTipIcon.Info);
            if (_Context != null)
            {
                _Context.Post(show, null);
            }
            else
            {
                show(null);
            }
        }
    }
}
