/*
 * Tracks which cells of one worksheet have been reached, using a sparse matrix over the sheet's
 * used rectangle, and later turns the marked cells into ranges. MarkRange is called for each range
 * to record and counts a reference only when it adds new cells. CollectRanges then scans the
 * marked area with AreaScanner and adds each rectangle it reports to a FastRangeStore.
 */
using Lormevia.Common;
using System;
using System.Drawing;
using System.Windows.Forms.VisualStyles;
using static Lormevia.Common.ExcelApp;

namespace IxnoLor.Features.Formulas.Dependents
{
    class Collector
    {
        private class SheetData : SheetContext
        {
            public SheetData(FastRange anyRangeOnSheet)
                : base(anyRangeOnSheet.Worksheet)
            {
                Id = anyRangeOnSheet.SheetId;
                // The matrix covers only the used rectangle, so ranges are clipped to it in
                // MarkRange.
                _matrix = new SparseMatrix(UsedRectangle, true, new Size(64, 64));
            }

            public void MarkRange(FastRange range, ActionProgress<ProgressInfo> ps)
            {
                range = range.GetUsedRange(UsedRectangle);
                bool foundCell = false;
                for (int y = range.Rectangle.Y; y < range.Rectangle.Bottom; ++y)
                {
                    for (int x = range.Rectangle.X; x < range.Rectangle.Right; ++x)
                    {
                        var p = new Point(x, y);

                        if (_matrix[p] == 0)
                        {                                                                   
                            _matrix[p] = 1;
                            foundCell = true;
                        }
                    }

                    ps.Stop.ThrowIfCancellationRequested();
                }

                // A range whose cells were all marked earlier, such as the same range marked
                // twice, adds nothing to ReferencesFound.
                if (foundCell)
                {
                    ps.Info.ReferencesFound++;
                    ps.Report();
                }
            }

            public void CollectRanges(FastRangeStore ranges, ActionProgress<ProgressInfo> ps, bool distinguishFormulas)
            {
                if (_matrix.UsedArea.IsEmpty)
                    return;

                var sheetRange = new FastRange(_matrix.UsedArea, Sheet);
                var reader = new BlockReader(sheetRange, CellContentOptions.Values);

                Point prevP1 = Point.Empty;
                string f1 = null;
                string f2 = null;

                AreaScanner.Process(sheetRange.Rectangle,
                                    p => _matrix[p] != 0,
                                    (p1, p2) =>
                                    {
                                        // Without distinguishFormulas, any two marked cells may
                                        // merge into one rectangle.
                                        if (!distinguishFormulas)
                                            return true;
                                        try
                                        {
                                            if (p1 != prevP1)
                                            {
                                                f1 = reader.GetCell(p1).FormulaR1C1;
                                                prevP1 = p1;
                                            }
                                            f2 = reader.GetCell(p2).FormulaR1C1;
                                        }
                                        catch (MessageSheetProtected) { return true; }
                                        // Two constant cells count as equal; otherwise the R1C1
                                        // formulas must match exactly, so copies of one relative
                                        // formula group together.
                                        return !f1.StartsWith("=") && !f2.StartsWith("=") || f1 == f2;
                                    },
                                    r => ranges.Add(new FastRange(r, sheetRange)),
                                    rows => ps.Cancel.IsCancellationRequested);

                // The scanner stops without throwing when Cancel is requested, so the cancellation
                // is raised here afterwards.
                ps.Cancel.ThrowIfCancellationRequested();
            }
        }
    }
}
