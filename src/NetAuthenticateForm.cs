/*
 * Sign-in dialog shown when the proxy answers 407: it shows the address being reached and takes
 * the user name, password and domain for the proxy and the service.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace DrameLix.APP
{
    /// <summary>
    /// Okno logowania do serwera proxy
    /// </summary>
    class NetAuthenticateForm : Form
    {
        public Label labelLaczenie = new Label();
        private TextBox textBoxUzytkownik = new TextBox();
        private TextBox textBoxHaslo = new TextBox();
        private TextBox textBoxDomena = new TextBox();

        public NetAuthenticateForm()
        {
            Text = "Logowanie do serwera proxy";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 170);

            labelLaczenie.SetBounds(10, 10, 340, 20);
            Controls.Add(labelLaczenie);

            _AddField("Użytkownik:", textBoxUzytkownik, 40);
            _AddField("Hasło:", textBoxHaslo, 70);
            _AddField("Domena:", textBoxDomena, 100);
            textBoxHaslo.UseSystemPasswordChar = true;

            AcceptButton = _AddButton("OK", DialogResult.OK, 190);
            CancelButton = _AddButton("Anuluj", DialogResult.Cancel, 275);
        }

        private void _AddField(String strLabel, TextBox tb, int iTop)
        {
            Label l = new Label();
            l.Text = strLabel;
            l.SetBounds(10, iTop + 3, 90, 20);
            tb.SetBounds(100, iTop, 250, 20);
            Controls.Add(l);
            Controls.Add(tb);
        }

        private Button _AddButton(String strText, DialogResult dr, int iLeft)
        {
            Button b = new Button();
            b.Text = strText;
            b.DialogResult = dr;
            b.SetBounds(iLeft, 135, 75, 25);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Zwraca dane logowania do proxy, a w cache te same dane dla adresu usługi
        /// </summary>
        public NetworkCredential GetCredentialsAll(ref CredentialCache cache)
        {
            NetworkCredential nc = new NetworkCredential(textBoxUzytkownik.Text, textBoxHaslo.Text, textBoxDomena.Text);

            cache = new CredentialCache();
            foreach (String strAuth in new String[] { "Basic", "Digest", "NTLM", "Negotiate" })
            {
                cache.Add(new Uri(labelLaczenie.Text), strAuth, nc);
            }

            return nc;
        }
    }
}
