/*
 * Trial-copy dialog whose buttons depend on NagOption. LicenceRequired offers only Close and
 * Activate, while the other options also offer Continue Trial. For RegularNoButtons, a one-second
 * WinForms timer counts _secondsLeft down from WaitSeconds before Continue is enabled. Activate
 * runs licence activation and sets OK only when the licence then reads Activated. The caller
 * therefore gets OK from Continue or from a successful activation, and Cancel from Close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Licensing
{
    /// <summary>
    /// Tells a user without a licence that this is a trial copy. OK lets the feature run: at once
    /// for a Regular nag, after a short wait for RegularNoButtons, and for LicenceRequired only once
    /// a licence has been activated from the form.
    /// </summary>
    internal class NagForm : LicenceDialog
    {
        private const int WaitSeconds = 5;

        private readonly Label _labelMessage;
        private readonly Button _buttonContinue;
        private readonly Button _buttonActivate;
        private readonly Button _buttonClose;
        private readonly Timer _timer;
        private int _secondsLeft = WaitSeconds;

        public NagForm(NagOption option)
            : base("IxnoLor - Trial Copy")
        {
            _labelMessage = new Label
            {
                Name = "labelMessage",
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 0, 0, 12),
                Text = option == NagOption.LicenceRequired
                    ? "This feature needs a licence. Activate IxnoLor with your licence key to use it."
                    : "You are using a trial copy of IxnoLor. Please buy a licence to go on using it without interruptions.",
            };
            _buttonContinue = new Button { Name = "buttonContinue", Text = "Continue Trial", AutoSize = true, DialogResult = DialogResult.OK };
            _buttonActivate = new Button { Name = "buttonActivate", Text = "Activate...", AutoSize = true };
            _buttonClose = new Button { Name = "buttonClose", Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            _buttonActivate.Click += (s, e) => ErrorHandler.EntryPoint(ActivateLicence);

            // Arrange lays the buttons out from the right. Close is therefore rightmost, with
            // Continue (if present) and then Activate to its left.
            if (option == NagOption.LicenceRequired)
                Arrange(new Control[] { _labelMessage }, _buttonClose, _buttonActivate);
            else
                Arrange(new Control[] { _labelMessage }, _buttonClose, _buttonContinue, _buttonActivate);
            // In every option, Escape closes the form with Cancel.
            CancelButton = _buttonClose;

            // While the countdown runs, no AcceptButton is set, so Enter cannot skip the wait.
            // CountDown sets one when it ends.
            if (option == NagOption.RegularNoButtons)
            {
                // The user waits before the trial goes on.
                _buttonContinue.Enabled = false;
                _buttonContinue.Text = $"Continue Trial ({_secondsLeft})";
                _timer = new Timer { Interval = 1000 };
                _timer.Tick += (s, e) => CountDown();
                _timer.Start();
            }
            else
            {
                // Enter continues the trial for Regular. For LicenceRequired, which has no
                // Continue button, Enter opens activation.
                AcceptButton = option == NagOption.Regular ? _buttonContinue : _buttonActivate;
            }
        }

        private void CountDown()
        {
            // The decrement comes before the test. With WaitSeconds 5, the button first reads (5)
            // and then (4), (3), (2), (1) on the first four ticks. The fifth tick reaches 0 and
            // falls through to enable the button, about five seconds after the timer starts.
            if (--_secondsLeft > 0)
            {
                _buttonContinue.Text = $"Continue Trial ({_secondsLeft})";
                return;
            }
            _timer.Stop();
            _buttonContinue.Text = "Continue Trial";
            _buttonContinue.Enabled = true;
            AcceptButton = _buttonContinue;
        }

        private void ActivateLicence()
        {
            // Both conditions must hold. A true return from ActivateLicence leaves the dialog open
            // if the status is then something other than Activated, such as Expired or
            // Unvalidated.
            if (Manager.ActivateLicence(checkWithServerFirst: false) && Licence.Status == LicenceStatus.Activated)
            {
                DialogResult = DialogResult.OK;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // _timer is created only for RegularNoButtons, so it is null for the other options.
            if (disposing)
                _timer?.Dispose();
            base.Dispose(disposing);
        }
    }
}
