using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree;
using ClosedXML.Excel;
using IxnoLor.Features.Formulas;
using IxnoLor.Features.Formulas.Dependents;
using Lormevia.Common;
using Xunit;
using X = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Explore Dependents, and Explore Precedents of several cells, through the ribbon of the
    /// connected add-in: the collector follows the stand-in's trace arrows and the window shows the
    /// tree the model builds.
    /// </summary>
    public sealed class DependentsTests : AddInSession
    {
        public DependentsTests()
        {
            // The user's stored choice; these trees are the ungrouped ones
            ExplorerOptions.GroupDependentsBySheet = false;
        }

        public override void Dispose()
        {
            // A refused workbook disables tracing for the session: the next test starts a new one
            typeof(Model).GetProperty(nameof(Model.TracingDependentsDisabled))!.SetValue(null, false);
            base.Dispose();
        }

        /// <summary>
        /// Sheet1: A1 = 1, A2 = 2, B1 =A1*2, B2 =A2+A1, C1 =SUM(B1:B2), D5 =A1, E1 = 7; the name
        /// Input for Sheet1!$A$1; Sheet2: A1 =Sheet1!A2*10, C2 =Sheet1!A1*3, B3 =Input+1.
        /// </summary>
        private X.Worksheet Open()
        {
            string path = Path.Combine(_dir, "deps.xlsx");
            using (var wb = new XLWorkbook())
            {
                var s1 = wb.AddWorksheet("Sheet1");
                var s2 = wb.AddWorksheet("Sheet2");
                s1.Cell("A1").Value = 1;
                s1.Cell("A2").Value = 2;
                s1.Cell("B1").FormulaA1 = "A1*2";
                s1.Cell("B2").FormulaA1 = "A2+A1";
                s1.Cell("C1").FormulaA1 = "SUM(B1:B2)";
                s1.Cell("D5").FormulaA1 = "A1";
                s1.Cell("E1").Value = 7;
                wb.DefinedNames.Add("Input", "Sheet1!$A$1");
                s2.Cell("A1").FormulaA1 = "Sheet1!A2*10";
                s2.Cell("C2").FormulaA1 = "Sheet1!A1*3";
                s2.Cell("B3").FormulaA1 = "Input+1";
                wb.SaveAs(path);
            }
            var book = ((ExcelStandIn.Workbooks)_excel.Workbooks).Open(path);
            return (X.Worksheet)book.Worksheets["Sheet1"];
        }

        /// <summary>The window that the button opened, and the rows of its tree as the user sees them.</summary>
        private (DependentsForm Form, TreeViewAdv Tree, string[] Rows) Explore(string button)
        {
            Press(button);
            var form = Application.OpenForms.OfType<DependentsForm>().Single();
            var tree = (TreeViewAdv)form.Controls.Find("treeView", true).Single();
            return (form, tree, tree.AllNodes.Select(n => ((TreeItem)n.Tag).Display).ToArray());
        }

        [Fact]
        public void Dependents_of_a_cell_used_on_its_sheet_on_another_and_through_a_name_form_the_tree_and_a_node_selects_its_cell()
        {
            Open().Range["A1"].Select();

            var (form, tree, rows) = Explore("ExploreDependentsButton");

            Assert.Equal("IxnoLor - Dependents", form.Text);
            // C1 refers to A1 only through B1:B2; B1 and B2 stay apart, their formulas differ
            Assert.Equal(new[] { "A1", "B1", "B2", "D5", "Sheet2!C2", "Sheet2!B3" }, rows);
            Assert.Equal("5", ((TreeItem)tree.Root.Children.Single().Tag).DisplayCount);

            tree.SelectedNode = tree.AllNodes.Single(n => ((TreeItem)n.Tag).Display == "Sheet2!B3");
            var selection = (X.Range)_excel.Selection;
            Assert.Equal("Sheet2", selection.Worksheet.Name);
            Assert.Equal("$B$3", selection.Address[true, true]);
        }

        [Fact]
        public void Precedents_of_two_cells_list_both_cells_sources_outside_the_selection()
        {
            Open().Range["B1:C1"].Select();

            var (form, _, rows) = Explore("ExplorePrecedentsButton");

            Assert.Equal("IxnoLor - Precedents", form.Text);
            // C1's B1:B2 loses B1, which is a source itself
            Assert.Equal(new[] { "B1:C1", "A1", "B2" }, rows);
        }

        [Fact]
        public void A_cell_without_dependents_shows_the_placeholder()
        {
            Open().Range["E1"].Select();

            var (_, _, rows) = Explore("ExploreDependentsButton");

            Assert.Equal(new[] { "E1", "No direct dependents found." }, rows);
        }

        [Fact]
        public void A_workbook_that_forces_full_calculation_is_refused_and_the_button_greys()
        {
            var sheet = Open();
            ((X.Workbook)sheet.Parent).ForceFullCalculation = true;
            sheet.Range["A1"].Select();
            Assert.True(_addIn.GetEnabled(new Control("ExploreDependentsButton")));

            var refused = Assert.Throws<MessageException>(() => Manager.ExploreCells(LaunchType.Dependents, null));

            Assert.Equal(Model.DisabledMessage, refused.Message);
            Assert.False(_addIn.GetEnabled(new Control("ExploreDependentsButton")));
            Assert.Empty(Application.OpenForms.OfType<DependentsForm>());
        }
    }
}
