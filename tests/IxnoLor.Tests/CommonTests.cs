/*
 * Checks the Excel-free helpers of Lormevia.Common against hand-worked values: grid and workbook
 * references, keyboard shortcut codes, grouping cells into rectangles, and the undo stack. Each
 * test builds its object directly, so no Excel application or add-in session is involved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Lormevia.Common;
using Xunit;

namespace IxnoLor.Tests
{
    /// <summary>
    /// The jobs of Lormevia.Common that need no Excel.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void GridReference_parses_A1_and_prints_R1C1()
        {
            // Cell A1 is the origin that relative references are measured from; x is the column
            // and y the row.
            var a1 = new Point(1, 1);
            // A relative start and an absolute end: B3 is column 2, row 3, and $C$5 is column 3,
            // row 5.
            var reference = new GridReference("B3:$C$5", FormulaStyle.InvariantA1, a1);

            Assert.True(reference.IsValid);
            // The rectangle holds left column, top row, width and height, so B3:C5 gives 2, 3,
            // then 3-2+1 = 2 columns and 5-3+1 = 3 rows.
            Assert.Equal(new Rectangle(2, 3, 2, 3), reference.Locate(a1));
            // The relative part prints as an offset from A1: B3 is two rows down and one column
            // right, R[2]C[1]. The absolute part prints as plain numbers, R5C3.
            Assert.Equal("R[2]C[1]:R5C3", reference.ToName(FormulaStyle.InvariantR1C1, a1));
            // Parsing the R1C1 text and printing it as A1 gives back the original, so the two
            // styles round-trip.
            Assert.Equal("B3:$C$5", new GridReference("R[2]C[1]:R5C3", FormulaStyle.InvariantR1C1, a1).ToName(FormulaStyle.InvariantA1, a1));
        }

        [Theory]
        [InlineData("B:D", 2, 1, 3, 1048576)]
        [InlineData("3:4", 1, 3, 16384, 2)]
        public void GridReference_locates_whole_columns_and_rows(string name, int x, int y, int width, int height)
        {
            // Whole columns span every row and whole rows every column: B:D is 3 columns by
            // 1048576 rows, and 3:4 is 16384 columns by 2 rows.
            Assert.Equal(new Rectangle(x, y, width, height), new GridReference(name, FormulaStyle.InvariantA1).Locate());
        }

        [Fact]
        public void GridReference_rejects_what_is_no_reference()
        {
            // A column letter alone is not a reference, and XFE lies one column past the widest
            // the grid allows.
            Assert.False(new GridReference("B", FormulaStyle.InvariantA1).IsValid);
            Assert.False(new GridReference("XFE1", FormulaStyle.InvariantA1).IsValid);
        }

        [Fact]
        public void ExcelReference_splits_book_sheets_and_name_and_quotes_what_needs_it()
        {
            // A quoted reference holding a folder, a bracketed book name and a sheet span joined
            // by a colon.
            var reference = new ExcelReference(@"'C:\dir\[Book 1.xlsx]Jan:Mar'!A1", FormulaStyle.InvariantA1);

            Assert.Equal(@"C:\dir\", reference.Path);
            Assert.Equal("Book 1.xlsx", reference.Book);
            Assert.Equal("Jan", reference.Sheet);
            Assert.Equal("Mar", reference.Sheet2);
            Assert.Equal("A1", reference.Name);
            // A plain sheet name is written bare. A name with a space, one made only of digits, or
            // one that reads as a cell address is quoted.
            Assert.Equal("Sheet1!B2", ExcelReference.FromParts(FormulaStyle.InvariantA1, "B2", null, sheet: "Sheet1").Formula);
            Assert.Equal("'My Sheet'!B2", ExcelReference.FromParts(FormulaStyle.InvariantA1, "B2", null, sheet: "My Sheet").Formula);
            Assert.Equal("'2024'!B2", ExcelReference.FromParts(FormulaStyle.InvariantA1, "B2", null, sheet: "2024").Formula);
            Assert.Equal("'A1'!B2", ExcelReference.FromParts(FormulaStyle.InvariantA1, "B2", null, sheet: "A1").Formula);
        }

        [Fact]
        public void ExcelKeys_parses_and_prints_shortcuts()
        {
            // Here ^ is Ctrl, + is Shift, and braces enclose a named key.
            var keys = new ExcelKeys("^+{F2}");
            Assert.False(keys.IsError);
            Assert.Equal(ExcelKeys.ModifierKeys.Ctrl | ExcelKeys.ModifierKeys.Shift, keys.Modifiers);
            Assert.Equal("Ctrl+Shift+F2", keys.ToString());

            // Ctrl+Shift with a lowercase letter is coded as ^ plus the uppercase letter, the case
            // carrying Shift; that is why the two compare equal.
            Assert.Equal("^A", new ExcelKeys(ExcelKeys.ModifierKeys.Ctrl | ExcelKeys.ModifierKeys.Shift, "a").Code);
            Assert.Equal(new ExcelKeys(ExcelKeys.ModifierKeys.Ctrl | ExcelKeys.ModifierKeys.Shift, "a"), new ExcelKeys("^A"));
            Assert.Equal(new ExcelKeys(ExcelKeys.ModifierKeys.Ctrl, "NUM0"), new ExcelKeys("^{96}"));
            // A named key with no modifier is reported as an error.
            Assert.True(new ExcelKeys("{F2}").IsError);
        }

        [Fact]
        public void AreaScanner_groups_cells_into_rectangles()
        {
            // An L of cells: the 2x2 block B2:C3 and the tail B4.
            var cells = new HashSet<Point> { new(2, 2), new(3, 2), new(2, 3), new(3, 3), new(2, 4) };
            var blocks = new List<Rectangle>();

            // The scan covers columns and rows 1 to 5. The callbacks are the cell test, whether a
            // cell may join the block begun at start (always yes here), and the sink for each
            // finished rectangle.
            AreaScanner.Process(new Rectangle(1, 1, 5, 5), p => cells.Contains(p), (start, p) => true, blocks.Add);

            // The blocks come out in scan order: the 2x2 block at B2 first, then the lone B4.
            Assert.Equal(new[] { new Rectangle(2, 2, 2, 2), new Rectangle(2, 4, 1, 1) }, blocks);
        }

        [Fact]
        public void UndoStack_undoes_newest_first_then_falls_back_to_the_previous_stack()
        {
            var done = new List<string>();
            // The outer stack a nested stack falls back to once it is empty.
            var previous = new UndoStack(null);
            previous.Push(new SimpleUndoAction(() => done.Add("outer")));
            var stack = new UndoStack(previous);
            stack.Push(new SimpleUndoAction(() => done.Add("first")));
            stack.Push(new SimpleUndoAction(() => done.Add("second")));

            // Three undos for three actions: this stack's two newest first, then the previous
            // stack's one.
            stack.RunUndo();
            stack.RunUndo();
            stack.RunUndo();

            Assert.Equal(new[] { "second", "first", "outer" }, done);
        }

        [Fact]
        public void UndoStack_keeps_a_failed_action_and_tells_the_user()
        {
            var stack = new UndoStack(null);
            stack.Push(new SimpleUndoAction(() => throw new InvalidOperationException("Cell locked")));

            // The failure becomes a MessageException whose text puts a fixed lead before the
            // original message.
            var ex = Assert.Throws<MessageException>(() => stack.RunUndo());

            Assert.Equal("Unable to restore cells. Cell locked", ex.Message);
            // The failed action is not removed, so Count stays 1.
            Assert.Equal(1, stack.Count);
        }
    }
}
