/*
 * Drives the connected add-in through its ribbon and dialogs. Each test queues a reply for a
 * dialog with Answer, presses a ribbon button with Press, then checks what the dialog showed or
 * the add-in's state afterwards. The base class connects the add-in and points its licence server
 * setting at a server that refuses keys. It also clicks Continue Trial on nags unless a test turns
 * that off. Parallel runs are disabled because these tests share process-wide state: the trial's
 * nag count, Application.OpenForms and the add-in settings.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using IxnoLor.Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoLor.Tests
{
    /// <summary>
    /// The add-in's start: its ribbon, About, the licence, the trial, Go back and long actions.
    /// </summary>
    public sealed class AddInTests : AddInSession
    {
        /// <summary>
        /// Searches the form's whole control tree by name. Single throws when there are no matches
        /// or several, so a renamed control fails the test here.
        /// </summary>
        private static string TextOf(Form form, string name) => form.Controls.Find(name, true).Single().Text;

        [Fact]
        public void About_shows_version_and_trial()
        {
            string software = null, version = null;
            // Queued before Press because the dialog appears inside Press. The values are copied
            // out before Close so the asserts after Press can read them.
            Answer<AboutForm>(form =>
            {
                software = TextOf(form, "labelSoftware");
                version = TextOf(form, "labelVersion");
                form.Close();
            });
            Press("AboutButton");

            Assert.Equal("IxnoLor - TRIAL COPY", software);
            Assert.Equal("Version " + typeof(AddIn).Assembly.GetName().Version.ToString(3), version);
        }

        [Fact]
        public void Activating_a_typed_key_is_refused_by_the_server_and_the_copy_stays_a_trial()
        {
            string status = null;
            Answer<ActivateForm>(form =>
            {
                form.Controls.Find("textKey", true).Single().Text = "ABCD-1234";
                ((Button)form.Controls.Find("buttonActivate", true).Single()).PerformClick();
                status = TextOf(form, "labelStatus");
                form.Close();
            });
            Press("LicenceButton");

            // The server refuses every key, so the status label carries its refusal text, the
            // licence stays NotActivated and the ribbon button still offers Activate.
            Assert.Equal(LicenceServer.Refuser.Refusal, status);
            Assert.Equal(LicenceStatus.NotActivated, Licence.Status);
            Assert.Equal("Activate", _addIn.GetLabel(new Control("LicenceButton")));
        }

        [Fact]
        public void Trial_use_goes_on_at_first_then_the_nag_asks()
        {
            // Off so the timer does not click Continue Trial; this test answers the nag itself
            // with Close.
            ContinueTrialOnNag = false;
            bool nagged = false;
            Answer<NagForm>(form =>
            {
                nagged = true;
                ((Button)form.Controls.Find("buttonClose", true).Single()).PerformClick();
            });

            // A fresh trial session starts with no use, so these first two uses pass without the
            // nag being shown.
            Assert.True(Manager.LicenceOrNag());
            Assert.True(Manager.LicenceOrNag());
            Assert.False(nagged);

            // With LicenceRequired the nag is shown, and closing it makes the call return false.
            Assert.False(Manager.LicenceOrNag(NagOption.LicenceRequired));
            Assert.True(nagged);
        }
    
        [Fact]
        public void Go_back_returns_to_the_selection_explored_last_then_to_the_one_before()
        {
            // B1 and B2 get formulas so exploring their precedents has something to open.
            var book = _excel.Workbooks.Add();
            var sheet = (Microsoft.Office.Interop.Excel.Worksheet)book.Worksheets[1];
            sheet.get_Range("B1").Formula = "=A1*2";
            sheet.get_Range("B2").Formula = "=A2+1";
            void Explore(string address)
            {
                sheet.get_Range(address).Select();
                Press("ExplorePrecedentsButton");
                Press("CloseAllButton");
            }
            // Each exploration closes its windows again, so Go back works from history alone; B2
            // is explored last.
            Explore("B1");
            Explore("B2");
            sheet.get_Range("D5").Select();

            // D5 was never explored, so the first Go back lands on B2 and the second on B1.
            Press("GoBackButton");
            Assert.Equal("$B$2", ((Microsoft.Office.Interop.Excel.Range)_excel.Selection).get_Address());
            Press("GoBackButton");
            Assert.Equal("$B$1", ((Microsoft.Office.Interop.Excel.Range)_excel.Selection).get_Address());
            // Going back must not reopen any modeless window.
            Assert.Empty(Features.ModelessForm.VisibleForms);
        }

        [Fact]
        public void A_long_action_is_stopped_or_cancelled_by_its_window_s_buttons()
        {
            // Runs the action once per button, pairing the button's caption with the status the
            // action must end in.
            foreach (var (button, status) in new[] { ("Stop", Lormevia.Common.ActionStatus.Stopped), ("Cancel", Lormevia.Common.ActionStatus.Cancelled) })
            {
                var info = new Lormevia.Common.LongActionInfo("Working...") { Stoppable = true };
                var action = new Lormevia.Common.LongAction<Lormevia.Common.ProgressForm<Lormevia.Common.LongActionInfo>, Lormevia.Common.LongActionInfo>(info.CreateForm, 0);
                // The body runs off the window's thread, which is why the click goes through
                // form.Invoke while the body polls with Sleep.
                action.Run((stop, cancel, progress) =>
                {
                    var waited = System.Diagnostics.Stopwatch.StartNew();
                    void Wait(Func<bool> done)
                    {
                        while (!done())
                        {
                            // Gives up after ten seconds, so a button that never signals fails the
                            // test instead of hanging it.
                            Assert.True(waited.ElapsedMilliseconds < 10000, "waited in vain after " + button);
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    Form form = null;
                    Wait(() => (form = Application.OpenForms.OfType<Lormevia.Common.LongActionForm>().FirstOrDefault(f => f.Visible)) != null);
                    form.Invoke(new Action(() => form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
                    // Stop and Cancel signal different tokens; throwing on whichever is set lets
                    // Run record which one ended the work.
                    Wait(() => stop.IsCancellationRequested || cancel.IsCancellationRequested);
                    stop.ThrowIfCancellationRequested();
                    cancel.ThrowIfCancellationRequested();
                    return 0;
                });
                Assert.Equal(status, action.Status);
            }
        }
    }
}
