/*
 * The message list window: a browser filling the form, pointed by Informator at the messages
 * file, which the XSLT in the data folder turns into the list page.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DrameLix.APP
{
    /// <summary>
    /// Okno listy komunikatów
    /// </summary>
    class FormBrowser : Form
    {
        public WebBrowser webBrowser = new WebBrowser();

        public FormBrowser(Informator informator)
        {
            Text = "Komunikaty";
            ClientSize = new Size(640, 480);
            webBrowser.Dock = DockStyle.Fill;
            Controls.Add(webBrowser);
        }
    }
}
