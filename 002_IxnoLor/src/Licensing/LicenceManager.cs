/*
 * Gates features on licence status: an activated licence passes at once, and otherwise a nag
 * dialog decides, either as a hard requirement or as an occasional reminder. Nag keeps static
 * counters across calls that control how often the reminder appears and in which mode. The other
 * methods check activation with the server and show the expiry, activation or licence details
 * dialogs.
 */
using Lormevia.Common;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxnoLor.Licensing
{
    static class LicenceManager
    {
        /////////////////////////////////////////////////////////////////////////////////////

        private static class Nag
        {
            #region constants

            /// <summary>
            /// Cost units during which the reminder is shown only by chance; once _count passes
            /// this, every check that does not require a licence shows the dialog.
            /// </summary>
            private const int FreeCalls = 3;

            private const int MaxNags = 6;

            private const double ProbabilityStart = 0.3;
            private const double ProbabilityCap = 0.9;
            private const double ProbabilityStep = 0.2;

            #endregion

            #region static fields

            private static int _count = 0;
            private static int _countNags = 0;

            private static double _probability = 0;

            private static bool _lastResult = true;

            private static System.Random _random = new System.Random();

            #endregion

            #region static methods

            /// <summary>
            /// A required licence always shows the dialog. Otherwise cost is added to _count;
            /// within FreeCalls the dialog is certain after a non-OK result, and else it is shown
            /// with a probability that starts at 0.3 and rises by 0.2 per cost unit, up to 0.9.
            /// Example with cost 1: 0.3, 0.5, 0.7, and the fourth call always nags. Returns true
            /// when the dialog is skipped or closes with OK.
            /// </summary>
            public static bool Check(bool licenceRequired, int cost)
            {
                bool showNag = true;

                if (!licenceRequired)
                {
                    _count += cost;
                    if (_count <= FreeCalls)
                    {
                        if (!_lastResult)
                        {
                            showNag = true;
                        }
                        else
                        {
                            _probability = (_probability == 0) ? ProbabilityStart : System.Math.Min(_probability + ProbabilityStep * cost, ProbabilityCap);
                            showNag = _random.NextDouble() <= _probability;
                        }
                    }
                }

                if (!showNag)
                {
                    return true;
                }

                // Only shown reminders add cost to _countNags; once it passes 6, the dialog uses
                // OnlyWait instead of AllowWait.
                using (NagForm form = new NagForm(licenceRequired ? NagForm.NagOption.LicenceRequired : (_countNags += cost) > MaxNags ? NagForm.NagOption.OnlyWait : NagForm.NagOption.AllowWait))
                {
                    form.ShowDialog(App.Window);
                    _lastResult = (form.DialogResult == DialogResult.OK);
                }

                return _lastResult;
            }

            #endregion
        }

        /////////////////////////////////////////////////////////////////////////////////////

        #region static methods

        public static bool LicenceOrNag(int nagCost = 1)
        {
            // Activated licences skip Nag entirely, so its counters advance only while the licence
            // is not activated.
            return (Licence.Status == ELicenceStatus.Activated) ? true : Nag.Check(false, nagCost);
        }

        public static bool LicenceRequired()
        {
            return (Licence.Status == ELicenceStatus.Activated) ? true : Nag.Check(true, 1);
        }

        public static async Task BackgroundCheck()
        {
            await Licence.CheckActivationOnServer();

            // The popup appears at most once a day: the registry holds the last day as a whole OLE
            // Automation date number, and today is written whenever the status qualifies.
            bool showExpiryPopup = (Licence.Status == ELicenceStatus.Expired || Licence.ExpiresSoon);
            if (showExpiryPopup)
            {
                int? lastExpiryPopup = RegistryProvider.GetAppValue("ExpiryPopup") as int?;
                int today = System.Convert.ToInt32(System.DateTime.Now.Date.ToOADate());

                showExpiryPopup = (!lastExpiryPopup.HasValue || lastExpiryPopup.Value < today);
                RegistryProvider.SetAppValue("ExpiryPopup", today);
            }

            if (showExpiryPopup)
            {
                ExpiryMessage.Show(Licence.Details);
            }
        }

        /// <summary>
        /// Check again if activated by another instance
        /// </summary>
        public static void ActivateOrShowDetails()
        {
            // The server check runs first so an activation made by another instance is seen;
            // ActivateLicence is then told not to check again.
            AsyncHelper.RunSync(() => Licence.CheckActivationOnServer());

            if (Licence.Status == ELicenceStatus.NotActivated)
            {
                ActivateLicence(false);
            }
            else
            {
                using (LicenceInfoForm frm = new LicenceInfoForm())
                {
                    frm.ShowDialog(App.Window);
                }
            }
        }

        public static bool ActivateLicence(bool checkWithServerFirst)
        {
            if (checkWithServerFirst)
            {
                AsyncHelper.RunSync(() => Licence.CheckActivationOnServer());
            }

            using (ActivateForm frm = new ActivateForm())
            {
                frm.ShowDialog(App.Window);
                // A message appears only for an OK result that has text; the return value reflects
                // the dialog result alone.
                if (frm.DialogResult == DialogResult.OK && !string.IsNullOrEmpty(frm.ResultMessage))
                {
                    MessageBox.Show(App.Window, frm.ResultMessage, "IxnoLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return (frm.DialogResult == DialogResult.OK);
            }
        }

        #endregion
    }
}
