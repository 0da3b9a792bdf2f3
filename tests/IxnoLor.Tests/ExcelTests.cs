/*
 * Runs Lormevia.Common's Excel jobs against an in-process Excel application object. Each test
 * writes a workbook with ClosedXML into its own temp folder, opens it, runs the job, then reads
 * results back through the interop interfaces or by saving and reloading with ClosedXML. The
 * constructor installs the application as App.ExcelApp and App.Excel with an en-US context.
 * Dispose puts the earlier App.Excel back and deletes the folder, so tests do not see each other's
 * state. A hidden row or column is recognised by a height or width of zero.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using Lormevia.Common;
using Lormevia.Common.PropStore;
using Microsoft.Office.Interop.Excel;
using Xunit;
using StandIn = ExcelStandIn;

namespace IxnoLor.Tests
{
    /// <summary>
    /// The jobs of Lormevia.Common that work on Excel, run against the Excel stand-in on workbooks the tests
    /// write with ClosedXML.
    /// </summary>
    public class ExcelTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance, since xUnit creates one instance per test;
        /// Dispose removes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixnolor-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StandIn.Application _excel = new StandIn.Application();
        /// <summary>
        /// Captured before the constructor replaces App.Excel, so Dispose can restore it.
        /// </summary>
        private readonly ExcelContext _before = App.Excel;

        public ExcelTests()
        {
            Directory.CreateDirectory(_dir);
            App.ExcelApp = _excel;
            App.Excel = new ExcelContext(_excel, new[] { "en-US" });
            // Sets a version only when none is set, leaving an existing one untouched.
            App.Version ??= new Version(1, 2, 3);
        }

        public void Dispose()
        {
            App.ExcelApp = null;
            App.Excel = _before;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds the workbook through the callback, saves it under the test folder and returns the
        /// path for opening.
        /// </summary>
        private string Write(string name, Action<XLWorkbook> build)
        {
            string path = Path.Combine(_dir, name);
            using (var wb = new XLWorkbook())
            {
                build(wb);
                wb.SaveAs(path);
            }
            return path;
        }

        private Workbook Open(string path) => ((StandIn.Workbooks)_excel.Workbooks).Open(path);

        /// <summary>
        /// Opens a workbook with a single sheet named Data, filled by the callback.
        /// </summary>
        private Workbook OpenNew(Action<IXLWorksheet> fill) =>
            Open(Write("book.xlsx", wb => fill(wb.AddWorksheet("Data"))));

        private static Worksheet Sheet(Workbook book, string name) => (Worksheet)book.Worksheets[name];

        /// <summary>
        /// A hidden row reads as height zero here, so the helpers test the size rather than a
        /// Hidden flag.
        /// </summary>
        private static bool RowHidden(Worksheet ws, int row) => (double)ws.Rows[row].RowHeight == 0;

        private static bool ColumnHidden(Worksheet ws, int column) => (double)ws.Columns[column].ColumnWidth == 0;

        /// <summary>
        /// Each call wraps a fresh range of the sheet in a store.
        /// </summary>
        private static FastRangeStore Store(Worksheet ws, string address) => new FastRangeStore(ws.Range[address]);

        // ---- 1. CellUnhider ----

        [Fact]
        public void CellUnhider_unhides_hidden_rows_and_columns_under_a_range_and_hides_them_again()
        {
            var book = OpenNew(ws =>
            {
                ws.Range("A1:E10").Value = 1;
                ws.Rows(3, 4).Hide();
                ws.Column(3).Hide();
                ws.Row(9).Hide();
            });
            var ws1 = Sheet(book, "Data");

            using (var unhider = new CellUnhider())
            {
                // A1:E6 covers hidden rows 3 and 4 and hidden column C; the call returns true
                // after opening them.
                Assert.True(unhider.TryToUnhide(Store(ws1, "A1:E6"), CancellationToken.None));
                Assert.False(RowHidden(ws1, 3));
                Assert.False(RowHidden(ws1, 4));
                Assert.False(ColumnHidden(ws1, 3));
                Assert.True(RowHidden(ws1, 9)); // outside the range and not next to it

                // Rehiding applies only to what this unhider opened.
                Assert.True(unhider.TryToRehideAll());
            }
            Assert.True(RowHidden(ws1, 3));
            Assert.True(RowHidden(ws1, 4));
            Assert.True(ColumnHidden(ws1, 3));
            // Row 5 was never hidden and stays shown, so rehiding touches only the recorded rows.
            Assert.False(RowHidden(ws1, 5));
        }

        [Fact]
        public void CellUnhider_opens_hidden_neighbours_of_the_same_outline_level_but_not_deeper_ones()
        {
            var book = OpenNew(ws =>
            {
                ws.Range("A1:B12").Value = 1;
                // Rows 3-5 and 6-10 are sibling groups at one outline level, with 7-9 a deeper
                // group inside 6-10; all of rows 3 to 10 start hidden.
                ws.Rows(3, 5).Group();
                ws.Rows(6, 10).Group();
                ws.Rows(7, 9).Group();
                ws.Rows(3, 10).Hide();
            });
            var ws1 = Sheet(book, "Data");

            using (var unhider = new CellUnhider())
            {
                Assert.True(unhider.TryToUnhide(Store(ws1, "A4:B4"), CancellationToken.None));
                // Opening row 4 opens its group 3-5 and the same-level neighbour's edge rows 6 and
                // 10, while the deeper 7-9 stays closed.
                Assert.All(new[] { 3, 4, 5, 6, 10 }, r => Assert.False(RowHidden(ws1, r)));
                Assert.All(new[] { 7, 8, 9 }, r => Assert.True(RowHidden(ws1, r)));
                Assert.True(unhider.TryToRehideAll());
            }
            // Rehide hides all eight rows from 3 to 10 again; row 11, outside the groups, stays
            // shown.
            Assert.All(Enumerable.Range(3, 8), r => Assert.True(RowHidden(ws1, r)));
            Assert.False(RowHidden(ws1, 11));
        }

        [Fact]
        public void CellUnhider_leaves_rows_hidden_by_an_autofilter()
        {
            var book = OpenNew(ws =>
            {
                ws.Cell("A1").Value = "Name";
                ws.Range("A2:A6").Value = "x";
                ws.Range("A1:A6").SetAutoFilter();
                ws.Row(4).Hide();
            });
            var ws1 = Sheet(book, "Data");

            // Row 4 is hidden by the filter, so the call returns false and the row stays hidden.
            using (var unhider = new CellUnhider())
                Assert.False(unhider.TryToUnhide(Store(ws1, "A2:A6"), CancellationToken.None));
            Assert.True(RowHidden(ws1, 4));
        }

        // ---- 2. SheetUnhider ----

        [Fact]
        public void SheetUnhider_shows_hidden_sheets_and_restores_their_visibility()
        {
            var book = Open(Write("sheets.xlsx", wb =>
            {
                wb.AddWorksheet("Shown");
                wb.AddWorksheet("Hidden").Visibility = XLWorksheetVisibility.Hidden;
                wb.AddWorksheet("VeryHidden").Visibility = XLWorksheetVisibility.VeryHidden;
            }));

            // Both the hidden and the very hidden sheet are unhidden and counted.
            var unhider = new SheetUnhider();
            Assert.True(unhider.TryToUnhideAll(book));
            Assert.Equal(2, unhider.NumberOfUnhiddenSheets);
            Assert.All(book.Worksheets.Cast<Worksheet>(), ws => Assert.Equal(XlSheetVisibility.xlSheetVisible, ws.Visible));

            Assert.True(unhider.TryToRehideAll());
            // Each sheet returns to its own former visibility rather than one shared hidden state,
            // and the count drops to zero.
            Assert.Equal((XlSheetVisibility)0, Sheet(book, "Hidden").Visible);
            Assert.Equal((XlSheetVisibility)2, Sheet(book, "VeryHidden").Visible);
            Assert.Equal(0, unhider.NumberOfUnhiddenSheets);
        }

        [Fact]
        public void SheetUnhider_keeps_the_active_sheet_shown_and_remembers_it()
        {
            var book = Open(Write("sheets.xlsx", wb =>
            {
                wb.AddWorksheet("Shown");
                wb.AddWorksheet("Hidden").Visibility = XLWorksheetVisibility.Hidden;
            }));
            var unhider = new SheetUnhider();
            Assert.True(unhider.TryToUnhideOne(book.Worksheets["Hidden"]));
            // The sheet just unhidden becomes active, so it cannot be hidden again.
            Sheet(book, "Hidden").Activate();

            // Rehiding still reports success but keeps the active sheet shown and on the unhidden
            // count for later.
            Assert.True(unhider.TryToRehideAll());
            Assert.Equal(XlSheetVisibility.xlSheetVisible, Sheet(book, "Hidden").Visible);
            Assert.Equal(1, unhider.NumberOfUnhiddenSheets);

            Sheet(book, "Shown").Activate();
            // Once another sheet is active, the next rehide hides it.
            Assert.True(unhider.TryToRehideAll());
            Assert.Equal((XlSheetVisibility)0, Sheet(book, "Hidden").Visible);
        }

        // ---- 3. BlockReader and FastRange ----

        private static void FillValues(IXLWorksheet ws)
        {
            // A number, a formula, text, a date, a division by zero and a boolean, so each kind of
            // value the reader returns has a cell.
            ws.Cell("A1").Value = 2;
            ws.Cell("B1").FormulaA1 = "A1*2";
            ws.Cell("C1").Value = "text";
            ws.Cell("A2").Value = new DateTime(2024, 1, 15);
            ws.Cell("B2").FormulaA1 = "1/0";
            ws.Cell("C2").Value = true;
        }

        [Fact]
        public void BlockReader_reads_values_and_formulas_of_a_block()
        {
            var ws = Sheet(OpenNew(FillValues), "Data");
            // Reads the block with values (dates typed as DateTime) and with A1 formulas.
            var reader = new BlockReader(new FastRange(ws.Range["A1:C3"]), CellContentOptions.ValuesWithTypedDates | CellContentOptions.FormulasA1);

            // Points are column then row, counted from 1: (2,1) is B1.
            var b1 = reader.GetCell(new Point(2, 1));
            Assert.Equal("=A1*2", b1.FormulaA1);
            // B1 = A1*2 with A1 = 2 gives 4, returned as a double.
            Assert.Equal(4.0, b1.Value);
            Assert.Equal(new DateTime(2024, 1, 15), reader.GetCell(new Point(1, 2)).Value);
            // An error cell comes back as the int of its CVErr code.
            Assert.Equal((int)CVErr.Div0, reader.GetCell(new Point(2, 2)).Value);
            Assert.Equal(true, reader.GetCell(new Point(3, 2)).Value);
            // For a constant, the formula text is the value itself.
            Assert.Equal("text", reader.GetCell(new Point(3, 1)).FormulaA1);
            // An empty cell has a null value but an empty formula string.
            Assert.Null(reader.GetCell(new Point(3, 3)).Value);
            Assert.Equal("", reader.GetCell(new Point(3, 3)).FormulaA1);
        }

        // ---- 4. PropStore ----

        [Fact]
        public void PropStore_captures_formats_and_formulas_and_reapplies_them_elsewhere()
        {
            var book = OpenNew(ws =>
            {
                ws.Cell("B2").Value = 3;
                ws.Cell("C2").FormulaA1 = "B2*2";
                ws.Cell("B3").Value = "x";
                var source = ws.Range("B2:C3");
                source.Style.Font.Bold = true;
                source.Style.Font.FontColor = XLColor.FromArgb(255, 0, 0);
                source.Style.Fill.BackgroundColor = XLColor.FromArgb(255, 255, 0);
                source.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                source.Style.Border.InsideBorder = XLBorderStyleValues.Medium;
            });
            var ws1 = Sheet(book, "Data");
            // One store for font, fill colour, pattern, borders and formulas. Formulas are kept in
            // R1C1 so relative references move with the target.
            var store = new MultiRangeStore(new FontProp(), new InteriorColorProp(), new PatternProp(), new BordersProp(),
                new FormulasProp(FormulaStyle.InvariantR1C1));

            Assert.True(store.TryToStore(Store(ws1, "B2:C3")));
            // E5:F6 lies three columns right and three rows down, so C2's B2*2 becomes F5's E5*2
            // and evaluates to 3*2 = 6.
            store.Apply(Store(ws1, "E5:F6"));

            string saved = Path.Combine(_dir, "applied.xlsx");
            ((StandIn.Workbook)book).SaveAs(saved);
            using (var wb = new XLWorkbook(saved))
            {
                var ws = wb.Worksheet("Data");
                Assert.Equal(3.0, ws.Cell("E5").Value.GetNumber());
                Assert.Equal("E5*2", ws.Cell("F5").FormulaA1);
                Assert.Equal(6.0, ws.Cell("F5").Value.GetNumber());
                Assert.Equal("x", ws.Cell("E6").Value.GetText());
                foreach (var cell in ws.Range("E5:F6").Cells())
                {
                    Assert.True(cell.Style.Font.Bold);
                    Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), cell.Style.Font.FontColor.Color.ToArgb());
                    Assert.Equal(Color.FromArgb(255, 255, 0).ToArgb(), cell.Style.Fill.BackgroundColor.Color.ToArgb());
                    Assert.Equal(XLFillPatternValues.Solid, cell.Style.Fill.PatternType);
                    Assert.Equal(XLBorderStyleValues.Medium, cell.Style.Border.LeftBorder);
                    Assert.Equal(XLBorderStyleValues.Medium, cell.Style.Border.TopBorder);
                }
                // G5, just outside the target, shows that the formats did not spread.
                Assert.False(ws.Cell("G5").Style.Font.Bold);
            }
        }

        [Fact]
        public void PropStore_splits_a_range_whose_cells_differ_and_applies_each_part()
        {
            var ws1 = Sheet(OpenNew(ws =>
            {
                ws.Range("A1:D4").Value = 1;
                ws.Range("A1:B4").Style.Font.Italic = true;
                ws.Cell("D4").Style.Fill.BackgroundColor = XLColor.FromArgb(0, 0, 255);
            }), "Data");
            // The context is built from one cell of the sheet and shared by both stores.
            var context = new SheetContext(new FastRange(ws1.Range["A1"]));
            var fonts = new RangeSinglePropStore(context, new FontProp());
            var fills = new RangeSinglePropStore(context, new InteriorColorProp());

            // A1:D4 has italics only in A:B and a fill only in D4, so each property store splits
            // the range where its cells differ.
            Assert.True(fonts.TryToStore(new FastRange(ws1.Range["A1:D4"])));
            Assert.True(fills.TryToStore(new FastRange(ws1.Range["A1:D4"])));
            Assert.True(fonts.Count > 1);
            // Rectangle.Right is exclusive, so a right edge of at most 3 means the italic part
            // lies within columns A and B.
            Assert.Contains(fonts.Cast<FontProp>(), p => p.F.Italic && p.DerivedFrom.Rectangle.Right <= 3);

            // F1:I4 lies five columns right, so each part lands at the same offset: A:B goes to
            // F:G and D4 to I4.
            fonts.Apply(new FastRange(ws1.Range["F1:I4"]));
            fills.Apply(new FastRange(ws1.Range["F1:I4"]));
            Assert.Equal(true, ws1.Range["F1:G4"].Font.Italic);
            Assert.Equal(false, ws1.Range["H1:I4"].Font.Italic);
            // Italic is mixed over the whole range, so it reads as null.
            Assert.Null(ws1.Range["F1:I4"].Font.Italic);
            // Excel's Color packs red, green and blue as R + G*256 + B*65536, so the blue fill (0,
            // 0, 255) reads as 0xFF0000.
            Assert.Equal((double)0xFF0000, ws1.Range["I4"].Interior.Color);
            // I3 matches its source cell D3, which had no fill, rather than D4's fill.
            Assert.Equal(-4142, ws1.Range["I3"].Interior.ColorIndex);
        }
    }
}
