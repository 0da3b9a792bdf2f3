using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Xml.Linq;
using IxnoLor.Features.Utilities;
using IxnoLor.Licensing;
using Lormevia.Common;
using Lormevia.Controls;
using Microsoft.Office.Interop.Excel;
using Xunit;
using Application = System.Windows.Forms.Application;
using Manager = IxnoLor.Features.Utilities.Manager;

namespace IxnoLor.Tests
{
    /// <summary>
    /// The utilities as the add-in runs them: a list in the settings, the Utilities menu, its
    /// commands and cycles, on a sheet of the Excel stand-in: A1 "Title", A3:A6 numbers, B3:B6
    /// =A3*2, =A4*2, =A5+1, =A6*2.
    /// </summary>
    public sealed class UtilitiesTests : AddInSession
    {
        /// <summary>
        /// These are Excel's horizontal alignment codes, compared with the integer that Alignment
        /// reads.
        /// </summary>
        private const int xlCenterAcrossSelection = 7, xlLeft = -4131, xlRight = -4152, xlGeneral = 1;

        private readonly Worksheet _sheet;

        public UtilitiesTests()
        {
            _excel.Workbooks.Add();
            _sheet = (Worksheet)_excel.ActiveSheet;
            _sheet.get_Range("A1").Value2 = "Title";
            // All of A3:A6 get 3. B3, B4 and B6 hold the same relative formula and B5 a different
            // one, which the JumpTo test relies on.
            _sheet.get_Range("A3:A6").Value2 = 3.0;
            foreach (var (cell, formula) in new[] { ("B3", "=A3*2"), ("B4", "=A4*2"), ("B5", "=A5+1"), ("B6", "=A6*2") })
                _sheet.get_Range(cell).Formula = formula;
        }

        /// <summary>
        /// The active list is cleared before the session ends, so no utility carries over into
        /// another test.
        /// </summary>
        public override void Dispose()
        {
            Manager.SetActiveUtilities(new List<Utility>());
            base.Dispose();
        }

        /// <summary>
        /// Puts the list in the settings as JSON and reads it as the add-in does at its start.
        /// </summary>
        private static void SetUtilities(string json)
        {
            App.Settings.Save(JsonNode.Parse(json), Manager.SettingsKey);
            // Loading the stored JSON back as typed utilities runs the same parsing that the
            // add-in uses at its start.
            Manager.SetActiveUtilities(App.Settings.Load<List<Utility>>(Manager.SettingsKey));
        }

        private void Select(string address) => _sheet.get_Range(address).Select();

        /// <summary>
        /// This gives a relative address without dollar signs, such as B5.
        /// </summary>
        private string Selection => ((Range)_excel.Selection).get_Address(false, false);

        private int Alignment(string address) => (int)_sheet.get_Range(address).HorizontalAlignment;

        private string Formula(string address) => (string)_sheet.get_Range(address).Formula;

        [Fact]
        public void A_utility_of_the_settings_is_in_the_menu_and_centres_across_the_selection_until_undone()
        {
            SetUtilities("""[{"Id":"TextControl","Params":{"action":"CenterAcrossSelection"},"Suffix":"- Center Across Selection","Keys":"^T"}]""");

            var menu = XDocument.Parse(_addIn.GetContent(new Control("UtilitiesMenu")));
            var buttons = menu.Descendants().Where(e => e.Name.LocalName == "button").ToList();
            // The setup button comes first, and each utility's button takes the utility's index in
            // the list.
            Assert.Equal(new[] { "SetupUtilities", "UtilityCommand_0" }, buttons.Select(b => (string)b.Attribute("id")));
            // The label joins the utility's display name and the Suffix from the settings.
            Assert.Equal("Text Control - Center Across Selection", (string)buttons[1].Attribute("label"));

            Select("A1:D1");
            Press("UtilityCommand_0");
            Assert.Equal(xlCenterAcrossSelection, Alignment("A1:D1"));

            // Undo restores General, the alignment before the command.
            App.Undo.RunUndo();
            Assert.Equal(xlGeneral, Alignment("A1:D1"));
        }

        [Fact]
        public void JumpTo_goes_to_the_next_unique_formula_and_wraps_around_the_sheet()
        {
            SetUtilities("""[{"Id":"JumpTo","Params":{"destination":"Next"}},{"Id":"JumpTo","Params":{"destination":"Prev"}}]""");

            Select("B3");
            // B4 repeats B3's relative formula, so Next passes it and stops at B5.
            Press("UtilityCommand_0");
            Assert.Equal("B5", Selection);

            Select("B6");
            // From B6, the last formula, Next wraps around to B3.
            Press("UtilityCommand_0");
            Assert.Equal("B3", Selection);

            // Prev from B3 has nothing above it and wraps around to B6.
            Press("UtilityCommand_1");
            Assert.Equal("B6", Selection);
        }

