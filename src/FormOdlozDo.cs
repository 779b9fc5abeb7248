/*
 * "Snooze until" dialog: the user picks the date and time at which the tray icon comes back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DrameLix.APP
{
    /// <summary>
    /// Okno wyboru terminu przypomnienia
    /// </summary>
    class FormOdlozDo : Form
    {
        /// <summary>
        /// The picker's value is read back through DateTimeValue after the dialog closes.
        /// </summary>
        private DateTimePicker dateTimePicker = new DateTimePicker();

        public FormOdlozDo()
        {
            Text = "Odłóż do";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(260, 80);

            dateTimePicker.Format = DateTimePickerFormat.Custom;
            dateTimePicker.CustomFormat = "yyyy-MM-dd HH:mm";
            // The picker starts one hour ahead of now, so pressing OK without changing anything
            // sets a one-hour snooze.
            dateTimePicker.Value = DateTime.Now.AddHours(1);
            dateTimePicker.SetBounds(10, 10, 240, 20);
            Controls.Add(dateTimePicker);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(90, 45, 75, 25);
            Controls.Add(ok);
            // Both buttons carry a DialogResult, so a click closes the modal dialog with OK or
            // Cancel; AcceptButton and CancelButton also map Enter and Escape to them.
            AcceptButton = ok;

            Button cancel = new Button();
            cancel.Text = "Anuluj";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(175, 45, 75, 25);
            Controls.Add(cancel);
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the picker's value whichever button closed the dialog, so the caller has to
        /// check the dialog result before using it.
        /// </summary>
        public DateTime DateTimeValue
        {
            get { return dateTimePicker.Value; }
        }
    }
}
