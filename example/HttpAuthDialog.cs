/*
 * Lays out a fixed-size credentials form and exposes the three typed values read-only. Both
 * buttons carry a DialogResult, so either one closes a ShowDialog call with OK or Cancel. Enter
 * and Escape trigger them through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Example
{
    /// <summary>
    /// The proxy credentials prompt: domain, user and password, OK or Cancel.
    /// </summary>
    public class HttpAuthDialog : Form, IHttpAuthDialog
    {
        private readonly TextBox _domain = new TextBox();
        private readonly TextBox _username = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };

        public HttpAuthDialog()
        {
            Text = "Proxy authentication";
            ClientSize = new Size(300, 140);
            var y = 10;
            // Each label and box share a row, and rows are 30 pixels apart: starting at 10, three
            // rows leave y at 100 for the buttons.
            foreach (var (label, box) in new[] { ("Domain", _domain), ("User", _username), ("Password", _password) })
            {
                // The label sits 3 pixels lower than its box so the text lines up with the box's
                // text.
                Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), Width = 70 });
                box.Location = new Point(90, y);
                box.Width = 200;
                Controls.Add(box);
                y += 30;
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(130, y) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, y) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Domain => _domain.Text;

        public string Username => _username.Text;

        public string Password => _password.Text;
    }
}
