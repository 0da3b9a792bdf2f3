using System;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Licensing
{
    /// <summary>
    /// Shows the licence this copy holds and lets the user enter another key.
    /// </summary>
    internal class LicenceInfoForm : Form
    {
        private readonly TableLayoutPanel _details;

        public LicenceInfoForm()
        {
            Text = "IxnoLor Licence";
            Icon = App.Icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            _details = new TableLayoutPanel { Name = "details", AutoSize = true, ColumnCount = 2 };
            var buttonNewKey = new Button { Name = "buttonNewKey", Text = "Enter Another Key...", AutoSize = true };
            var buttonClose = new Button { Name = "buttonClose", Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttonNewKey.Click += (s, e) => ErrorHandler.EntryPoint(() =>
            {
                Manager.ActivateLicence(checkWithServerFirst: false);
                ShowDetails();
            });

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(buttonClose);
            buttons.Controls.Add(buttonNewKey);

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            layout.Controls.Add(_details);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = CancelButton = buttonClose;
            ShowDetails();
        }

        private void ShowDetails()
        {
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
