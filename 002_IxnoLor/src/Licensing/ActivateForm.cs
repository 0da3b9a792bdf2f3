using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Licensing
{
    /// <summary>
    /// Takes a licence key and has the server validate it; closes with OK once the key has
    /// activated this copy.
    /// </summary>
    internal class ActivateForm : LicenceDialog
    {
        private readonly TextBox _textKey;
        private readonly Label _labelStatus;
        private readonly Button _buttonActivate;

        /// <summary>
        /// What to tell the user after a successful activation
        /// </summary>
        public string ResultMessage { get; private set; }

        public ActivateForm()
            : base("Activate IxnoLor")
        {

            var labelKey = new Label { AutoSize = true, Text = "Licence key:", Margin = new Padding(0, 0, 0, 4) };
            _textKey = new TextBox { Name = "textKey", Width = 360 };
            _labelStatus = new Label { Name = "labelStatus", AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.Firebrick, Margin = new Padding(0, 8, 0, 8) };
            _buttonActivate = new Button { Name = "buttonActivate", Text = "Activate", AutoSize = true, Enabled = false };
            var buttonCancel = new Button { Name = "buttonCancel", Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _textKey.TextChanged += (s, e) => _buttonActivate.Enabled = _textKey.Text.Trim().Length > 0;
            _buttonActivate.Click += (s, e) => ErrorHandler.EntryPoint(ActivateKey);

            Arrange(new Control[] { labelKey, _textKey, _labelStatus }, buttonCancel, _buttonActivate);
            AcceptButton = _buttonActivate;
            CancelButton = buttonCancel;
        }

        private void ActivateKey()
        {
            _labelStatus.Text = "Validating the key...";
            Cursor = Cursors.WaitCursor;
            try
            {
                AsyncHelper.RunSync(() => Licence.ValidateActivationKey(_textKey.Text, CancellationToken.None));
            }
            catch (MessageException ex)
            {
                // The key stays in the box, so a mistyped one can be corrected.
                _labelStatus.Text = ex.Message;
                return;
            }
            catch (OperationCanceledException)
            {
                // An expired licence: the expiry message has been shown.
                _labelStatus.Text = "";
                return;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            ResultMessage = $"IxnoLor is activated. Licence ID {Licence.Details.LicenceId}, valid until {Licence.Details.LicenceExpiryDate.ToLocalTime():D}.";
            DialogResult = DialogResult.OK;
        }
    }
}
