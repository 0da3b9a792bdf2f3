using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using IxnoLor.Licensing;
using Microsoft.Office.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoLor.Tests
{
    /// <summary>
    /// The add-in as Excel starts it: connected to the Excel stand-in, its licence server setting
    /// pointing at the refusing stand-in.
    /// </summary>
    public sealed class AddInTests : IDisposable
    {
        private readonly LicenceServer.Refuser _server = new();
        private readonly Form _excelWindow = new() { Text = "Excel" };
        private readonly AddIn _addIn = new();

        public AddInTests()
        {
            Properties.Settings.Default["ServerUri"] = _server.Address;
            _excelWindow.Show();
            var excel = new ExcelStandIn.Application { Hwnd = _excelWindow.Handle.ToInt32() };
            Array custom = Array.Empty<object>();
            _addIn.OnConnection(excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            _addIn.OnStartupComplete(ref custom);
        }

        public void Dispose()
        {
            Array custom = Array.Empty<object>();
            _addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            _excelWindow.Dispose();
            _server.Dispose();
        }

        private sealed class Control : IRibbonControl
        {
            public Control(string id) => Id = id;
            public string Id { get; }
        }

        /// <summary>
        /// Answers the next dialog of the given type, once it shows, as a user would.
        /// </summary>
        private static void Answer<TForm>(Action<TForm> answer) where TForm : Form
        {
            void OnIdle(object sender, EventArgs e)
            {
                var form = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                Application.Idle -= OnIdle;
                answer(form);
            }
            Application.Idle += OnIdle;
        }

        private static string TextOf(Form form, string name) => form.Controls.Find(name, true).Single().Text;

        [Fact]
        public void Ribbon_lists_its_buttons_and_About_shows_version_and_trial()
        {
            var ui = XDocument.Parse(_addIn.GetCustomUI("Microsoft.Excel.Workbook"));
            var buttons = ui.Descendants().Where(e => e.Name.LocalName == "button").Select(e => (string)e.Attribute("id")).ToList();
            Assert.Contains("AboutButton", buttons);
            Assert.Contains("LicenceButton", buttons);
            Assert.Equal("About", _addIn.GetLabel(new Control("AboutButton")));

            string software = null, version = null;
            Answer<AboutForm>(form =>
            {
                software = TextOf(form, "labelSoftware");
                version = TextOf(form, "labelVersion");
                form.Close();
            });
            _addIn.OnAction(new Control("AboutButton"));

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
            _addIn.OnAction(new Control("LicenceButton"));

            Assert.Equal(LicenceServer.Refuser.Refusal, status);
            Assert.Equal(LicenceStatus.NotActivated, Licence.Status);
            Assert.Equal("Activate", _addIn.GetLabel(new Control("LicenceButton")));
        }

        [Fact]
        public void Trial_use_goes_on_at_first_then_the_nag_asks()
        {
            bool nagged = false;
            Answer<NagForm>(form =>
            {
                nagged = true;
                ((Button)form.Controls.Find("buttonClose", true).Single()).PerformClick();
            });

            Assert.True(Manager.LicenceOrNag());
            Assert.True(Manager.LicenceOrNag());
            Assert.False(nagged);

            Assert.False(Manager.LicenceOrNag(NagOption.LicenceRequired));
            Assert.True(nagged);
        }
    }
}
