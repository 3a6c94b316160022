using System;
using System.Configuration;
using System.Windows.Forms;
using KKMAgent.KKM;

namespace KKMAgent
{
    /// <summary>
    /// The agent's window: its settings, edited and saved.
    /// </summary>
    public class SettingsForm : Form
    {
        /// <summary>
        /// The PrinterName that prints blanks and route sheets as text on the fiscal register.
        /// </summary>
        public static string m_fiscalPrinterName = "Фискальный регистратор";

        public static bool _isDriverTermoprinter => (KKMDriverType)Properties.Settings.Default.KkmDriver == KKMDriverType.Termoprinter;

        public static void SaveParameters()
        {
            // Mono writes a setting that was never read as an empty value, so each is read first.
            foreach (SettingsProperty property in Properties.Settings.Default.Properties)
            {
                Properties.Settings.Default[property.Name] = Properties.Settings.Default[property.Name];
            }
            Properties.Settings.Default.Save();
        }

        public SettingsForm()
        {
            Text = "ККМ-агент: настройки";
            ClientSize = new System.Drawing.Size(480, 420);
            var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = Properties.Settings.Default, ToolbarVisible = false };
            var saveButton = new Button { Text = "Сохранить", Dock = DockStyle.Bottom, Height = 32 };
            saveButton.Click += (o, e) =>
            {
                SaveParameters();
                UIHelper.Instance.Notify("Настройки сохранены. Перезапустите ККМ-агент, чтобы они вступили в силу");
            };
            Controls.Add(grid);
            Controls.Add(saveButton);
        }
    }
}
