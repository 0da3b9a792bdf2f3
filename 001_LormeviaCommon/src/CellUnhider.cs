using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Lormevia.Common.PropStore;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    /// <summary>
    /// Remembers which rows and columns it has unhidden on each worksheet so it can hide them again
    /// later. Each sheet gets its own SingleSheetUnhider, keyed by SheetId. Dispose rehides
    /// everything that is still recorded.
    /// </summary>
    public class CellUnhider : IDisposable
    {
        /// <summary>
        /// Every range in the store is handled with the sheet, sheet size and unhider of the first
        /// range. An empty store returns true at once and changes nothing.
        /// </summary>
        public bool TryToUnhide(FastRangeStore ranges, CancellationToken ct)
        {
            var firstRange = ranges.FirstOrDefault();
            if (firstRange == null)
            {
                return true; // It's OK, there are no hidden cells
            }

            // A new unhider is registered below only when the unhide succeeds and it recorded at
            // least one row or column. A failed or empty new unhider is dropped.
            bool isNewSheetUnhider = !_sheets.TryGetValue(firstRange.SheetId, out SingleSheetUnhider ssu);

            if (isNewSheetUnhider)
            {
                ssu = new SingleSheetUnhider(firstRange);
            }

            // The sheet size is used only to spot ranges that span whole rows or whole columns.
            var sheetSize = ExcelSheet.GetSize(firstRange.Worksheet);
            FastRangeStore toBeUnhidden = new FastRangeStore();
            foreach (var range in ranges)
            {
                // A range as wide as the sheet stands for entire rows, so it is narrowed to column
                // 1 over the same rows. Example: all columns of rows 5–7 become Rectangle(1, 5, 1,
                // 3).
                if (range.Rectangle.Width == sheetSize.Width)
                {
                    toBeUnhidden.Add(new FastRange(new Rectangle(1, range.Rectangle.Y, 1, range.Rectangle.Height), range));
                }
                else if (range.Rectangle.Height == sheetSize.Height)
                {
                    toBeUnhidden.Add(new FastRange(new Rectangle(range.Rectangle.X, 1, range.Rectangle.Width, 1), range));
                }
                else
                {
                    // Any other range is narrowed through GetUsedRange against the used rectangle
                    // of the sheet context.
                    toBeUnhidden.Add(range.GetUsedRange(ssu.UsedRect));
                }
            }

            var result = ssu.TryToUnhide(toBeUnhidden, ct);
            // An existing unhider stays registered even when this call fails, so whatever it
            // already unhid is still rehidden later.
            if (result && isNewSheetUnhider && !ssu.IsEmpty)
            {
                _sheets.Add(ssu.SheetId, ssu);
            }
            return result;
        }

        /// <summary>
        /// A non-null exceptRange first drops every recorded block it touches, so those blocks stay
        /// visible. Then every sheet is rehidden. The loop carries on past a failing sheet. _sheets
        /// is cleared only when every sheet succeeded, which leaves the records in place for a
        /// retry.
        /// </summary>
        public bool TryToRehideAll(Microsoft.Office.Interop.Excel.Range exceptRange = null)
        {
            var result = true;
            if (exceptRange != null)
            {
                if (_sheets.Values.Any(s => !s.IsEmpty))
                {
                    var exceptRangeStore = new FastRangeStore(exceptRange);
                    foreach (var sheetUnhider in _sheets.Values)
                    {
                        sheetUnhider.ForgetAllTouchingTheseRanges(exceptRangeStore);
                    }
                }
            }

            if (_sheets.Values.Any(s => !s.IsEmpty))
            {
                // NoEvents is always requested. NoScreenUpdating is added only when some sheet has
                // rows to rehide.
                using (var excelState = new ExcelState(StateFlags.NoEvents | (_sheets.Values.Any(s => s.HasRows) ? StateFlags.NoScreenUpdating : StateFlags.None)))
                {
                    foreach (var sheetUnhider in _sheets.Values)
                    {
                        if (!sheetUnhider.TryToRehide()) { result = false; }
                    }
                }
            }
            if (result) { _sheets.Clear(); }
            return result;
        }

        /// <summary>
        /// Expands row and column outlines up to level 8, once per sheet. A failed call is
        /// swallowed and the sheet is not recorded, so a later call tries again. Nothing in this
        /// class collapses the outline again.
        /// </summary>
        public void ExpandOutline(FastRange rangeOnSheet)
        {
            if (!_expandedOutlines.Contains(rangeOnSheet.SheetId))
            {
                try
                {
                    rangeOnSheet.Worksheet.Outline.ShowLevels(8, 8);
                    _expandedOutlines.Add(rangeOnSheet.SheetId);
                }
                catch
                {
                    // intentionally left empty
                }
            }
        }

        /// <summary>
        /// Merges another unhider's state into this one. For a sheet this instance does not track
        /// yet, it takes the other's SingleSheetUnhider object itself, so both instances then refer
        /// to the same object.
        /// </summary>
        public void BringOther(CellUnhider other)
        {
            foreach (var sheetId in other._expandedOutlines)
            {
                _expandedOutlines.Add(sheetId);
            }

            foreach (var otherSsu in other._sheets.Values)
            {
                if (_sheets.TryGetValue(otherSsu.SheetId, out SingleSheetUnhider ssu))
                {
                    ssu.BringOther(otherSsu);
                }
                else
                {
                    _sheets.Add(otherSsu.SheetId, otherSsu);
                }
            }
        }

        /// <summary>
        /// SingleSheetUnhider per sheet, keyed by the SheetId of the ranges.
        /// </summary>
        private readonly Dictionary<IntPtr, SingleSheetUnhider> _sheets = new Dictionary<IntPtr, SingleSheetUnhider>();
        /// <summary>
        /// Ids of sheets whose outline ExpandOutline has already expanded.
        /// </summary>
        private readonly HashSet<IntPtr> _expandedOutlines = new HashSet<IntPtr>();

        /// <summary>
        /// The result of the rehide is ignored here, so a failed rehide goes unreported on dispose.
        /// </summary>
        public void Dispose()
        {
            TryToRehideAll();
        }

        #region Inner classes
        private class SingleSheetUnhider
        {
            public IntPtr SheetId { get; }

            public bool IsEmpty => _rows.Count == 0 && _columns.Count == 0;
            public bool HasRows => _rows.Count > 0;

            private readonly Microsoft.Office.Interop.Excel.Worksheet _worksheet;
            private readonly ISheetContext _context;

            public Rectangle UsedRect => _context.UsedRectangle;

            /// <summary>
            /// Key is a 1-based row index. True means this unhider made the row visible and must
            /// hide it again. False means a hidden row was noticed but left hidden because its
            /// outline level was too deep. False entries still count for IsEmpty and HasRows.
            /// </summary>
            private readonly Dictionary<int, bool> _rows = new Dictionary<int, bool>();
            private readonly Dictionary<int, bool> _columns = new Dictionary<int, bool>();

            /// <summary>
            /// Rejects any range that intersects an autofilter range on the sheet or in one of its
            /// list objects. This keeps rows hidden by a filter from being unhidden.
            /// </summary>
            private readonly Func<FastRange, bool> _includePredicate;

            public SingleSheetUnhider(FastRange sameWorksheetRange)
            {
                _worksheet = sameWorksheetRange.Worksheet;
                _context = new SheetContext(sameWorksheetRange);
                SheetId = sameWorksheetRange.SheetId;

                var excludedRanges = new FastRangeStore();
                if (_worksheet.AutoFilterMode && _worksheet.AutoFilter != null)
                {
                    excludedRanges.Add(_worksheet.AutoFilter.Range);
                }
                // May return null, and then only the sheet's own autofilter is excluded.
                var listObjects = ExcelSheet.GetListObjects(_worksheet);
                if (listObjects != null)
                {
                    foreach (ListObject lo in listObjects.Cast<ListObject>())
                    {
                        if (lo.AutoFilter != null)
                        {
                            excludedRanges.Add(lo.AutoFilter.Range);
                        }
                    }
                }
                // The lambda captures excludedRanges, so it is checked each time a range is
                // tested.
                _includePredicate = excludedRanges.Count == 0
                    ? (FastRange fr) => true
                    : (fr) => !excludedRanges.Any(er => er.IntersectsWith(fr));
            }

            /// <summary>
            /// Throws when the other unhider belongs to a different sheet. Otherwise it merges that
            /// unhider's rows and columns into this one.
            /// </summary>
            public void BringOther(SingleSheetUnhider other)
            {
                if (this.SheetId != other.SheetId)
                {
                    throw new UnexpectedException("Can only bring in data from the same sheet");
                }
                BringRows(other._rows);
                BringColumns(other._columns);
            }

            /// <summary>
            /// Merges by OR, so an index true on either side stays true. Example: this {3:false}
            /// with other {3:true, 4:false} gives {3:true, 4:false}.
            /// </summary>
            private void BringRows(Dictionary<int, bool> rows)
            {
                foreach (var r in rows.Keys)
                {
                    if (_rows.ContainsKey(r))
                    {
                        _rows[r] = _rows[r] || rows[r];
                    }
                    else
                    {
                        _rows.Add(r, rows[r]);
                    }
                }
            }

            private void BringColumns(Dictionary<int, bool> columns)
            {
                foreach (var c in columns.Keys)
                {
                    if (_columns.ContainsKey(c))
                    {
                        _columns[c] = _columns[c] || columns[c];
                    }
                    else
                    {
                        _columns.Add(c, columns[c]);
                    }
                }
            }

            /// <summary>
            /// For each range, drops recorded indices inside it and the whole recorded run next to
            /// them, so the entire unhidden block around the range stays visible. Only the first
            /// range's sheet is compared, and First() throws on an empty store.
            /// </summary>
            public void ForgetAllTouchingTheseRanges(FastRangeStore ranges)
            {
                if (IsEmpty || SheetId != ranges.First().SheetId) { return; }

                foreach (var range in ranges)
                {
                    // When the range covers the full used height, every recorded row is forgotten,
                    // whatever its index.
                    if (range.Rectangle.Top <= UsedRect.Top && range.Rectangle.Bottom >= UsedRect.Bottom)
                    {
                        _rows.Clear();
                    }
                    else
                    {
                        RemoveSegment(_rows, range.Rectangle.Y, range.Rectangle.Height);
                    }

                    if (range.Rectangle.Left <= UsedRect.Left && range.Rectangle.Right >= UsedRect.Right)
                    {
                        _columns.Clear();
                    }
                    else
                    {
                        RemoveSegment(_columns, range.Rectangle.X, range.Rectangle.Width);
                    }
                }
            }

            /// <summary>
            /// Rows are rehidden before columns. A row failure returns with both records intact. A
            /// column failure leaves rows already cleared and columns still recorded.
            /// </summary>
            public bool TryToRehide()
            {
                if (!IsEmpty)
                {
                    if (!TryToSetRowHiddenState(_rows, true)) { return false; }
                    _rows.Clear();

                    if (!TryToSetColumnHiddenState(_columns, true)) { return false; }
                    _columns.Clear();
                }
                return true;
            }

            /// <summary>
            /// Reads row heights and column widths for the filtered ranges. Every zero-height or
            /// zero-width result becomes a hidden block, and the block is grown outward through the
            /// neighbouring hidden rows or columns. The collected set is unhidden and then merged
            /// into the stored state.
            /// </summary>
            public bool TryToUnhide(FastRangeStore rangeStore, CancellationToken ct)
            {
                MultiRangeStore mrs = new MultiRangeStore(new RangeProp[] { new RowHeightProp(true), new ColumnWidthProp(true), })
                    { ContextCache = new SheetContextCache(new[] { _context }) };
                var toBeStored = new FastRangeStore();
                foreach (var range in rangeStore.Where(_includePredicate))
                {
                    toBeStored.Add(range);
                }

                // Returns false when the filters leave no range, so a new unhider from
                // CellUnhider.TryToUnhide is not registered.
                if (toBeStored.Count == 0 || !mrs.TryToStore(toBeStored, ct)) { return false; }

                var rowsToUnhide = new Dictionary<int, bool>();
                var columnsToUnhide = new Dictionary<int, bool>();

                foreach (var p in mrs)
                {
                    if (p is RowHeightProp rhp && rhp.Height == 0)
                    {
                        var hiddenRange = p.DerivedFrom.Rectangle;
                        AddInside(rowsToUnhide, hiddenRange.Y, hiddenRange.Height);
                        // Scans upward from the row above the block down to UsedRect.Top, then
                        // downward from Bottom, the first row below the block, to the last used
                        // row. Example: hidden rows 5–7 with Top 1 scan rows 4..1 and then 8
                        // onward.
                        AddOutside(rowsToUnhide, hiddenRange.Top - 1, -1, UsedRect.Top - 1, rhp.OutlineLevel, false);
                        AddOutside(rowsToUnhide, hiddenRange.Bottom, +1, UsedRect.Bottom, rhp.OutlineLevel, false);
                    }

                    if (p is ColumnWidthProp cwp && cwp.Width == 0)
                    {
                        var hiddenRange = p.DerivedFrom.Rectangle;
                        AddInside(columnsToUnhide, hiddenRange.X, hiddenRange.Width);
                        AddOutside(columnsToUnhide, hiddenRange.Left - 1, -1, UsedRect.Left - 1, cwp.OutlineLevel, true);
                        AddOutside(columnsToUnhide, hiddenRange.Right, +1, UsedRect.Right, cwp.OutlineLevel, true);
                    }
                }

                if (rowsToUnhide.Count > 0 || columnsToUnhide.Count > 0)
                {
                    // A row failure records nothing. A column failure keeps the rows already
                    // unhidden recorded, so they are still rehidden later, but drops the columns.
                    using (var excelState = new ExcelState(StateFlags.NoEvents | (rowsToUnhide.Count > 0 ? StateFlags.NoScreenUpdating : StateFlags.None)))
                    {
                        if (!TryToSetRowHiddenState(rowsToUnhide, false)) { return false; }

                        BringRows(rowsToUnhide);

                        if (!TryToSetColumnHiddenState(columnsToUnhide, false)) { return false; }

                        BringColumns(columnsToUnhide);
                    }
                }

                return true;
            }

            /// <summary>
            /// Marks [start, start + len) as true and overwrites any false entry there.
            /// </summary>
            private void AddInside(Dictionary<int, bool> dic, int start, int len)
            {
                for (int i = start; i < start + len; i++)
                {
                    dic[i] = true;
                }
            }

            /// <summary>
            /// Walks from start in steps of increment up to limit, excluding limit, and stops at
            /// the first visible row or column. Indices already true are skipped without asking
            /// Excel, and the walk goes on. A hidden index becomes true only if its outline level
            /// is at most maxOutline. maxOutline then drops to the lowest level seen. Example: max
            /// 2, then levels 3, 1, 2 give false, true, false.
            /// </summary>
            private void AddOutside(Dictionary<int, bool> dic, int start, int increment, int limit, double maxOutline, bool isColumn)
            {
                for (var i = start; (increment > 0 && i < limit) || (increment < 0 && i > limit); i += increment)
                {
                    if (!dic.ContainsKey(i) || !dic[i] /*we don't overwrite hidden rows/columns in prev. calls, but extend them as need arises*/)
                    {
                        // Excel row and column indices are 1-based, and each index in this walk
                        // costs a COM call.
                        Microsoft.Office.Interop.Excel.Range CellRangeToTest = isColumn ? _worksheet.Columns[i] : _worksheet.Rows[i];
                        if (isColumn ? CellRangeToTest.ColumnWidth == 0 : CellRangeToTest.RowHeight == 0)
                        {
                            double outlineLevel = CellRangeToTest.OutlineLevel;
                            dic[i] = outlineLevel <= maxOutline;
                            if (outlineLevel < maxOutline)
                            {
                                maxOutline = outlineLevel;
                            }
                        }
                        else // no more hidden row/column outside
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Removes the keys in [start, start + len). It then removes the keys that run on
            /// without a gap below the lowest removed key and above the highest, whatever their
            /// value. Example: keys {2, 3, 4, 5, 6, 9} with segment (4, 1) leave only {9}. If the
            /// segment removed no key, nothing around it is touched.
            /// </summary>
            private void RemoveSegment(Dictionary<int, bool> dic, int start, int len)
            {
                if (dic.Count == 0) { return; }
                int? lowerBorderIndex = null;
                int? upperBorderIndex = null;

                for (int i = start; i < start + len; i++)
                {
                    if (dic.ContainsKey(i))
                    {
                        dic.Remove(i);
                        if (dic.Count == 0) { return; }

                        if (!lowerBorderIndex.HasValue || lowerBorderIndex > i) { lowerBorderIndex = i; }
                        if (!upperBorderIndex.HasValue || upperBorderIndex < i) { upperBorderIndex = i; }
                    }
                }

                if (lowerBorderIndex.HasValue)
                {
                    for (int i = lowerBorderIndex.Value - 1; dic.ContainsKey(i); i--)
                    {
                        dic.Remove(i);
                    }
                }
                if (upperBorderIndex.HasValue)
                {
                    for (int i = upperBorderIndex.Value + 1; dic.ContainsKey(i); i++)
                    {
                        dic.Remove(i);
                    }
                }
            }

            /// <summary>
            /// Sorts the true keys and yields each run of consecutive indices as (start, length).
            /// False keys split runs. Example: {2:T, 3:T, 4:F, 5:T, 7:T} gives (2,2), (5,1), (7,1).
            /// </summary>
            private IEnumerable<(int, int)> SplitTrueValuesBySegments(Dictionary<int, bool> dic)
            {
                int startIndex = 0, segmentLength = 0;
                foreach (var index in dic.Where(kvp => kvp.Value).Select(kvp => kvp.Key).OrderBy(kvp => kvp))
                {
                    if (segmentLength == 0)
                    {
                        startIndex = index;
                        segmentLength = 1;
                    }
                    else if (index == startIndex + segmentLength)
                    {
                        segmentLength++;
                    }
                    else
                    {
                        yield return (startIndex, segmentLength);
                        startIndex = index;
                        segmentLength = 1;
                    }
                }

                if (segmentLength > 0)
                {
                    yield return (startIndex, segmentLength);
                }
            }

            /// <summary>
            /// Sets Hidden once per run. The first failure returns false, and runs already changed
            /// stay changed.
            /// </summary>
            private bool TryToSetRowHiddenState(Dictionary<int, bool> dic, bool state)
            {
                foreach (var segment in SplitTrueValuesBySegments(dic))
                {
                    int startIndex = segment.Item1, segmentLength = segment.Item2;
                    try
                    {
                        // The cell in column 1 of the run's first row, resized down to the run's
                        // length, selects the entire rows for one Hidden assignment.
                        dynamic excelRange = _worksheet.Cells[startIndex, 1];
                        excelRange.Resize[segmentLength, 1].EntireRow.Hidden = state;
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }

            private bool TryToSetColumnHiddenState(Dictionary<int, bool> dic, bool state)
            {
                foreach (var segment in SplitTrueValuesBySegments(dic))
                {
                    int startIndex = segment.Item1, segmentLength = segment.Item2;
                    try
                    {
                        // The cell in row 1 of the run's first column, resized across the run's
                        // length, selects the entire columns.
                        dynamic excelRange = _worksheet.Cells[1, startIndex];
                        excelRange.Resize[1, segmentLength].EntireColumn.Hidden = state;
                    }
                    catch
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion
    }
}
