using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aga.Controls.Tree;
using ClosedXML.Excel;
using IxnoLor.Features.Formulas;
using IxnoLor.Features.Formulas.Explorer;
using Lormevia.Common;
using Lormevia.Controls;
using Lormevia.Controls.ColorPicker;
using Xunit;
using X = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Tests
{
    /// <summary>
    /// The formula explorer: Explore Precedents and Explorer Options through the ribbon of the
    /// connected add-in.
    /// </summary>
    public sealed class ExplorerTests : AddInSession
    {
        /// <summary>
        /// Sheet1 of a workbook written with ClosedXML: A1 = 2, A2 = 3, a sheet Data with A1 = 10,
        /// a name MyName for Sheet1!$A$2, and the formulas given for column B.
        /// </summary>
        private X.Worksheet Open(params string[] formulas) => Open(_excel, _dir, formulas);

        internal static X.Worksheet Open(ExcelStandIn.Application excel, string dir, params string[] formulas)
        {
            string path = Path.Combine(dir, "book.xlsx");
            using (var wb = new XLWorkbook())
            {
                var s = wb.AddWorksheet("Sheet1");
                s.Cell("A1").Value = 2;
                s.Cell("A2").Value = 3;
                wb.AddWorksheet("Data").Cell("A1").Value = 10;
                wb.DefinedNames.Add("MyName", "Sheet1!$A$2");
                for (int i = 0; i < formulas.Length; i++)
                    s.Cell(i + 1, 2).FormulaA1 = formulas[i];
                wb.SaveAs(path);
            }
            var book = ((ExcelStandIn.Workbooks)excel.Workbooks).Open(path);
            return (X.Worksheet)book.Worksheets["Sheet1"];
        }

        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null, and
        /// the following GetValue call then throws.
        /// </summary>
        private static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

        /// <summary>
        /// Single throws unless exactly one element in the tree shows this text, so every text
        /// searched for must be unique in the tree.
        /// </summary>
        private static Element Find(Element root, string text) => root.DeepList().Single(e => e.DisplayElement == text);

        [Fact]
        public void Precedents_of_a_formula_cell_show_its_parts_with_values_and_an_edit_is_undone()
        {
            // In B1, A1 = 2 makes A1>1 true, so the result is SUM(A1:A2)*2 = (2+3)*2 = 10, the
            // root value checked below.
            var sheet = Open("IF(A1>1,SUM(A1:A2)*2,0)", "A1+IFERROR(1/0,5)+Data!A1");
            sheet.Range["B1"].Select();

            Press("ExplorePrecedentsButton");

            // Single also checks that exactly one explorer window is open after the press.
            var form = Application.OpenForms.OfType<ExplorerForm>().Single();
            var tree = (TreeViewAdv)form.Controls.Find("treeView", true).Single();
            var root = ((Model)tree.Model).Root;
            Assert.Equal("=IF(A1>1,SUM(A1:A2)*2,0)", root.DisplayElement);
            Assert.Equal("10", root.DisplayValue);
            // The branch IF takes is shown bold and labelled with its argument name, while the
            // untaken 0 branch is not bold.
            var taken = Find(root, "SUM(A1:A2)*2");
            Assert.True(taken.DisplayBold);
            Assert.Equal("value_if_true", taken.DisplayInfo);
            Assert.Equal("5", Find(root, "SUM(A1:A2)").DisplayValue);
            Assert.Equal("A1:A2", Find(root, "A1:A2").DisplayLocation);
            Assert.False(Find(root, "0").DisplayBold);

            // Edit Formula, a new text, OK: the cell changes; undo puts the formula back
            Field<ToolStripMenuItem>(form, "miEditFormula").PerformClick();
            // With *3, B1 becomes 5*3 = 15, the value checked after OK.
            form.Controls.Find("txtFormula", true).Single().Text = "=IF(A1>1,SUM(A1:A2)*3,0)";
            ((Button)form.Controls.Find("btnOK", true).Single()).PerformClick();
            Assert.Equal("=IF(A1>1,SUM(A1:A2)*3,0)", sheet.Range["B1"].Formula);
            Assert.Equal(15.0, sheet.Range["B1"].Value2);

            ((UndoStack)typeof(Features.ModelessForm).GetProperty("Undo", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)).RunUndo();
            Assert.Equal("=IF(A1>1,SUM(A1:A2)*2,0)", sheet.Range["B1"].Formula);

            // a sum that ends in another sheet's cell has its operands; IFERROR of an error takes its fallback
            sheet.Range["B2"].Select();
            Press("ExplorePrecedentsButton");
            // Last picks the window opened by this second press, because the first one is still
            // open; the root's single child is the whole A1+IFERROR(1/0,5)+Data!A1 sum.
            var sum = ((Model)((TreeViewAdv)Application.OpenForms.OfType<ExplorerForm>().Last().Controls.Find("treeView", true).Single()).Model).Root.Children.Single();
            // The IFERROR operand is not a reference, so its location is empty, while the
            // cross-sheet operand keeps its sheet prefix.
            Assert.Equal(new[] { "A1", "", "Data!A1" }, sum.Children.Select(c => c.DisplayLocation));
            Assert.True(Find(sum, "5").DisplayBold);
        }

        [Fact]
        public void Explorer_options_save_the_chosen_colour()
        {
            // Sets the options dialog's picker to the colour and clicks OK; the answer is
            // registered before Press, which opens the dialog.
            void Choose(Color color)
            {
                Answer<ExplorerOptions>(form =>
                {
                    var picker = Field<ColorPickerButton>(form, "cpMain").ColorPicker;
                    picker.Setup(color, ColorTheme.ColorPickerPalettes, picker.CustomColors, ColorPickerMode.Normal);
                    ((Button)form.Controls.Find("btnOK", true).Single()).PerformClick();
                });
                Press("ExplorerOptionsButton");
            }

            // Kept so that the finally block can put the former colour back for later tests.
            var before = ExplorerOptions.HighlightColorRoot;
            var chosen = Color.FromArgb(255, 10, 20, 30);
            Choose(chosen);
            try
            {
                // The saved settings under this key are read back into SavedOptions, which holds
                // only the two colours.
                Assert.True(App.Settings.TryLoad<SavedOptions>("ExplorerOptions", out var saved));
                // Colours are compared as ARGB ints because Color equality also compares whether a
                // colour is named.
                Assert.Equal(chosen.ToArgb(), saved.HighlightColorRoot.ToArgb());
                // Only the root colour was chosen, so the precedents colour must be saved
                // unchanged.
                Assert.Equal(ExplorerOptions.HighlightColorPrecedents.ToArgb(), saved.HighlightColorPrecedents.ToArgb());
            }
            finally
            {
                Choose(before);
            }
        }

        /// <summary>
        /// Mirrors the two colour properties of the saved settings so that they can be deserialised
        /// here.
        /// </summary>
        private class SavedOptions
        {
            public Color HighlightColorRoot { get; set; }
            public Color HighlightColorPrecedents { get; set; }
        }
    }

    /// <summary>
    /// The rules of the explorer's formula parser, on workbooks opened in the Excel stand-in.
    /// </summary>
    public sealed class ExplorerParserTests : IDisposable
    {
        private readonly ExcelStandIn.Application _excel = new();
        private readonly ExcelContext _before = App.Excel;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixnolor-parser-" + Guid.NewGuid().ToString("N"));

        public ExplorerParserTests()
        {
            Directory.CreateDirectory(_dir);
            App.ExcelApp = _excel;
            App.Excel = new ExcelContext(_excel, new[] { "en-US" });
        }

        public void Dispose()
        {
            App.ExcelApp = null;
            App.Excel = _before;
            // Recursive delete removes the workbook written by Open as well.
            Directory.Delete(_dir, true);
        }

        private X.Worksheet Open(params string[] formulas) => ExplorerTests.Open(_excel, _dir, formulas);

        /// <summary>
        /// Reads the formula text in the requested style and parses it against the cell's sheet.
        /// </summary>
        private Element Parse(X.Worksheet sheet, string cell, FormulaStyle style)
        {
            var range = sheet.Range[cell];
            string formula = (string)range.GetFormula(style);
            return new Element(formula, style, new SheetContext(new FastRange(range)), null);
        }

        [Fact]
        public void The_parser_splits_by_precedence_and_keeps_quoted_text_whole()
        {
            // In B1, & binds loosest, so the root's single child is the concatenation; the +
            // inside the quoted text must not be split.
            var sheet = Open("1+2*3-4^2&\"a+b\"", "-A1^2+(A2-1)*-2");

            var concatenation = Parse(sheet, "B1", FormulaStyle.InvariantA1).Children.Single();
            Assert.Equal(new[] { "1+2*3-4^2", "\"a+b\"" }, concatenation.Children.Select(c => c.Formula));
            var sum = concatenation.Children[0];
            // The minus is kept on its operand, so 1+2*3-4^2 gives three addends rather than a
            // separate subtraction.
            Assert.Equal(new[] { "1", "2*3", "-4^2" }, sum.Children.Select(c => c.Formula));
            // the minus negates its whole operand: -(4^2)
            Assert.Equal("4^2", sum.Children[2].Children.Single().Formula);
            Assert.Equal(new[] { "4", "2" }, sum.Children[2].Children[0].Children.Select(c => c.Formula));

            // a sign binds tighter than ^ where it starts the formula
            var second = Parse(sheet, "B2", FormulaStyle.InvariantA1).Children.Single();
            Assert.Equal(new[] { "-A1^2", "(A2-1)*-2" }, second.Children.Select(c => c.Formula));
            // The leading minus stays on A1, giving (-A1)^2, so the power's operands are -A1 and
            // 2.
            Assert.Equal(new[] { "-A1", "2" }, second.Children[0].Children.Select(c => c.Formula));
        }

        [Fact]
        public void The_parser_finds_references_names_and_arguments_in_invariant_A1_and_local_R1C1()
        {
            // B1 holds a cross-sheet reference, a defined name and a function with an omitted
            // second argument; B2 holds SUM(A1:A2)-B1.
            var sheet = Open("Data!A1+MyName+ROUND(A1:A2,)", "SUM(A1:A2)-B1");
            foreach (var style in new[] { FormulaStyle.InvariantA1, FormulaStyle.LocalR1C1 })
            {
                var root = Parse(sheet, "B1", style);
                var parts = root.Children.Single().Children;
                Assert.True(parts[0].IsReference && parts[0].IsIntersheetReference);
                Assert.True(parts[1].IsDefinedName);
                // A defined name's single child is its target, written in the style that was
                // parsed.
                Assert.Equal(style.IsR1C1 ? "Sheet1!R2C1" : "Sheet1!$A$2", parts[1].Children.Single().Formula);
                Assert.True(parts[2].IsFunction);
                // a whole range stays one element; the skipped argument is there, empty
                Assert.True(parts[2].Children[0].IsGridReference && parts[2].Children[0].Children.Count == 0);
                Assert.Equal("", parts[2].Children[1].Formula);

                // written back in another style, at its cell
                root.BuildDisplayFormula(FormulaStyle.InvariantA1, new Point(2, 1), default);
                Assert.Equal("=Data!A1+MyName+ROUND(A1:A2,)", root.DisplayFormula);
            }

            // a formula moved down a row and written in R1C1
            var moved = Parse(sheet, "B2", FormulaStyle.InvariantA1);
            // Origin (2, 2) is B2 and target (3, 3) is C3, so each relative reference moves one
            // column right and one row down: A1→B2, A2→B3, B1→C2.
            moved.BuildDisplayFormula(FormulaStyle.InvariantA1, new Point(3, 3), new Point(2, 2));
            Assert.Equal("=SUM(B2:B3)-C2", moved.DisplayFormula);
            // Relative to B2, A1 is R[-1]C[-1], A2 is RC[-1] and B1 is R[-1]C.
            moved.BuildDisplayFormula(FormulaStyle.InvariantR1C1, new Point(2, 2), default);
            Assert.Equal("=SUM(R[-1]C[-1]:RC[-1])-R[-1]C", moved.DisplayFormula);
        }
    }
}
