/*
 * Password prompt with a masked text box and an OK button that Enter also triggers; the caller
 * shows it, then reads IsOK and Password.
 */
using System;
using System.Windows.Forms;

namespace KKMAgent
{
    /// <summary>
    /// Asks for the report password.
    /// </summary>
    public class PasswordForm : Form
    {
        private readonly TextBox _PasswordBox;

        public bool IsOK { get; private set; }

        public string Password => _PasswordBox.Text;

        public PasswordForm()
        {
            Text = "Пароль";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(260, 80);
            _PasswordBox = new TextBox { Left = 10, Top = 10, Width = 240, UseSystemPasswordChar = true };
            var okButton = new Button { Text = "OK", Left = 170, Top = 45, Width = 80, DialogResult = DialogResult.OK };
            // IsOK is set only here, so closing the window any other way leaves it false.
            okButton.Click += (o, e) =>
            {
                IsOK = true;
                Close();
            };
            Controls.Add(_PasswordBox);
            Controls.Add(okButton);
            AcceptButton = okButton;
        }
    }
}
