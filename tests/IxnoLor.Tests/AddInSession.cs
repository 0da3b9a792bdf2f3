using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using IxnoLor.Licensing;
using Microsoft.Office.Core;

namespace IxnoLor.Tests
{
    /// <summary>
    /// The add-in as Excel starts it, for one test: connected to the Excel stand-in, its licence
    /// server setting pointing at the refusing stand-in, in a fresh trial session. When the trial's
    /// nag asks, the user goes on with the trial once the dialog lets them (a timer looks, as it
    /// ticks inside the dialog's own loop).
    /// </summary>
    public abstract class AddInSession : IDisposable
    {
        protected readonly LicenceServer.Refuser _server = new();
        protected readonly Form _excelWindow = new() { Text = "Excel" };
        protected readonly AddIn _addIn = new();
        protected readonly ExcelStandIn.Application _excel;
        private readonly Timer _nagWatch = new() { Interval = 100 };
        private readonly System.Collections.Generic.List<EventHandler> _answers = new();

        /// <summary>
        /// The test's own folder for the workbooks it writes, deleted after the test
        /// </summary>
        protected readonly string _dir = Path.Combine(Path.GetTempPath(), "ixnolor-" + Guid.NewGuid().ToString("N"));

        protected AddInSession()
        {
            Directory.CreateDirectory(_dir);
            FreshTrialSession();
            Properties.Settings.Default["ServerUri"] = _server.Address;
            _excelWindow.Show();
            _excel = new ExcelStandIn.Application { Hwnd = _excelWindow.Handle.ToInt32() };
            Array custom = Array.Empty<object>();
            _addIn.OnConnection(_excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            _addIn.OnStartupComplete(ref custom);
            _nagWatch.Tick += ContinueTrial;
            _nagWatch.Start();
        }

        public virtual void Dispose()
        {
            _nagWatch.Dispose();
            _answers.ForEach(answer => Application.Idle -= answer);
            foreach (var form in Application.OpenForms.OfType<Form>().Where(f => f != _excelWindow).ToList())
                form.Close();
            Array custom = Array.Empty<object>();
            _addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            _excelWindow.Dispose();
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        protected sealed class Control : IRibbonControl
        {
            public Control(string id) => Id = id;
            public string Id { get; }
        }

        protected void Press(string id) => _addIn.OnAction(new Control(id));

        /// <summary>
        /// Answers the next dialog of the given type, once it shows during the test, as a user would.
        /// </summary>
        protected void Answer<TForm>(Action<TForm> answer) where TForm : Form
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
            _answers.Add(OnIdle);
        }

        /// <summary>
        /// Whether a nag is answered with Continue Trial; a test that answers the nag itself turns it off.
        /// </summary>
        protected bool ContinueTrialOnNag { get; set; } = true;

        private void ContinueTrial(object sender, EventArgs e)
        {
            if (!ContinueTrialOnNag)
                return;
            foreach (var nag in Application.OpenForms.OfType<NagForm>().Where(f => f.Visible).ToList())
                if (nag.Controls.Find("buttonContinue", true).Single() is Button { Enabled: true, Visible: true } button)
                    button.PerformClick();
        }

        /// <summary>
        /// The trial's nag count is the process's, as it is Excel's session: other tests have used
        /// features before. A fresh session starts at no use.
        /// </summary>
        protected static void FreshTrialSession()
        {
            typeof(Manager).GetField("_nagCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            typeof(Manager).GetField("_lastNagResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }
    }
}
