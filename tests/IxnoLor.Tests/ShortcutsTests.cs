using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClosedXML.Excel;
using IxnoLor.Features.Formulas.Explorer;
using Lormevia.Common;
using Xunit;
using X = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Keyboard shortcuts: registered with Excel at the start, run by Excel through the companion
    /// workbook's macro, and set up in the shortcuts form.
    /// </summary>
    public sealed class ShortcutsTests : AddInSession
    {
        /// <summary>
        /// A new GUID in each name gives every test instance its own file; N writes it without
        /// hyphens.
        /// </summary>
        private readonly string _book = Path.Combine(Path.GetTempPath(), $"shortcuts-{Guid.NewGuid():N}.xlsx");

        /// <summary>
        /// ClosedXML writes and closes the book before Excel opens it, and D7 is then selected so
        /// that commands acting on the active cell find its formula.
        /// </summary>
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
            ((X.Worksheet)_excel.Workbooks.Open(_book).Worksheets["Sheet1"]).Range["D7"].Select();
        }

        public override void Dispose()
        {
            base.Dispose();
            File.Delete(_book);
        }

        /// <summary>
        /// This searches all nested controls; Single throws when no control or more than one has
        /// the name, and the cast throws on a control of another type.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : System.Windows.Forms.Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>
        /// Controls are named by prefix and command id, as modifiers_ExplorePrecedentsButton. The
        /// modifier text is found among the texts of AllModifiers, so "Ctrl+" selects that entry's
        /// index; text that is not in the list gives -1, which leaves no modifier selected.
        /// </summary>
        private static void SetKeys(Form form, RibbonId id, string modifiers, string key)
        {
            Find<ComboBox>(form, "modifiers_" + id).SelectedIndex = ExcelKeys.AllModifiers.Select(ExcelKeys.ModifiersToText).ToList().IndexOf(modifiers);
            Find<ComboBox>(form, "key_" + id).Text = key;
        }

        [Fact]
        public void Main_keys_are_registered_with_Excel_at_start_and_a_key_runs_its_command()
        {
            // Ribbon shortcuts and shortcuts without keys are skipped, and every other main
            // shortcut must call its command's macro.
            foreach (var shortcut in ShortcutManager.MainList.Where(s => !s.Keys.IsEmpty && !s.IsRibbonShortcut))
                Assert.Equal(VbaAddin.CommandCall(shortcut.Command), _excel.KeyProcedure(shortcut.Keys.Code));
            // The literal text checks the exact macro call, not only what CommandCall produces.
            Assert.Equal("IxnoLor.xlam!'IxnoLorCommand \"ExplorePrecedentsButton\"'", _excel.KeyProcedure("^q"));
            Assert.Equal("Explore Precedents (Ctrl+Q)", _addIn.GetScreentip(new Control("ExplorePrecedentsButton")));

            // RunKey reports whether the key ran anything; the visible explorer shows that it ran
            // the command.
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
            // Ctrl+Shift+M changes D7's fill, and the colour is read before the undo to show that
            // it did.
            Press(Keys.Control | Keys.Shift | Keys.M);
            object mapped = d7.Interior.Color;
            // A count of zero shows that the change went to the window's undo and not to App.Undo;
            // Ctrl+Z in the window then brings back the first colour.
            int excelUndo = App.Undo.Count;
            Press(Keys.Control | Keys.Z);

            Assert.NotEqual(before, mapped);
            Assert.Equal(0, excelUndo);
            Assert.Equal(before, (object)d7.Interior.Color);
        }

        [Fact]
        public void A_key_changed_in_the_form_is_registered_at_once_and_the_old_key_released()
        {
            // The list is copied before the form replaces it, so that the finally block can
            // restore it.
            var original = ShortcutManager.MainList.ToList();
            try
            {
                Answer<ShortcutsForm>(form =>
                {
                    SetKeys(form, RibbonId.ExplorePrecedentsButton, "Ctrl+", "e");
                    Find<Button>(form, "buttonOK").PerformClick();
                });
                Press("Shortcuts");

                Assert.Equal(VbaAddin.CommandCall(new Command(RibbonId.ExplorePrecedentsButton)), _excel.KeyProcedure("^e"));
                // The old key must have no procedure left.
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
            // These starting values make the assertions fail if the form's handler never runs.
            string precedents = null, dependents = null;
            bool okEnabled = true;
            Answer<ShortcutsForm>(form =>
            {
                // Ctrl+q is already the key of Explore Precedents, so both rows report the clash.
                SetKeys(form, RibbonId.ExploreDependentsButton, "Ctrl+", "q");
                precedents = Find<Label>(form, "status_ExplorePrecedentsButton").Text;
                dependents = Find<Label>(form, "status_ExploreDependentsButton").Text;
                okEnabled = Find<Button>(form, "buttonOK").Enabled;
                form.Close();
            });
            Press("Shortcuts");

            Assert.Equal("Also the key of Explore Dependents", precedents);
            Assert.Equal("Also the key of Explore Precedents", dependents);
            Assert.False(okEnabled);
            // The form was closed without OK, so Explore Dependents keeps its earlier key, ^Q.
            Assert.Equal(VbaAddin.CommandCall(new Command(RibbonId.ExploreDependentsButton)), _excel.KeyProcedure("^Q"));
        }
    }
}
