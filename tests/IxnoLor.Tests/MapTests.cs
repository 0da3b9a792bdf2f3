using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using Xunit;
using X = Microsoft.Office.Interop.Excel;
using StandIn = ExcelStandIn;

namespace IxnoLor.Tests
{
    /// <summary>
    /// Formula map on and off through the ribbon, its undo, and its temporary colours kept across save and open,
    /// with the add-in connected to the Excel stand-in as Excel connects it.
    /// </summary>
    public sealed class MapTests : AddInSession
    {
        // Own fills of the test sheet
        private static readonly Color OwnA1 = ColorTranslator.FromHtml("#FF0000");
        private static readonly Color OwnD1 = ColorTranslator.FromHtml("#00B050");
        private static readonly Color Conditional = ColorTranslator.FromHtml("#0070C0");

        /// <summary>Answers the next message box with the given button, once it shows, and keeps its text.</summary>
        private static void AnswerMessageBox(string button, List<string> captions)
        {
            void OnIdle(object sender, EventArgs e)
            {
                var box = System.Windows.Forms.Application.OpenForms.Cast<Form>()
                    .FirstOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return;
                System.Windows.Forms.Application.Idle -= OnIdle;
                captions.Add(box.Text);
                box.Controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == button).PerformClick();
            }
            System.Windows.Forms.Application.Idle += OnIdle;
        }

