/*
 * Tests workbook comparison from start to finish. Each test writes small workbooks with ClosedXML
 * into the session's folder and opens them through the test's Excel application. It then builds a
 * comparison Model against the active workbook and checks the differences found, copying between
 * sides, undo, the report sheet, inserting and removing alignment rows, and the trial's licence
 * refusals. The base session connects the add-in before any of this runs. This class turns off the
 * base's automatic nag answering, so a test that raises a nag answers it itself, through
 * ContinuingTrial's timer or through Answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aga.Controls.Tree;
using ClosedXML.Excel;
using IxnoLor.Features.Comparison;
using IxnoLor.Licensing;
using Lormevia.Common;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Comparing workbooks, with the add-in connected to the Excel stand-in on workbooks written with ClosedXML:
    /// a.xlsx and b.xlsx differ in the formula of Sheet1!A2, and b.xlsx has a sheet "Extra".
    /// </summary>
    public sealed class ComparisonTests : AddInSession
    {
        /// <summary>
        /// Runs after the base constructor, so the add-in is already connected and the base's nag
        /// timer is already ticking; with the flag off, each of its ticks returns at once.
        /// </summary>
        public ComparisonTests()
        {
            ContinueTrialOnNag = false; // the compare test answers the nag itself
            App.Settings.Delete(Options.SettingsKey); // the options' defaults, whatever an earlier run saved
        }

        /// <summary>
        /// The build delegate fills a new ClosedXML workbook, which is saved under the given name
        /// in the session folder and then opened through the test application's concrete Workbooks
        /// collection.
        /// </summary>
        private Excel.Workbook Open(string name, Action<XLWorkbook> build)
        {
            string path = Path.Combine(_dir, name);
            using (var wb = new XLWorkbook())
            {
                build(wb);
                // SaveAs runs inside the using block, so the ClosedXML workbook is disposed before
                // Excel opens the file.
                wb.SaveAs(path);
            }
            return ((ExcelStandIn.Workbooks)_excel.Workbooks).Open(path);
        }

        /// <summary>a.xlsx, then b.xlsx (active).</summary>
        private (Excel.Workbook A, Excel.Workbook B) OpenPair()
        {
            // Both sides get A1 = 1 and A3 = SUM(A1:A2) and differ only in A2's formula. The
            // values still differ: a gives A2 = 2 and A3 = 3, while b gives A2 = 3 and A3 = 4.
            void Sheet1(XLWorkbook wb, string a2)
            {
                var ws = wb.AddWorksheet("Sheet1");
                ws.Cell("A1").Value = 1;
                ws.Cell("A2").FormulaA1 = a2;
                ws.Cell("A3").FormulaA1 = "SUM(A1:A2)";
            }
            var a = Open("a.xlsx", wb => Sheet1(wb, "A1*2"));
            var b = Open("b.xlsx", wb =>
            {
                Sheet1(wb, "A1*3");
                wb.AddWorksheet("Extra").Cell("A1").Value = "more";
            });
            return (a, b);
        }

        /// <summary>
        /// Range.Formula comes back with its leading "=", which is why the assertions compare
        /// against "=A1*2" and similar text.
        /// </summary>
        private static string Formula(Excel.Workbook book, string sheet, string cell) =>
            (string)((Excel.Worksheet)book.Worksheets[sheet]).Range[cell].Formula;

        /// <summary>Runs the action, answering the trial nag with Continue Trial (once its wait is over) if it
        /// shows; true if it showed. A timer looks for it, as the nag's wait may end with no event after it.</summary>
        private static bool ContinuingTrial(Action action)
        {
            bool answered = false;
            // A Windows Forms timer only ticks while a message loop is pumping, which here means
            // inside the nag's modal loop while action runs. The using disposes it once action
            // returns.
            using var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var nag = Application.OpenForms.OfType<NagForm>().FirstOrDefault(f => f.Visible);
                // The nag keeps buttonContinue disabled until its wait is over, so earlier ticks
                // find no enabled button and do nothing.
                if (nag?.Controls.Find("buttonContinue", true).Single() is Button { Enabled: true } button)
                {
                    answered = true;
                    button.PerformClick();
                }
            };
            timer.Start();
            action();
            return answered;
        }

        /// <summary>
        /// Pairs the given workbook with whatever CompleteWithActiveObject takes from Excel's
        /// active object; in these tests that is the workbook opened last.
        /// </summary>
        private Model Compare(Excel.Workbook left, Options options) =>
            new(new WorkbookJobSpec(left).CompleteWithActiveObject(), options);

        [Fact]
        public void Select_for_compare_then_compare_through_the_ribbon_shows_the_differing_cell()
        {
            var (a, b) = OpenPair();
            ((Excel.Worksheet)a.Worksheets[1]).Activate();
            // Registered before the press, so the idle handler is already waiting when SelectForm
            // shows modally; it picks the whole-workbook option and confirms.
            Answer<SelectForm>(form =>
            {
                ((RadioButton)form.Controls.Find("radioWorkbook", true).Single()).Checked = true;
                ((Button)form.Controls.Find("btnOk", true).Single()).PerformClick();
            });
            Press("SelectForCompareButton");

            ((Excel.Worksheet)b.Worksheets[1]).Activate();
            // The nag's count is the process's, which other tests have used: after a declined nag it
            // always asks, so the nag shows here whatever ran before.
            typeof(Licensing.Manager).GetField("_lastNagResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // True only if a nag showed and its Continue button was clicked; with no nag, the
            // comparison would have run with nothing answered.
            Assert.True(ContinuingTrial(() => Press("CompareButton")));

            var form = Application.OpenForms.OfType<CompareForm>().Single();
            var tree = (TreeViewAdv)form.Controls.Find("treeView", true).Single();
            tree.Root.ExpandAll();
            // ExpandAll brings nested nodes into AllNodes, and Distinct keeps each item once even
            // if several nodes carry the same tag.
            var items = tree.AllNodes.Select(n => (TreeItem)n.Tag).Distinct().ToList();
            Assert.Equal("a.xlsx vs. b.xlsx", form.Model.Job.Label);
            // A3's formula text is the same on both sides, so only A2 counts as a differing cell,
            // although A3's value differs too.
            Assert.Equal("A2", Assert.Single(items.OfType<DiffItem>()).Label);
            Assert.Equal("Extra", Assert.Single(items.OfType<SheetItem>()).Label);

            // Swapping the sides puts the right workbook's title in the left pane.
            tree.SelectedNode = tree.FindNodeByTag(items.OfType<DiffItem>().Single());
            var leftTitle = form.Controls.Find("txtLeftTitle", true).Single();
            Assert.Equal("a.xlsx", leftTitle.Text);
            ((Lormevia.Controls.MenuButton)form.Controls.Find("btnMenu", true).Single()).Menu.Items["miSwap"].PerformClick();
            Assert.Equal("b.xlsx", leftTitle.Text);

            // Swapped, with b.xlsx active, Copy's arrow points at a.xlsx, and the copy goes there.
            var copy = (Button)form.Controls.Find("btnCopy", true).Single();
            // The ampersand marks the access key, and ">>" points toward the right pane, which
            // holds a.xlsx after the swap.
            Assert.Equal("&Copy >>", copy.Text);
            copy.PerformClick();
            Assert.Equal("=A1*3", Formula(a, "Sheet1", "A2"));
            Assert.Equal("=A1*3", Formula(b, "Sheet1", "A2"));
        }

        [Fact]
        public void Copying_a_formula_across_makes_the_sides_equal_undo_restores_it_and_the_report_lists_it()
        {
            var (a, _) = OpenPair();
            var model = Compare(a, new Options { Mode = CompareMode.Formulas });
            var diff = model.Root.DeepList().OfType<DiffItem>().Single();
            Assert.Equal(1, model.Job.DiffCount);

            Report.Generate(model);
            var report = (Excel.Worksheet)_excel.ActiveWorkbook.Worksheets["Comparison"];
            // Looks in report rows 1 to 10 for the row whose column 3 reads "A2"; columns 1, 5, 6
            // and 7 of that row hold the sheet, address, left formula and right formula.
            var row = Enumerable.Range(1, 10).Single(r => (string)report.Cells[r, 3].Value2 == "A2");
            Assert.Equal(new object[] { "Sheet1", "A2", "=A1*2", "=A1*3" },
                new[] { 1, 5, 6, 7 }.Select(c => report.Cells[row, c].Value2).Cast<object>().ToArray());

            var undo = new UndoStack(null);
            // Side.Left names the side written to: a's A2 takes b's formula, and the job's
            // difference count drops from 1 to 0.
            model.CopyData(Side.Left, new TreeItem[] { diff }, undo);
            Assert.Equal("=A1*3", Formula(a, "Sheet1", "A2"));
            Assert.Equal(0, model.Job.DiffCount);

            // Undo puts back a's old formula, and the same DiffItem counts its difference again.
            undo.RunUndo();
            Assert.Equal("=A1*2", Formula(a, "Sheet1", "A2"));
            Assert.Equal(1, diff.DiffCount);
        }

        [Fact]
        public void Copying_a_block_with_formats_copies_fills_that_differ_in_place_only()
        {
            // The same fills in another order on each side: yellow, yellow, none, yellow against
            // yellow, none, yellow, yellow.
            void Sheet1(XLWorkbook wb, int first, params int[] yellowRows)
            {
                var ws = wb.AddWorksheet("Sheet1");
                for (int r = 1; r <= 4; r++) ws.Cell(r, 1).FormulaA1 = (first + r).ToString();
                foreach (var r in yellowRows) ws.Cell(r, 1).Style.Fill.BackgroundColor = XLColor.Yellow;
            }
            var a = Open("a.xlsx", wb => Sheet1(wb, 0, 1, 2, 4));
            var b = Open("b.xlsx", wb => Sheet1(wb, 10, 1, 3, 4));
            var model = Compare(a, new Options { Mode = CompareMode.Formulas, CopyFormats = true });

            // Copies the whole job into a. Fills are compared cell by cell: row 1 is yellow on
            // both sides, row 2 is yellow in a only, row 3 is yellow in b only, and row 4 is
            // yellow on both. After the copy each of a's cells has b's fill at the same row, not
            // b's fills in some other order.
            model.CopyData(Side.Left, new TreeItem[] { model.Job }, new UndoStack(null));
            Excel.Range Cell(Excel.Workbook book, int row) => ((Excel.Worksheet)book.Worksheets["Sheet1"]).Cells[row, 1];
            Assert.Equal("=14", Formula(a, "Sheet1", "A4"));
            Assert.Equal(Enumerable.Range(1, 4).Select(r => (object)Cell(b, r).Interior.Color),
                Enumerable.Range(1, 4).Select(r => (object)Cell(a, r).Interior.Color));
        }

        private static readonly string[] Labels = { "Name", "Alpha", "Bravo", "Charlie", "Delta" };

        /// <summary>a.xlsx with Labels in Sheet1!A1:A5, and b.xlsx (active) with a row inserted after Alpha,
        /// compared for alignment.</summary>
        private Model CompareShifted()
        {
            var a = Open("a.xlsx", wb =>
            {
                var ws = wb.AddWorksheet("Sheet1");
                for (int i = 0; i < Labels.Length; i++) ws.Cell(i + 1, 1).Value = Labels[i];
            });
            Open("b.xlsx", wb =>
            {
                var ws = wb.AddWorksheet("Sheet1");
                // Take(2), then "Inserted", then Skip(2) gives Name, Alpha, Inserted, Bravo,
                // Charlie, Delta, so b has one more row than a from row 3 onward.
                var rows = Labels.Take(2).Append("Inserted").Concat(Labels.Skip(2)).ToList();
                for (int i = 0; i < rows.Count; i++) ws.Cell(i + 1, 1).Value = rows[i];
            });
            return Compare(a, new Options { Mode = CompareMode.Formulas, CheckAlignment = true });
        }

        /// <summary>
        /// Looked up by name on each access, so it reads the sheet's current state after any edits.
        /// </summary>
        private Excel.Worksheet SheetA => (Excel.Worksheet)_excel.Workbooks["a.xlsx"].Worksheets["Sheet1"];

        [Fact]
        public void A_shifted_row_is_found_aligned_with_a_styled_row_and_removed_again()
        {
            var model = CompareShifted();
            Assert.True(model.CheckingAlignment);
            var alignment = Assert.Single(model.Root.DeepList().OfType<AlignmentDiff>());
            // The extra row is in b, the right side.
            Assert.Equal(Side.Right, alignment.ExtraSide);

            // Inserting the alignment row into a at row 3, with the "Lormevia Alignment" style,
            // moves Bravo from A3 down to A4.
            Model.Align(new TreeItem[] { model.Job }, new UndoStack(null));
            var sheet = SheetA;
            Assert.Equal("Lormevia Alignment", ((Excel.Style)sheet.Range["A3"].Style).Name);
            Assert.Equal("Bravo", (string)sheet.Range["A4"].Value2);

            // Built with no arguments from the current Excel state; its only FastRange item is the
            // inserted row 3:3, and removing it puts the five labels back in rows 1 to 5.
            var found = new AlignmentModel();
            var rows = found.Root.DeepList().Where(i => i.Object is FastRange).ToList();
            Assert.Equal("3:3", Assert.Single(rows).Label);
            found.RemoveAlignment(rows);
            Assert.Equal(Labels, Enumerable.Range(1, Labels.Length).Select(r => (string)sheet.Cells[r, 1].Value2).ToArray());
        }

        [Fact]
        public void In_the_trial_Align_and_Export_ask_for_a_licence_and_change_nothing()
        {
            var form = new CompareForm(CompareShifted());
            form.Show();
            void Refused(Action press)
            {
                string message = null;
                // Reads the nag's message before closing it with Close rather than Continue, so
                // the refused action goes no further.
                Answer<NagForm>(nag =>
                {
                    message = nag.Controls.Find("labelMessage", true).Single().Text;
                    ((Button)nag.Controls.Find("buttonClose", true).Single()).PerformClick();
                });
                press();
                Assert.StartsWith("This feature needs a licence.", message);
            }

            Refused(((Button)form.Controls.Find("btnAlign", true).Single()).PerformClick);
            // A refused Align leaves a's sheet exactly as written, with no row inserted.
            Assert.Equal(Labels, Enumerable.Range(1, Labels.Length).Select(r => (string)SheetA.Cells[r, 1].Value2).ToArray());
            ((Button)form.Controls.Find("btnOK", true).Single()).PerformClick(); // Continue: the comparison itself
            Refused(((Lormevia.Controls.MenuButton)form.Controls.Find("btnMenu", true).Single()).Menu.Items["miExport"].PerformClick);
            // The refused Export opened no new workbook; only a.xlsx and b.xlsx remain open.
            Assert.Equal(2, _excel.Workbooks.Count);
        }
    }
}
