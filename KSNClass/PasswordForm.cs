/*
 * Builds a fixed-size password dialog in code with a masked text box, OK and Cancel. OK has no
 * DialogResult of its own. Its Click handler reads the KsnPassword setting and sets the form's
 * DialogResult, which ends ShowDialog at once, so a wrong entry closes the dialog as Cancel and
 * the user gets no second try. Enter presses OK and Escape presses Cancel.
 */
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace KSNClass
{
    // Asks for the password that the host program's configuration holds (appSettings key KsnPassword).
    // ShowDialog() returns DialogResult.OK only for that password; with none configured every password is refused.
    public class PasswordForm : Form
    {
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true, Location = new Point(12, 32), Width = 256 };

        public PasswordForm()
        {
            Text = "Serialization";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(280, 100);
            Button ok = new Button { Text = "OK", Location = new Point(112, 65) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(193, 65) };
            ok.Click += (s, e) =>
            {
                string expected = ConfigurationManager.AppSettings["KsnPassword"];
                // The string == used here is an exact, case-sensitive match.
                DialogResult = !string.IsNullOrEmpty(expected) && password.Text == expected ? DialogResult.OK : DialogResult.Cancel;
            };
            Controls.Add(new Label { Text = "Password:", Location = new Point(12, 12), AutoSize = true });
            Controls.Add(password);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
