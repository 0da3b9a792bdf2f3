/*
 * Builds a modal licence-expiry dialog from LicenceDetails, choosing an expired or expires-soon
 * wording and icon by comparing the expiry date with the current UTC time. It also lists the admin
 * accounts that can renew, and opens the app's root URI when the link is clicked. Show is the
 * entry point: it constructs the form, shows it over App.Window and disposes it.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using Lormevia.Common;

namespace IxnoLor.Licensing
{
    partial class ExpiryMessage : Form
    {
        ExpiryMessage(LicenceDetails details)
        {
            InitializeComponent();
            Icon = App.Icon;

            // The expiry date is compared with UtcNow and converted with ToLocalTime, so it is
            // handled as a UTC value throughout.
            if (details.LicenceExpiryDate < DateTime.UtcNow)
            {
                Text = "IxnoLor License Expired";
                labelMessage.Text = string.Format
                (
                    "Your IxnoLor license ID {0} expired on {1:D}.",
                    details.LicenceId, 
                    details.LicenceExpiryDate.ToLocalTime()
                );
                pictureError.Visible = true;
                pictureWarning.Visible = false;
            }
            else
            {
                Text = "IxnoLor License Expires Soon"; 
                // Days are counted between local calendar dates, not elapsed time. For example,
                // expiry at 00:30 tomorrow with the clock at 23:00 gives 1 day.
                int days = ((int)(details.LicenceExpiryDate.ToLocalTime().Date - DateTime.Now.Date).TotalDays);

                // A result of 0 means expiry is later today, so the remaining time is under 24
                // hours and is shown as hh:mm, e.g. "08:00" at 10:00 for an 18:00 expiry.
                if (days > 0)
                    labelMessage.Text = string.Format
                    (
                        "Your IxnoLor license ID {0} will expire in {1} day{2}, on {3:D}.",
                        details.LicenceId,
                        days, days == 1 ? "" : "s",
                        details.LicenceExpiryDate.ToLocalTime()
                    );
                else
                    labelMessage.Text = string.Format
                        (
                            "Your IxnoLor license ID {0} will expire in {1:hh\\:mm}, at {2:g}.",
                            details.LicenceId,
                            details.LicenceExpiryDate - DateTime.UtcNow,
                            details.LicenceExpiryDate.ToLocalTime()
                        );

                pictureWarning.Visible = true;
                pictureError.Visible = false;
            }

            linkActivate.Text = UriUtils.StripProtocol(App.URI.Root);

            // With no admins, both lines are blanked rather than left showing the designer
            // placeholder text.
            if (details.Admins == null || details.Admins.Count == 0)
            {
                labelAdmins.Text = "";
                textAdmins.Text = "";
            }
            else
            {
                labelAdmins.Text = details.Admins.Count > 1 ? "using any of these accounts:" : "using this account:";
                textAdmins.Text = string.Join("; ", details.Admins);
            }
        }

        void LinkActivate_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ErrorHandler.EntryPoint(() =>
            {
                Process.Start(App.URI.Root.ToString());
            });
        }

        public static void Show(LicenceDetails details)
        {
            using (var dialog = new ExpiryMessage(details))
                dialog.ShowDialog(App.Window);
        }

        void TextAdmins_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Ctrl+A arrives as control character 1, which a TextBox does not handle on its own.
            if (e.KeyChar == (char)('A' - 'A' + 1)) // Ctrl+A
            {
                e.Handled = true;
                ((TextBox)sender).SelectAll();
            }
        }
    }
}
