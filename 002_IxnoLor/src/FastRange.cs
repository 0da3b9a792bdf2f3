/*
 * Wraps an Excel COM range as a worksheet rectangle plus hashed book and sheet ids, so that
 * intersection, containment, splitting, tiling, growing and equality work on plain rectangles
 * without calling Excel. The COM range is built from the rectangle's address the first time
 * ExcelRange is read, and can be dropped with UnlinkFromExcel and rebuilt later. Ranges derived
 * from another range copy its worksheet and ids instead of asking Excel again. Cells reads
 * contents through bulk array reads in windows of up to 1000x1000 cells. GetUsedRange clips to the
 * sheet's used rectangle, and SmartUsedRange probes the edges of very large results to shrink
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using static IxnoLor.ExcelRange;
using Lormevia.Controls;
using System.Runtime.CompilerServices;
using Lormevia.Common;

namespace IxnoLor
{
    // Once linked to Excel, Excel.Range does never change

    /// <summary>
    /// Represents a read-only range of cells.
    /// </summary>
    class FastRange : IEquatable<FastRange>
    {
        /// <summary>
        /// Null until linked; the ExcelRange getter fills it from Rectangle on demand.
        /// </summary>
        Excel.Range _excelRange;

        public Rectangle Rectangle { get; }
        public Excel.Worksheet Worksheet { get; }        // Parent already accessible by range

        public Excel.Workbook GetWorkbook() => Worksheet.Parent as Excel.Workbook;

        /// <summary>
        /// Two ranges count as being on the same sheet only when these ids match; the Worksheet
        /// objects themselves are never compared.
        /// </summary>
        public int SheetId { get; private set; }
        public int BookId { get; private set; }
        
        public bool IsLinked => _excelRange != null;

        public void UnlinkFromExcel()
        {
            _excelRange = null;
        }

        public void LinkToExcel()
        {
            // Reading the property is enough, because its getter fetches and caches the COM range.
            var r = ExcelRange;
        }

        /// <summary>
        /// Initializes a new instance of the FastRange class.
        /// </summary>
        /// <param name="range">COM Excel.Range object.</param>
        public FastRange(Excel.Range range)
        {
            if (range == null) throw new ArgumentNullException(nameof(range));

            // The worksheet is read before AssignIds, which needs its parent workbook and name.
            Worksheet = range.Worksheet;
            AssignIds();
            Rectangle = GetRectangle(range);
            _excelRange = range;
        }

        /// <summary>
        /// Initializes a new instance of the FastRange class.
        /// </summary>
        /// <param name="rectangle">Positional rectangle relative to the worksheet.</param>
        /// <param name="worksheet">Worksheet that owns the range.</param>
        public FastRange(Rectangle rectangle, Excel.Worksheet worksheet)
        {
            // This constructor does not link to Excel; the COM range is fetched later from the
            // rectangle and worksheet.
            Rectangle = rectangle;
            Worksheet = worksheet;
            AssignIds();
        }

        /// <summary>
        /// Both sides are widened to long so that large areas do not overflow int.
        /// </summary>
        public long Area => (long)Rectangle.Height * (long)Rectangle.Width;

        /// <summary>
        /// Initializes a new instance of the FastRange class.
        /// </summary>
        /// <param name="rectangle">Positional rectangle relative to the worksheet.</param>
        /// <param name="sameWorksheetRange">Range on the worksheet that owns the range.</param>
        public FastRange(Rectangle rectangle, FastRange sameWorksheetRange)
        {
            // Copies the ids rather than recomputing them, so no COM call is made for derived
            // ranges.
            Rectangle = rectangle;
            Worksheet = sameWorksheetRange.Worksheet;
            SheetId = sameWorksheetRange.SheetId;
            BookId = sameWorksheetRange.BookId;
        }

        void AssignIds()
        {
            // The book id is the hash of the workbook name, and the sheet id mixes it with the
            // hash of the sheet name.
            BookId = (Worksheet.Parent as Excel.Workbook).Name.GetHashCode();
            SheetId = BookId * 514747 + Worksheet.Name.GetHashCode();
        }

        public bool IntersectsWith(FastRange frange)
        {
            if (SheetId == frange.SheetId)
            {
                // Ranges on different sheets never intersect, even if their rectangles overlap.
                return Rectangle.IntersectsWith(frange.Rectangle);
            }
            else
            {
                return false;
            }
        }


        public bool Contains(FastRange other)
        {
            if (SheetId == other.SheetId)
            {
                // Gives false when the sheet ids differ, even for identical rectangles.
                return Rectangle.Contains(other.Rectangle);
            }
            else
            {
                return false;
            }
        }

        // returns null if no interection
        public FastRange Intersect(FastRange other)
        {
            if (SheetId != other.SheetId)
            {
                return null;
            }

            // Rectangle.Intersect leaves a zero-sized rectangle when there is no overlap, which
            // becomes null below.
            var r = other.Rectangle;
            r.Intersect(Rectangle);
            // When the overlap equals this range's rectangle, this instance is returned instead of
            // a new one.
            return r.Width == 0 || r.Height == 0 ? null : r == Rectangle ? this : new FastRange(r, this);
        }

        public List<FastRange> SplitInTwo(SplitMode mode)
        {

            var rec = Rectangle;
            // Auto cuts across the longer side: Horizontally halves the width into left and right
            // parts, Vertically halves the height into top and bottom parts.
            if (mode == SplitMode.Auto)
            {
                mode = rec.Width > rec.Height ? SplitMode.Horizontally : SplitMode.Vertically;
            }

            // With an odd size the second half gets the extra row. For example, a height of 5
            // gives parts of 2 and 3 rows.
            if(mode == SplitMode.Vertically && rec.Height > 1)
            {
                return new List<FastRange>
                {
                    new FastRange(new Rectangle(rec.X, rec.Y, rec.Width, rec.Height / 2), this),
                    new FastRange(new Rectangle(rec.X, rec.Y + rec.Height / 2, rec.Width, rec.Height - rec.Height / 2), this)
                };
            }
            else if (mode == SplitMode.Horizontally && rec.Width > 1)
            {
                return new List<FastRange>
                {
                    new FastRange(new Rectangle(rec.X, rec.Y, rec.Width / 2, rec.Height), this),
                    new FastRange(new Rectangle(rec.X + rec.Width / 2, rec.Y, rec.Width - rec.Width / 2, rec.Height), this)
                };
            }
            else
            {
                // Null means the chosen side is only one cell long and cannot be split.
                return null;
            }
        }

        public bool CanBeDividedInBlocks(Size size)
        {
            var rs = Rectangle.Size;
            // True only when blocks of this size tile the range exactly. For example, 300x200
            // tiles into 100x100 blocks, but 250x200 does not.
            return size.Height <= rs.Height && size.Width <= rs.Width && rs.Height % size.Height == 0 && rs.Width % size.Width == 0;
        }

        // assumes that the block sizes correspond to the main ratio like 100x100 and only multiplication
        public FastRangeStore DivideIntoBlocks(Size size)
        {
            if (!CanBeDividedInBlocks(size))
            {
                throw new UnexpectedException($"Range cannot be divided into blocks of size {size}.");
            }

            var res = new FastRangeStore();

            var rec = Rectangle;
            // The counters start at 1 and subtract 1 when placing a block. Blocks are added row by
            // row, so 200 wide by 100 high with 100x100 blocks gives the left block, then the
            // right one.
            for (int j = 1; j <= rec.Height; j += size.Height)
            {
                for (int i = 1; i <= rec.Width; i += size.Width)
                {
                    res.Add(new FastRange(new Rectangle(rec.X + i - 1, rec.Y + j - 1, size.Width, size.Height), this));
                }
            }

            return res;
        }

        #region IEquatable

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FastRange);
        }

        public bool Equals(FastRange other)
        {
            if (other == null) return false;

            // Equality needs the same rectangle and sheet id, which GetHashCode mirrors.
            return this.Rectangle == other.Rectangle && SheetId == other.SheetId;
        }

        public static bool operator ==(FastRange a, FastRange b)
        {
            // A null left operand equals only another null, so == can be used without null checks
            // before it.
            if (System.Object.ReferenceEquals(a, null))
            {
                return System.Object.ReferenceEquals(b, null);
            }
            else
            {
                return a.Equals(b);
            }
        }

        public static bool operator !=(FastRange a, FastRange b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same two fields that Equals compares; unchecked lets the
                // multiplication wrap around.
                int hash = 22921;
                hash = hash * 5167 + Rectangle.GetHashCode();
                hash = hash * 5167 + SheetId.GetHashCode();
                return hash;
            }
        }

        #endregion

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Excel.Range ExcelRange
        {
            get
            {
                // Getting the range from Excel on first access, or after it was unlinked.
                if (_excelRange == null && !Rectangle.IsEmpty)
                {
                    try
                    {
                        // Any failure is swallowed, leaving the field null, so the next access
                        // tries again.
                        _excelRange = Worksheet.Range[RectangleAddress(Rectangle, Excel.XlReferenceStyle.xlA1)];
                    }
                    catch
                    {
                    }
                }
                return _excelRange;
            }
        }

        public bool IsValid()
        {
            // A linked range is valid while Excel still reports the same rectangle for it. An
            // unlinked one only needs a valid worksheet; an empty rectangle is never valid.
            return !Rectangle.IsEmpty && (_excelRange != null ? GetRectangle(_excelRange) == Rectangle : ExcelSheet.IsValid(Worksheet));
        }

        public FastRange Grow(Direction direction)
        {
            var rec = Rectangle;
            // Left and Up move the origin back by one and add one to the size. Right and Down only
            // add one to the size.
            return new FastRange(new Rectangle(rec.X - (direction == Direction.Left ? 1 : 0),
                                                rec.Y - (direction == Direction.Up ? 1 : 0),
                                                    rec.Width + (direction == Direction.Right || direction == Direction.Left ? 1 : 0),
                                                        rec.Height + (direction == Direction.Down || direction == Direction.Up ? 1 : 0)), this);
        }

        public List<FastRange> GetNonOverlappingParts(Rectangle other)
        {
            // Any part that equals this range's rectangle reuses this instance.
            return RectangleSplit.GetNonOverlappingParts(Rectangle, other).Select(r => (r == Rectangle ? this : new FastRange(r, this))).ToList();
        }

        public FastRange GetUsedRange(Rectangle usedRect = default(Rectangle))
        {
            // The default empty rectangle means the used rectangle is read from the worksheet.
            if(usedRect.IsEmpty)
            {
                usedRect = ExcelSheet.UsedRectangle(Worksheet);
            }
            var ntr = Rectangle.Intersect(usedRect, Rectangle);
            if (ntr == Rectangle)
            {
                return this;
            }
            if (ntr.Width == 0 || ntr.Height == 0)
            {
                // With no overlap, the result falls back to the top-left cell, so this never
                // returns null or an empty range.
                ntr = new Rectangle(Rectangle.Location, new Size(1, 1));
            }
            return new FastRange(ntr, this);
        }


        public FastRange SmartUsedRange(CancellationToken ct = default(CancellationToken))
        {
            var res = GetUsedRange();
            // Only results over one million cells are shrunk, since shrinking makes several COM
            // calls.
            return res.Area > 1000000 ? res.ShrinkToValues(ct) : res;
        }


        public IEnumerable<FastRangeCell> Cells(CellContentOptions options, bool restrictToUsedRange)
        {
            // Cell offsets below stay relative to the full Rectangle even when the range is
            // clipped to the used area.
            var range = restrictToUsedRange ? Rectangle.Intersect(ExcelSheet.UsedRectangle(Worksheet), Rectangle) : Rectangle;

            const int WindowSize = 1000;

            // Windows are up to 1000 cells in each direction. For example, a width of 2500 gives
            // windows of 1000, 1000 and 500 columns, because the last one is 1000 minus (3000 -
            // 2500).
            for (int j = 0; j <= (range.Height - 1) / WindowSize; j++)
            {
                for (int i = 0; i <= (range.Width - 1) / WindowSize; i++)
                {
                    var window = new Rectangle(range.X - Rectangle.X + i * WindowSize, range.Y - Rectangle.Y + j * WindowSize, WindowSize - Math.Max((i + 1) * WindowSize - range.Width, 0),
                        WindowSize - Math.Max((j + 1) * WindowSize - range.Height, 0));

                    // Multi-cell windows use one bulk read each. A single cell's Value2 or formula
                    // comes back as a scalar, not an array, so single cells go to the else branch.
                    if (window.Height > 1 || window.Width > 1)
                    {
                        Array
                            ts = null,
                            tv = null,
                            tu = null;

                        // With no options set, no COM call is made and only positions are yielded.
                        if (options != 0)
                        {
                            try
                            {
                                // Cells is 1-based and relative to this range, hence the +1 on the
                                // window offsets.
                                Excel.Range r = ExcelRange.Cells[window.Y + 1, window.X + 1].Resize[window.Height, window.Width];
                                if (options.HasFlag(CellContentOptions.FormulasA1))
                                {
                                    ts = (Array)GetFormula(r, Excel.XlReferenceStyle.xlA1);
                                }
                                if (options.HasFlag(CellContentOptions.FormulasR1C1))
                                {
                                    tu = (Array)GetFormula(r, Excel.XlReferenceStyle.xlR1C1);
                                }
                                if (options.HasFlag(CellContentOptions.Values))
                                {
                                    // Excel returns multi-cell Value2 as a 2-D array indexed from
                                    // 1.
                                    tv = (Array)r.Value2;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The enumeration is lazy, so this exception is raised while the
                                // caller iterates, not when Cells is called.
                                throw new UnexpectedException(string.Format("Cannot get formula string array from range at position {0},{1} of size {2}x{3}:\n{4}",
                                    Rectangle.Y + window.Y, Rectangle.X + window.X, window.Height, window.Width, ex.ToString()));
                            }
                        }

                        for (int j2 = 0; j2 < window.Height; j2++)
                        {
                            for (int i2 = 0; i2 < window.Width; i2++)
                            {
                                var c = new FastRangeCell(window.X + i2, window.Y + j2);

                                if (options.HasFlag(CellContentOptions.FormulasA1))
                                {
                                    // The arrays are 1-based, so loop indexes are shifted by one.
                                    c.FormulaA1 = (string)ts.GetValue(j2 + 1, i2 + 1);
                                }
                                if (options.HasFlag(CellContentOptions.FormulasR1C1))
                                {
                                    c.FormulaR1C1 = (string)tu.GetValue(j2 + 1, i2 + 1);
                                }
                                if (options.HasFlag(CellContentOptions.Values))
                                {
                                    c.Value = tv.GetValue(j2 + 1, i2 + 1);
                                }

                                yield return c;
                            }
                        }
                    }
                    else
                    {
                        // The single-cell path makes one COM call for each requested kind of
                        // content.
                        var c = new FastRangeCell(window.X, window.Y);
                        try
                        {
                            if (options.HasFlag(CellContentOptions.FormulasA1))
                            {
                                c.FormulaA1 = (string)GetFormula(ExcelRange.Cells[window.Y + 1, window.X + 1] as Excel.Range, Excel.XlReferenceStyle.xlA1);
                            }
                            if (options.HasFlag(CellContentOptions.FormulasR1C1))
                            {
                                c.FormulaR1C1 = (string)GetFormula(ExcelRange.Cells[window.Y + 1, window.X + 1] as Excel.Range, Excel.XlReferenceStyle.xlR1C1);
                            }
                            if (options.HasFlag(CellContentOptions.Values))
                            {
                                c.Value = ExcelRange.Cells[window.Y + 1, window.X + 1].Value2;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new UnexpectedException(string.Format("Cannot get formula string from range at position {0}, {1}:\n{2}",
                                Rectangle.Y + window.Y, Rectangle.X + window.X, ex.ToString()));
                        }
                        yield return c;
                    }
                }
            }
        }

        public long CellToIndex(FastRangeCell c)
        {
            // Row-major index. For example, with a width of 10, the cell at column offset 3 and
            // row offset 2 gets index 23.
            return (long)c.Offset.Height * Rectangle.Width + c.Offset.Width;
        }

        public FastRangeCell IndexToCell(long i)
        {
            // The inverse of CellToIndex: 23 with a width of 10 gives column offset 3 and row
            // offset 2.
            return new FastRangeCell((int)(i % Rectangle.Width), (int)(i / Rectangle.Width));
        }

        public FastRange SingleCell(FastRangeCell cell)
        {
            // The offset is added to the origin, so the result is in the same coordinates as
            // Rectangle.
            return new FastRange(new Rectangle(Rectangle.Location + cell.Offset, new Size(1, 1)), this);
        }

        public FastRange SingleCell(long index)
        {
            return SingleCell(IndexToCell(index));
        }

        // Computes the maximum Width and maximum Height such that any non empty cells are included

        // It must not stop because of a hole, or on its preceding line. Example:
        //Value 1
        //         value at far right beyond the preceding paddings
        //Value 2 should be included (as well as the A3 formula etc.)
        //Value 4


        private FastRange ShrinkToValues(CancellationToken ct)
        {
            // Probes the bottom row and the right column in pieces of at most 100 and 1000 cells.
            // For each empty cell, End jumps to the nearest filled cell, and newSize grows to
            // cover every position found this way.
            var r = this;
            // values in the top paddings to see if they are included

            const int BigPaddingWidth = 100;
            // Combined with BigPaddingWidth, this bounds how many cells are probed along each
            // edge.
            const int SmallPaddingHeight = 1000;

            // The result starts at one cell at the range's origin and only grows.
            var newSize = new Size(1, 1);

            bool HandleCell(Rectangle padRec, Excel.XlDirection direction)
            {
                var pad = new FastRange(padRec, this);
                foreach (var c in pad.Cells(CellContentOptions.Values, false))
                {
                    Point location;
                    if (c.Value == null)
                    {
                        // From an empty cell, End jumps in the given direction to the next filled
                        // cell or the sheet edge.
                        var end = pad.SingleCell(c).ExcelRange.End[direction];
                        // Column and Row are compared with Rectangle below, so the two are treated
                        // as the same coordinates.
                        location = new Point(end.Column, end.Row);
                    }
                    else
                    {
                        location = pad.SingleCell(c).Rectangle.Location;
                    }

                    bool vertical = direction == Excel.XlDirection.xlUp;
                    // For an upward probe, a jump that does not get below the top row is not
                    // counted. For a leftward probe, one that does not get right of the first
                    // column is not counted.
                    if ((vertical && location.Y > Rectangle.Y) || (!vertical && location.X > Rectangle.X))
                    {

                        newSize.Width = Math.Max(newSize.Width, location.X - Rectangle.X + 1);
                        newSize.Height = Math.Max(newSize.Height, location.Y - Rectangle.Y + 1);
                    }

                    // The probe stops at the first filled cell on the edge itself.
                    if (c.Value != null) return true;

                    // Cancellation is checked only after empty cells, because those are the ones
                    // that cost an End call.
                    ct.ThrowIfCancellationRequested();
                }
                return false;
            }

            bool skip = false;

            // The first probe covers at most the first 100 columns of the bottom row. For example,
            // with Left 1 and width 250, it covers columns 1 to 100.
            int extent = Math.Min(r.Rectangle.Left + BigPaddingWidth - 1, r.Rectangle.Right - 1);
            // Skip is set when this first piece already reaches the last column.
            skip = extent == r.Rectangle.Right - 1;

            //**** 1

            HandleCell(new Rectangle(r.Rectangle.Left, r.Rectangle.Bottom - 1, extent - r.Rectangle.Left + 1, 1), Excel.XlDirection.xlUp);

            //**** 2

            if (!skip)
            {
                // check if there are still cells in the row under the range (given that we've extended the padding)
                if (newSize.Height < r.Rectangle.Height)
                {
                    // The second piece covers the last 100 columns, but never overlaps the first
                    // one. For example, with width 250 it covers columns 151 to 250.
                    int start = Math.Max(r.Rectangle.Right - BigPaddingWidth, extent + 1);
                    // Skip is set when the two pieces meet, meaning the whole bottom row was
                    // probed.
                    skip = start == extent + 1;

                    if (start < r.Rectangle.Right)
                    {
                        HandleCell(new Rectangle(start, r.Rectangle.Bottom - 1, r.Rectangle.Right - start, 1), Excel.XlDirection.xlUp);
                    }
                }
            }

            //**** 3

            // horizontal paddings increase Height of newRange
            // vertical paddings increase the Width of newRange

            if (!skip)
            {
                // The right column is probed only while the width found so far is below the full
                // width.
                if (newSize.Width < r.Rectangle.Width)
                {
                    // The right column is probed the same way: first up to 1000 rows from the top,
                    // then up to 1000 from the bottom.
                    int extenth = Math.Min(r.Rectangle.Top + SmallPaddingHeight - 1, r.Rectangle.Bottom - 1);
                    // Skip is set when the top piece already reaches the last row.
                    skip = extenth == r.Rectangle.Bottom - 1;

                    HandleCell(new Rectangle(r.Rectangle.Right - 1, r.Rectangle.Top, 1, extenth - r.Rectangle.Top + 1), Excel.XlDirection.xlToLeft);

                    //**** 4

                    if (!skip)
                    {
                        if (newSize.Width < r.Rectangle.Width)
                        {
                            // check if there are still cells in the Column at the right of the range (given that we've extended the padding above)
                            int starth = Math.Max(r.Rectangle.Bottom - SmallPaddingHeight, extenth + 1); // need the bottom-most row
                            if (starth < r.Rectangle.Bottom)
                            {
                                HandleCell(new Rectangle(r.Rectangle.Right - 1, starth, 1, r.Rectangle.Bottom - starth), Excel.XlDirection.xlToLeft);
                            }
                        }
                    }
                }
            }

            // Only the size changes; the origin stays, and this instance is returned when nothing
            // shrank.
            return newSize == r.Rectangle.Size ? r : new FastRange(new Rectangle(r.Rectangle.Location, newSize), this);
        }

        public bool IsBlank()
        {
            // A single cell is blank when its A1 formula is an empty string, or when the range is
            // not valid.
            if(Area == 1)
            {
                if(IsValid())
                {
                    return (ExcelRange.GetFormulaA1() as string)?.Length == 0;
                }
                else
                {
                    return true;
                }
            }
            // SpecialCells throws when no cells of that type exist, so success means at least one
            // formula or constant is present.
            foreach (var t in new[] { Excel.XlCellType.xlCellTypeFormulas, Excel.XlCellType.xlCellTypeConstants })
            {
                try
                {
                    ExcelRange.SpecialCells(t);
                    return false;
                }
                catch
                {
                }
            }
            // Reached only when both lookups threw.
            return true;
        }

        public static int ComparePositions(FastRange a, FastRange b)
        {
            if (a == null || b == null) return 0;
            // Orders by row, then by column. A null on either side compares as equal.
            return a.Rectangle.Y == b.Rectangle.Y ? a.Rectangle.X.CompareTo(b.Rectangle.X) : a.Rectangle.Y.CompareTo(b.Rectangle.Y);
        }
    }
}
