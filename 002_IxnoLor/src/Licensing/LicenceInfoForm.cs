/*
 * Dialog that lists the licence status and details, with a button that runs activation and then
 * rebuilds the list. ShowDetails runs from the constructor and after each activation attempt, each
 * time clearing the two-column table and refilling it from Licence.
 */
using System;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Licensing
{
    /// <summary>
    /// Shows the licence this copy holds and lets the user enter another key.
    /// </summary>
    internal class LicenceInfoForm : LicenceDialog
    {
        private readonly TableLayoutPanel _details;

        public LicenceInfoForm()
            : base("IxnoLor Licence")
        {

            _details = new TableLayoutPanel { Name = "details", AutoSize = true, ColumnCount = 2 };
            var buttonNewKey = new Button { Name = "buttonNewKey", Text = "Enter Another Key...", AutoSize = true };
            var buttonClose = new Button { Name = "buttonClose", Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttonNewKey.Click += (s, e) => ErrorHandler.EntryPoint(() =>
            {
                Manager.ActivateLicence(checkWithServerFirst: false);
                // This refreshes once ActivateLicence returns, whether or not it succeeded,
                // because its result is not checked.
                ShowDetails();
            });

            Arrange(new Control[] { _details }, buttonClose, buttonNewKey);
            // Close is both the accept and the cancel button, so Enter and Escape both close the
            // form with Cancel.
            AcceptButton = CancelButton = buttonClose;
            ShowDetails();
        }

        private void ShowDetails()
        {
            // Details may be null. Each detail row then shows an empty value, through the
            // null-conditional and AddRow's ?? "", while Status is always shown.
            var d = Licence.Details;
            _details.Controls.Clear();
            AddRow("Status", Licence.Status.ToString());
            AddRow("Licence ID", d?.LicenceId);
            AddRow("Licensee", d?.LicenseeName);
            AddRow("Valid until", d?.LicenceExpiryDate.ToLocalTime().ToString("D"));
            AddRow("Last confirmed", d?.TokenDate.ToLocalTime().ToString("D"));
        }

        private void AddRow(string label, string value)
        {
            _details.Controls.Add(new Label { AutoSize = true, Text = label + ":" });
            _details.Controls.Add(new Label { AutoSize = true, Text = value ?? "" });
        }
    }
}
