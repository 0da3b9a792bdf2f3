/*
 * Decides when the user sees licence prompts. LicenceOrNag gates features behind a nag dialog that
 * appears more often with use. BackgroundCheck revalidates with the server and shows an expiry
 * notice at most once a day. The activate methods run a blocking server check before opening the
 * activation or details forms. Nag state lives in two static fields for the life of the process.
 */
using Lormevia.Common;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxnoLor.Licensing
{
    internal static class Manager
    {
        private static int _nagCount = 0;
        /// <summary>
        /// Once a regular nag is declined, this stays false, so every later regular call skips the
        /// random chance and shows the dialog until the user confirms.
        /// </summary>
        private static bool _lastNagResult = true;

        /// <summary>
        /// Acts as a licence check that is not always necessarily with a yes/no answer.
        /// </summary>
        /// <param name="cost">Only used for <see cref="NagOption.Regular"/> nags; added to the nag count.</param>
        /// <returns>True if the licence is activated, the nag is skipped or the user confirms the nag.</returns>
        public static bool LicenceOrNag(NagOption option = NagOption.Regular, int cost = 1)
        {
            if (Licence.Status == LicenceStatus.Activated)
                return true;

            if (option == NagOption.Regular && _lastNagResult)
            {
                _nagCount += cost;

                // With a cost of 1 per call, the probability is 0.28 after one call, 0.40 after
                // two and 0.52 after three. By a count of 8 it is 1.12, which switches to the
                // no-buttons form.
                double repeatProbability = 0.12 * _nagCount + 0.16;

                if (repeatProbability >= 1)
                {
                    option = NagOption.RegularNoButtons;
                }
                else if (_nagCount < 3 || new Random().NextDouble() > repeatProbability)
                {
                    return true;
                }
            }

            using var form = new NagForm(option);
            form.ShowDialog(App.Window);

            // After the switch above, option is no longer Regular, so the no-buttons dialog does
            // not change _lastNagResult.
            if (option == NagOption.Regular)
            {
                _lastNagResult = form.DialogResult == DialogResult.OK;
            }

            return form.DialogResult == DialogResult.OK;
        }

        public static async Task BackgroundCheck(CancellationToken cancel)
        {
            await Licence.CheckActivationOnServer(cancel);

            // Show the expiry message at most once per day
            var expiring = Licence.Status == LicenceStatus.Expired || Licence.ExpiresSoon;
            if (expiring)
            {
                // The day is stored as the integer part of today's OLE Automation date. A missing
                // value, or one not stored as an int, counts as never shown.
                var exipryPopup = RegistryProvider.GetAppValue("ExpiryPopup") as int?;
                var time = Convert.ToInt32(DateTime.Now.Date.ToOADate());
                expiring = exipryPopup is null || exipryPopup < time;
                // Written whenever the licence is expiring, so the stored day moves forward even
                // on days the popup is suppressed.
                RegistryProvider.SetAppValue("ExpiryPopup", time);
            }

            if (expiring)
                ExpiryMessage.Show(Licence.Details);
        }

        public static void ActivateOrShowDetails()
        {
            // RunSync blocks the calling thread until the server check finishes, so the status
            // tested below is fresh.
            AsyncHelper.RunSync(() => Licence.CheckActivationOnServer(CancellationToken.None));

            if (Licence.Status == LicenceStatus.NotActivated)
                ActivateLicence(checkWithServerFirst: false);
            else
                using (var form = new LicenceInfoForm())
                    form.ShowDialog(App.Window);
        }

        /// <summary>
        /// Returns true only when the activation form closes with OK. Its result message is shown
        /// first if one was set.
        /// </summary>
        public static bool ActivateLicence(bool checkWithServerFirst)
        {
            if (checkWithServerFirst)
                AsyncHelper.RunSync(() => Licence.CheckActivationOnServer(CancellationToken.None));

            var form = new ActivateForm();
            try
            {
                form.ShowDialog(App.Window);

                if (form.DialogResult == DialogResult.OK &&
                    !string.IsNullOrEmpty(form.ResultMessage))
                {
                    MessageBox.Show(App.Window, form.ResultMessage, "IxnoLor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return form.DialogResult == DialogResult.OK;
            }
            finally
            {
                form.Dispose();
            }
        }
    }
}