        /// <summary>
        /// Sheet1: A1:A3 numbers (A1 with an own red fill, A2:A3 with a conditional fill), B1:B3 a formula filled down, C1 a sum, D1 text with an
        /// own green fill, E1 a formula without references, F1 an empty cell with list validation, G1 a formula, G2 one with a cell of Sheet2.
        /// </summary>
        private StandIn.Workbook OpenBook(string name = "book.xlsx")
        {
            string path = Path.Combine(_dir, name);
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Sheet1");
                for (int r = 1; r <= 3; r++)
                {
                    ws.Cell(r, 1).Value = r;
                    ws.Cell(r, 2).FormulaA1 = $"A{r}*2";
                }
                ws.Cell("A1").Style.Fill.BackgroundColor = XLColor.FromColor(OwnA1);
                ws.Cell("C1").FormulaA1 = "SUM(A1:A3)";
                ws.Cell("D1").Value = "text";
                ws.Cell("D1").Style.Fill.BackgroundColor = XLColor.FromColor(OwnD1);
                ws.Cell("E1").FormulaA1 = "NOW()";
                ws.Cell("F1").CreateDataValidation().List("\"a,b\"");
                ws.Cell("G1").FormulaA1 = "C1+1";
                ws.Cell("G2").FormulaA1 = "A1+Sheet2!A1";
                wb.AddWorksheet("Sheet2");
                ws.Range("A2:A3").AddConditionalFormat().WhenGreaterThan(0).Fill.SetBackgroundColor(XLColor.FromColor(Conditional));
                wb.SaveAs(path);
            }
            return (StandIn.Workbook)((StandIn.Workbooks)_excel.Workbooks).Open(path);
        }

        private static X.Worksheet Sheet1(X.Workbook book) => (X.Worksheet)book.Worksheets["Sheet1"];

        private static X.Range Cell(X.Workbook book, string address) => Sheet1(book).get_Range(address);

        /// <summary>The fill a cell shows: null for none, else its colour.</summary>
        private static Color? Fill(X.Workbook book, string address)
        {
            var interior = Cell(book, address).Interior;
            if (Convert.ToInt32(interior.ColorIndex) == -4142)
                return null;
            int bgr = Convert.ToInt32(interior.Color);
            return Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
        }

        private static readonly string[] Cells =
            { "A1", "A2", "A3", "B1", "B2", "B3", "C1", "C2", "C3", "D1", "D2", "E1", "F1", "G1", "G3" };

        /// <summary>The fill of the sheet's conditional format: null for none.</summary>
        private static int? ConditionalFill(X.Workbook book)
        {
            dynamic condition = Sheet1(book).Cells.FormatConditions.Cast<object>().Single();
            X.Interior interior = condition.Interior;
            return Convert.ToInt32(interior.ColorIndex) == -4142 ? null : Convert.ToInt32(interior.Color);
        }

        private static Dictionary<string, Color?> Fills(X.Workbook book) => Cells.ToDictionary(a => a, a => Fill(book, a));

        private static void AssertOwnFills(X.Workbook book)
        {
            Assert.Equal(OwnA1.ToArgb(), Fill(book, "A1")?.ToArgb());
            Assert.Equal(OwnD1.ToArgb(), Fill(book, "D1")?.ToArgb());
            foreach (var a in Cells.Except(new[] { "A1", "D1" }))
                Assert.True(Fill(book, a) == null, a + " has a fill");
        }

        private static void AssertMapColours(X.Workbook book)
        {
            void Is(string html, params string[] cells)
            {
                foreach (var a in cells)
                    Assert.True(ColorTranslator.FromHtml(html).ToArgb() == Fill(book, a)?.ToArgb(), $"{a}: {Fill(book, a)} instead of {html}");
            }
            Is("#FFFF71", "A1", "A2", "A3");            // numbers
            Is("#FFC000", "B1", "C1", "G1");            // unique formulas
            Is("#C3D69B", "B2", "B3");                  // copied down
            Is("#00FFFF", "E1");                        // unique formula without references
            Is("#DBEEF3", "F1");                        // data validation
            Is("#F09100", "G2");                        // a reference to another sheet
            Assert.Equal(OwnD1.ToArgb(), Fill(book, "D1")?.ToArgb()); // text is not painted
            Assert.Null(Fill(book, "C2"));              // nor empty cells
        }

        [Fact]
        public void Map_colours_each_kind_of_cell_and_a_second_press_gives_every_cell_its_own_fill_back()
        {
            var book = OpenBook();
            Cell(book, "A1:G3").Select();
            var own = Fills(book);

            var conditional = ConditionalFill(book);

            Press("MapButton");
            AssertMapColours(book);
            Assert.Null(ConditionalFill(book));

            Press("MapButton");
            Assert.Equal(own, Fills(book));
            AssertOwnFills(book);
            Assert.NotNull(conditional);
            Assert.Equal(conditional, ConditionalFill(book));
        }

        [Fact]
        public void Undo_of_the_map_gives_the_own_fills_back_and_the_next_press_shows_it_again()
        {
            var book = OpenBook();
            Cell(book, "A1:G3").Select();

            Press("MapButton");
            AssertMapColours(book);

            App.Undo.RunUndo();
            AssertOwnFills(book);

            Press("MapButton");
            AssertMapColours(book);
        }

        [Fact]
        public void Saving_with_a_map_shown_stores_the_records_and_opening_again_restores_the_own_colours_on_Yes()
        {
            var book = OpenBook();
            string path = Path.Combine(_dir, "book.xlsx");
            Cell(book, "A1:G3").Select();
            Press("MapButton");
            book.Save();

            string xml;
            using (var doc = SpreadsheetDocument.Open(path, false))
                xml = string.Concat(doc.WorkbookPart.CustomXmlParts.Select(p => new StreamReader(p.GetStream()).ReadToEnd()));
            Assert.Contains("<sheet name=\"Sheet1\"><highlights><block r=", xml);

            // The map is hidden in this session only; the saved file keeps the map's colours.
            Press("MapButton");
            book.Close(false);

            var captions = new List<string>();
            AnswerMessageBox("Yes", captions);
            var reopened = ((StandIn.Workbooks)_excel.Workbooks).Open(path);

            Assert.Equal(new[] { "IxnoLor" }, captions);
            AssertOwnFills(reopened);
            Assert.Empty(reopened.CustomXMLParts.Cast<CustomXMLPart>());
        }
    }
}
