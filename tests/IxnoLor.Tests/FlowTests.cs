/*
 * Tests calculation flow through the ribbon. Each test writes a new workbook with its own name and
 * runs the flow, answering the scope dialog from an Application.Idle handler. The tests then read
 * the results window's tree and the cells' fills and font colours. Helpers turn the tree into a
 * map from each kind to its block addresses or cell addresses, and close the window by answering
 * its colour question from another Idle handler. Fills are compared as BGR doubles, and -4142 is
 * Excel's ColorIndex for no fill. Dispose presses Remove Flow Highlight before the session's own
 * cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aga.Controls.Tree;
using ClosedXML.Excel;
using IxnoLor.Features.CalcFlow;
using IxnoLor.Licensing;
using Lormevia.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Xunit;
using Application = System.Windows.Forms.Application;
using StandIn = ExcelStandIn;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Calculation flow through the ribbon, on a sheet of its own: A1:A3 = 1, 2, 3; B1:B3 =A1*2
    /// filled down; C1 =SUM(A1:A3); D1 text; E1 =NOW(); G1 =C1+1. A1 has a fill of its own.
    /// </summary>
    public sealed class FlowTests : AddInSession
    {
        /// <summary>
        /// Excel stores colours as BGR, so 0x0000FF puts 255 in the red byte, matching the
        /// XLColor.Red fill that OpenSheet gives A1.
        /// </summary>
        private const double OwnFill = 0x0000FF;    // red, as Excel's BGR colour

        public override void Dispose()
        {
            // Colours left by a failed test are restored first, so closing asks nothing.
            Press("RemoveFlowHighlightButton");
            base.Dispose();
        }

        private Worksheet OpenSheet()
        {
            // A fresh file name for each call keeps the workbooks of separate tests apart.
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Sheet1");
                for (int row = 1; row <= 3; row++)
                {
                    ws.Cell(row, 1).Value = row;
                    ws.Cell(row, 2).FormulaA1 = $"A{row}*2";
                }
                ws.Cell("C1").FormulaA1 = "SUM(A1:A3)";
                ws.Cell("D1").Value = "text";
                ws.Cell("E1").FormulaA1 = "NOW()";
                ws.Cell("G1").FormulaA1 = "C1+1";
                // A1's fill is the own colour that restoring must bring back; A2 and A3 have no
                // fill at all.
                ws.Cell("A1").Style.Fill.BackgroundColor = XLColor.Red;
                wb.SaveAs(path);
            }
            var book = ((StandIn.Workbooks)_excel.Workbooks).Open(path);
            return (Worksheet)book.Worksheets[1];
        }

        /// <summary>
        /// Presses Calculation Flow, answers the scope dialog with the radios named, and gives the
        /// results window that opens.
        /// </summary>
        private ResultsForm RunFlow(string scopeRadio, string focusRadio)
        {
            // The handler must be in place while Press runs, because the scope dialog is answered
            // from the Idle events raised while it shows.
            Application.Idle += Answer;
            Press("CalcFlowButton");
            // Removed again in case the dialog never appeared and the handler never unsubscribed
            // itself.
            Application.Idle -= Answer;
            return Assert.Single(Application.OpenForms.OfType<ResultsForm>());

            void Answer(object sender, EventArgs e)
            {
                // Idle can fire before the dialog is visible; returning waits for a later Idle
                // instead of failing.
                var form = Application.OpenForms.OfType<ScopeForm>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                // Unsubscribing first keeps a later Idle from clicking the dialog a second time.
                Application.Idle -= Answer;
                ((RadioButton)form.Controls.Find(scopeRadio, true).Single()).Checked = true;
                ((RadioButton)form.Controls.Find(focusRadio, true).Single()).Checked = true;
                ((Button)form.Controls.Find("btnOk", true).Single()).PerformClick();
            }
        }

        private static TreeItem Root(ResultsForm form) =>
            ((SimpleTreeModel<TreeItem>)((TreeViewAdv)form.Controls.Find("treeView", true).Single()).Model).Root;

        /// <summary>The kinds the results tree shows, each with the addresses of its blocks.</summary>
        private static Dictionary<string, string[]> Kinds(ResultsForm form) =>
            Root(form).DeepList().OfType<CellTypeItem>().ToDictionary(
                kind => kind.Display,
                kind => ((TreeItem)kind).DeepList().OfType<BlockItem>().Select(b => b.Block.Range!.Rectangle.RectangleAddress(FormulaStyle.InvariantA1)).OrderBy(a => a).ToArray());

        /// <summary>The kinds the results tree shows, each with the cells of its blocks.</summary>
        private static Dictionary<string, string[]> KindCells(ResultsForm form) =>
            Root(form).DeepList().OfType<CellTypeItem>().ToDictionary(
                kind => kind.Display,
                kind => ((TreeItem)kind).DeepList().OfType<BlockItem>()
                    .SelectMany(b => b.Block.Range!.ExcelRange.Cells.Cast<Range>().Select(c => (string)c.Address[false, false]))
                    .OrderBy(a => a).ToArray());

        private static CellTypeItem Kind(ResultsForm form, CellType type) =>
            Root(form).DeepList().OfType<CellTypeItem>().Single(k => k.CellType == type);

        /// <summary>Closes the results window, answering its question about the colours.</summary>
        private static void CloseAnswering(ResultsForm form, DialogResult answer)
        {
            // Set by the handler, so the test fails if closing the window asked nothing.
            bool asked = false;
            Application.Idle += Answer;
            form.Close();
            Application.Idle -= Answer;
            Assert.True(asked);
            Assert.True(form.IsDisposed);

            void Answer(object sender, EventArgs e)
            {
                // The message box is found by its type name and only once it is visible.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return;
                Application.Idle -= Answer;
                asked = true;
                // Setting DialogResult on the modal box closes it with that answer.
                box.DialogResult = answer;
            }
        }

        /// <summary>
        /// Calls the add-in's ribbon enabled callback, as the ribbon would, with a control built
        /// from the id.
        /// </summary>
        private bool Enabled(string id) => _addIn.GetEnabled(new Control(id));

        private static double Fill(Worksheet ws, string address) => (double)ws.Range[address].Interior.Color;

        [Fact]
        public void Flow_of_a_sheet_sorts_its_cells_and_Restore_gives_them_their_own_colours_back()
        {
            var ws = OpenSheet();
            var form = RunFlow("radioScopeWorksheet", "radioFocusWorksheet");

            // From the sheet's data: C1 sums A1:A3 and feeds G1, B1:B3 and G1 feed nothing, and E1
            // =NOW() reads no cell; D1 holds text and appears in no kind.
            Assert.Equal(new Dictionary<string, string[]>
            {
                ["Calculations"] = new[] { "C1" },
                ["Outputs"] = new[] { "B1:B3", "G1" },
                ["Inputs"] = new[] { "A1:A3" },
                ["Orphan formulas"] = new[] { "E1" },
            }, Kinds(form));
            // Nothing is coloured yet, so there is nothing to remove.
            Assert.False(Enabled("RemoveFlowHighlightButton"));

            // Ticking a kind colours its cells.
            Kind(form, CellType.Inputs).DisplayHighlight = CheckState.Checked;
            // With one kind ticked and the others not, the root shows the mixed state.
            Assert.Equal(CheckState.Indeterminate, Root(form).DisplayHighlight);
            double inputs = ColorTheme.CalcFlow.Inputs.ToBgr();
            Assert.All(new[] { "A1", "A2", "A3" }, a => Assert.Equal(inputs, Fill(ws, a)));
            Assert.Equal(-4142, (int)ws.Range["B1"].Interior.ColorIndex);
            Assert.True(Enabled("RemoveFlowHighlightButton"));
            Assert.True(Enabled("KeepFlowHighlightButton"));
            // Orphan formulas take a font colour too.
            double font = (double)ws.Range["E1"].Font.Color;
            Kind(form, CellType.OrphanFormulas).DisplayHighlight = CheckState.Checked;
            Assert.Equal((double)ColorTheme.CalcFlow.OrphanFormulasFont.ToBgr(), (double)ws.Range["E1"].Font.Color);
            // One more press (Space) on the ticked Inputs unticks it and gives its cells their own fill back.
            var tree = (TreeViewAdv)form.Controls.Find("treeView", true).Single();
            tree.SelectedNode = tree.FindNodeByTag(Kind(form, CellType.Inputs));
            // OnKeyDown is protected on Control, so it is invoked by reflection to simulate a
            // Space press on the selected node.
            typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(tree, new object[] { new KeyEventArgs(Keys.Space) });
            Assert.Equal(CheckState.Unchecked, Kind(form, CellType.Inputs).DisplayHighlight);
            Assert.Equal(CheckState.Indeterminate, Root(form).DisplayHighlight);
            // Unticking restores each cell's own fill: red for A1, none for A2.
            Assert.Equal(OwnFill, Fill(ws, "A1"));
            Assert.Equal(-4142, (int)ws.Range["A2"].Interior.ColorIndex);

            Press("RemoveFlowHighlightButton");

            Assert.Equal(OwnFill, Fill(ws, "A1"));
            Assert.Equal(-4142, (int)ws.Range["A2"].Interior.ColorIndex);
            // Remove also brings back E1's font colour, which the orphan highlight changed.
            Assert.Equal(font, (double)ws.Range["E1"].Font.Color);
            Assert.Equal(CheckState.Unchecked, Kind(form, CellType.Inputs).DisplayHighlight);
            Assert.False(Enabled("RemoveFlowHighlightButton"));
        }

        [Fact]
        public void Keep_leaves_the_flow_colours_as_the_cells_own_after_the_window_closed()
        {
            var ws = OpenSheet();
            var form = RunFlow("radioScopeWorksheet", "radioFocusWorksheet");
            // Ticking a kind leaves colours on the sheet, which makes closing ask whether to keep
            // them.
            Kind(form, CellType.Outputs).DisplayHighlight = CheckState.Checked;

            // Closing with colours asks whether to keep them: Yes leaves them to the ribbon.
            CloseAnswering(form, DialogResult.Yes);
            Assert.True(Enabled("KeepFlowHighlightButton"));

            // After Keep, the colours belong to the cells, so the following Remove has none of its
            // own to take away and B2 and G1 stay coloured.
            Press("KeepFlowHighlightButton");
            Press("RemoveFlowHighlightButton");

            double outputs = ColorTheme.CalcFlow.Outputs.ToBgr();
            Assert.Equal(outputs, Fill(ws, "B2"));
            Assert.Equal(outputs, Fill(ws, "G1"));
            Assert.False(Enabled("KeepFlowHighlightButton"));
        }

        [Fact]
        public void Refresh_keeps_the_ticked_kinds_and_closing_without_keeping_restores_the_cells()
        {
            var ws = OpenSheet();
            var form = RunFlow("radioScopeWorksheet", "radioFocusWorksheet");
            Kind(form, CellType.Inputs).DisplayHighlight = CheckState.Checked;

            ((Button)form.Controls.Find("btnRefresh", true).Single()).PerformClick();

            // Refresh rebuilds the tree but keeps which kinds were ticked, and the colour stays on
            // the cells.
            Assert.Equal(CheckState.Checked, Kind(form, CellType.Inputs).DisplayHighlight);
            Assert.Equal(CheckState.Unchecked, Kind(form, CellType.Outputs).DisplayHighlight);
            Assert.Equal((double)ColorTheme.CalcFlow.Inputs.ToBgr(), Fill(ws, "A2"));

            // Closing without keeping the colours gives the cells their own back.
            CloseAnswering(form, DialogResult.No);
            Assert.Equal(OwnFill, Fill(ws, "A1"));
            Assert.Equal(-4142, (int)ws.Range["A3"].Interior.ColorIndex);
            Assert.False(Enabled("RemoveFlowHighlightButton"));
        }

        [Fact]
        public void With_a_block_as_focus_the_flows_view_shows_its_inside_outflows_and_outside_dependents()
        {
            var ws = OpenSheet();
            // With the range radio chosen as focus, this selection is the block whose flows are
            // shown.
            ws.Range["A1:A3"].Select();
            var form = RunFlow("radioScopeWorksheet", "radioFocusRange");

            ((RadioButton)form.Controls.Find("radioInflowsOutflows", true).Single()).Checked = true;

            // A1:A3 feed B1:B3 and C1 directly; G1 reads only C1 and is not among them.
            Assert.Equal(new Dictionary<string, string[]>
            {
                ["Inside outflows"] = new[] { "A1", "A2", "A3" },
                ["Outside dependents"] = new[] { "B1", "B2", "B3", "C1" },
            }, KindCells(form));

            // Grouped by sheet, the one sheet's kinds are the same.
            ((CheckBox)form.Controls.Find("chkGroupBySheet", true).Single()).Checked = true;
            // The workbook's flow covers a single sheet, so grouping by sheet leaves the same two
            // kinds.
            Assert.Equal(new[] { "Inside outflows", "Outside dependents" }, KindCells(form).Keys.OrderBy(k => k));
        }
    }
}