        [Fact]
        public void PasteDuplicate_writes_the_copied_formulas_unshifted_into_each_area_and_undo_clears_them()
        {
            SetUtilities("""[{"Id":"PasteDuplicate","Params":{"mode":"ExactCopy","pasteFormats":"False"}}]""");
            _sheet.get_Range("B5:B6").Copy();

            Select("D1");
            // D1 is one area and F1:F4 another. D1 receives the two copied cells in D1:D2, and
            // F1:F4 receives them twice. Every formula keeps the references of its source, so D1
            // reads =A5+1 rather than a shifted formula.
            _excel.Union(_sheet.get_Range("D1"), _sheet.get_Range("F1:F4")).Select();
            Press("UtilityCommand_0");
            Assert.Equal(new[] { "=A5+1", "=A6*2" }, new[] { Formula("D1"), Formula("D2") });
            Assert.Equal(new[] { "=A5+1", "=A6*2", "=A5+1", "=A6*2" }, new[] { "F1", "F2", "F3", "F4" }.Select(Formula));

            App.Undo.RunUndo();
            // Every area is emptied again by one undo.
            Assert.All(new[] { "D1", "D2", "F1", "F4" }, c => Assert.Equal("", Formula(c)));
        }

        [Fact]
        public void Utilities_on_one_shortcut_run_in_turn_and_start_again_after_a_reset()
        {
            SetUtilities("""[{"Id":"TextControl","Params":{"action":"AlignLeft"},"Keys":"^T"},{"Id":"TextControl","Params":{"action":"AlignRight"},"Keys":"^T"}]""");
            // Two utilities on ^T become a single shortcut that runs cycle 0.
            Assert.Equal("RunUtilityCycle_0", Manager.ActiveShortcuts.Single().Command.ToString());

            Select("A1");
            var cycle = new Command(RibbonId.RunUtilityCycle, 0);
            // Each run moves to the cycle's next utility, first left and then right.
            App.Run(cycle);
            Assert.Equal(xlLeft, Alignment("A1"));
            App.Run(cycle);
            Assert.Equal(xlRight, Alignment("A1"));

            // Reset sends the cycle back to its first utility.
            Manager.ActiveCycles.Reset();
            App.Run(cycle);
            Assert.Equal(xlLeft, Alignment("A1"));
        }

        [Fact]
        public void An_invalid_parameter_is_refused_with_its_validation_message()
        {
            SetUtilities("""[{"Id":"TextControl","Params":{"action":"Sideways"}}]""");

            Select("A1");
            // The bad action is refused when the utility runs, and the refusal carries the
            // validation text.
            var error = Assert.Throws<MessageException>(() => Manager.RunUtility(0, App.Undo, out _));
            Assert.Equal("Invalid utility parameter: Invalid value 'Sideways' for Action.", error.Message);
            // A1 keeps General, so nothing was applied before the refusal.
            Assert.Equal(xlGeneral, Alignment("A1"));
        }

        [Fact]
        public void The_setup_form_refuses_a_main_shortcut_and_saves_the_list_it_shows()
        {
            // An empty list makes the new utility the only entry that is saved.
            SetUtilities("[]");
            string refusal = null;
            Answer<SetupForm>(form =>
            {
                var add = (MenuButton)form.Controls.Find("buttonAdd", true).Single();
                // The Add menu item is picked by its tag, which adds a JumpTo utility with its
                // default destination, Next.
                add.Menu.Items.Cast<ToolStripItem>().Single(i => (string)i.Tag == "JumpTo").PerformClick();
                var modifiers = (ComboBox)form.Controls.Find("comboModifiers", true).Single();
                var key = (ComboBox)form.Controls.Find("comboKey", true).Single();
                // Ctrl is selected by its index in AllModifiers, the same index SetKeys uses.
                modifiers.SelectedIndex = Array.IndexOf(ExcelKeys.AllModifiers, ExcelKeys.ModifierKeys.Ctrl);
                key.Text = "q";
                // Ctrl+q is taken by a main shortcut, so the error label is read while q is set,
                // before the key changes to J.
                refusal = form.Controls.Find("labelError", true).Single().Text;
                key.Text = "J";
                ((Button)form.Controls.Find("buttonOK", true).Single()).PerformClick();
            });
            Press("SetupUtilities");

            Assert.StartsWith("The shortcut", refusal);
            // Single fails unless exactly one utility was saved.
            var saved = App.Settings.Load<JsonArray>(Manager.SettingsKey).Single();
            Assert.Equal("JumpTo", (string)saved["Id"]);
            Assert.Equal("Next", (string)saved["Params"]["destination"]);
            Assert.Equal("- Next", (string)saved["Suffix"]);
            // Ctrl with the typed J becomes ^J on the active utility, so the saved list is also
            // the active one.
            Assert.Equal(new ExcelKeys("^J"), Manager.ActiveUtilities.Single().Keys);
        }
    }
}
