using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using Extensibility;
using IxnoLor.Features.Formulas.Explorer;
using Lormevia.Common;
using Microsoft.Office.Core;
using Xunit;
using X = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Keyboard shortcuts: registered with Excel at the start, run by Excel through the companion
    /// workbook's macro, and set up in the shortcuts form.
    /// </summary>
    public sealed class ShortcutsTests : IDisposable
    {
        private readonly LicenceServer.Refuser _server = new();
        private readonly Form _excelWindow = new() { Text = "Excel" };
        private readonly AddIn _addIn = new();
        private readonly ExcelStandIn.Application _excel;
        private readonly string _book = Path.Combine(Path.GetTempPath(), $"shortcuts-{Guid.NewGuid():N}.xlsx");

        public ShortcutsTests()
        {
            using (var wb = new XLWorkbook())
            {
                var sheet = wb.AddWorksheet("Sheet1");
                sheet.Cell("B2").Value = 1;
                sheet.Cell("B3").Value = 2;
                sheet.Cell("D7").FormulaA1 = "B2+B3";
                wb.SaveAs(_book);
            }
            Properties.Settings.Default["ServerUri"] = _server.Address;
            Application.Idle += ContinueTrial;
            _excelWindow.Show();
            _excel = new ExcelStandIn.Application { Hwnd = _excelWindow.Handle.ToInt32() };
            Array custom = Array.Empty<object>();
            _addIn.OnConnection(_excel, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            _addIn.OnStartupComplete(ref custom);
            ((X.Worksheet)_excel.Workbooks.Open(_book).Worksheets["Sheet1"]).Range["D7"].Select();
        }

        public void Dispose()
        {
            Application.Idle -= ContinueTrial;
            foreach (var form in Application.OpenForms.OfType<Form>().Where(f => f != _excelWindow).ToList())
                form.Close();
            Array custom = Array.Empty<object>();
            _addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            _excelWindow.Dispose();
            _server.Dispose();
            File.Delete(_book);
        }

        private sealed class Control : IRibbonControl
        {
            public Control(string id) => Id = id;
            public string Id { get; }
        }

        /// <summary>
        /// The trial's nag may ask before a command runs: the user goes on with the trial once the
        /// dialog lets them.
        /// </summary>
        private static void ContinueTrial(object sender, EventArgs e)
        {
            foreach (var nag in Application.OpenForms.OfType<Licensing.NagForm>().Where(f => f.Visible).ToList())
                if (nag.Controls.Find("buttonContinue", true).Single() is Button { Enabled: true } button)
                    button.PerformClick();
        }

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

        private static T Find<T>(Form form, string name) where T : System.Windows.Forms.Control => (T)form.Controls.Find(name, true).Single();

        private static void SetKeys(Form form, RibbonId id, string modifiers, string key)
        {
            Find<ComboBox>(form, "modifiers_" + id).SelectedIndex = ExcelKeys.AllModifiers.Select(ExcelKeys.ModifiersToText).ToList().IndexOf(modifiers);
            Find<ComboBox>(form, "key_" + id).Text = key;
        }

        [Fact]
        public void Main_keys_are_registered_with_Excel_at_start_and_a_key_runs_its_command()
        {
            foreach (var shortcut in ShortcutManager.MainList.Where(s => !s.Keys.IsEmpty && !s.IsRibbonShortcut))
                Assert.Equal(VbaAddin.CommandCall(shortcut.Command), _excel.KeyProcedure(shortcut.Keys.Code));
            Assert.Equal("IxnoLor.xlam!'IxnoLorCommand \"ExplorePrecedentsButton\"'", _excel.KeyProcedure("^q"));
            Assert.Equal("Explore Precedents (Ctrl+Q)", _addIn.GetScreentip(new Control("ExplorePrecedentsButton")));

            Assert.True(_excel.RunKey(ExcelStandIn.Application.KeyOf("^q")));

            Assert.Contains(Application.OpenForms.OfType<ExplorerForm>(), f => f.Visible);
        }

        [Fact]
        public void A_key_in_an_explorer_window_runs_its_command_with_the_window_s_undo()
        {
            _excel.RunKey(ExcelStandIn.Application.KeyOf("^q"));
            var tree = Application.OpenForms.OfType<ExplorerForm>().Single(f => f.Visible).Controls.Find("treeView", true).Single();
            var d7 = ((X.Worksheet)_excel.ActiveSheet).Range["D7"];
            object before = d7.Interior.Color;

            // The keys reach the window's handler as they do from its tree
            void Press(Keys keys) => typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(tree, new object[] { new KeyEventArgs(keys) });
            Press(Keys.Control | Keys.Shift | Keys.M);
            object mapped = d7.Interior.Color;
            int excelUndo = App.Undo.Count;
            Press(Keys.Control | Keys.Z);

            Assert.NotEqual(before, mapped);
            Assert.Equal(0, excelUndo);
            Assert.Equal(before, (object)d7.Interior.Color);
        }

        [Fact]
        public void A_key_changed_in_the_form_is_registered_at_once_and_the_old_key_released()
        {
            var original = ShortcutManager.MainList.ToList();
            try
            {
                Answer<ShortcutsForm>(form =>
                {
                    SetKeys(form, RibbonId.ExplorePrecedentsButton, "Ctrl+", "e");
                    Find<Button>(form, "buttonOK").PerformClick();
                });
                _addIn.OnAction(new Control("Shortcuts"));

                Assert.Equal(VbaAddin.CommandCall(new Command(RibbonId.ExplorePrecedentsButton)), _excel.KeyProcedure("^e"));
                Assert.Null(_excel.KeyProcedure("^q"));
                Assert.Equal("Explore Precedents (Ctrl+E)", _addIn.GetScreentip(new Control("ExplorePrecedentsButton")));
            }
            finally
            {
                // The keys are saved in the user's settings: the defaults are put back.
                ShortcutManager.TrySetupGroup(ShortcutGroup.Main, original.Select(s => s.Clone()).ToList(), original, "Test", out _);
            }
        }

        [Fact]
        public void Two_commands_on_one_key_are_a_conflict_and_OK_stays_off()
        {
            string precedents = null, dependents = null;
            bool okEnabled = true;
            Answer<ShortcutsForm>(form =>
            {
                SetKeys(form, RibbonId.ExploreDependentsButton, "Ctrl+", "q");
                precedents = Find<Label>(form, "status_ExplorePrecedentsButton").Text;
                dependents = Find<Label>(form, "status_ExploreDependentsButton").Text;
                okEnabled = Find<Button>(form, "buttonOK").Enabled;
                form.Close();
            });
            _addIn.OnAction(new Control("Shortcuts"));

            Assert.Equal("Also the key of Explore Dependents", precedents);
            Assert.Equal("Also the key of Explore Precedents", dependents);
            Assert.False(okEnabled);
            Assert.Equal(VbaAddin.CommandCall(new Command(RibbonId.ExploreDependentsButton)), _excel.KeyProcedure("^Q"));
        }
    }
}
