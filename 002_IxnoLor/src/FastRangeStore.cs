/*
 * Keeps a set of FastRange objects grouped by sheet id and then by rectangle, so a given sheet and
 * rectangle is stored at most once. Ranges come in from Excel selections (one per area), from
 * other stores or from plain lists, and Count is updated by hand on every insert, removal or
 * merge. Callers can list ranges in a fixed order, clip them to each sheet's used area, compare
 * stores by content, join a single sheet's ranges into one Excel range, merge adjacent blocks of
 * equal size, and find the cell holding the largest or smallest number.
 */
using Lormevia.Common;
using log4net;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace IxnoLor
{
    internal class FastRangeStore : IEquatable<FastRangeStore>, ICollection<FastRange>
    {
        #region Fields
        /// <summary>
        /// Outer key is the sheet id and inner key is the rectangle. Remove drops an inner
        /// dictionary once it becomes empty, so SheetIds and SheetCount only report sheets that
        /// still hold ranges.
        /// </summary>
        readonly Dictionary<int, Dictionary<Rectangle, FastRange>> _store = new Dictionary<int, Dictionary<Rectangle, FastRange>>();

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructors

        public FastRangeStore()
        {
        }

        public FastRangeStore(Microsoft.Office.Interop.Excel.Range excelRange)
        {
            Add(excelRange);
        }

        /// <summary>
        /// Copies the rectangles of the active selection onto every worksheet in the current sheet
        /// selection. For example, A1:B2 selected while two worksheets are grouped gives two
        /// ranges. Throws MessageException when the selection is not a Range or no selected sheet
        /// is a Worksheet.
        /// </summary>
        public static FastRangeStore SelectionAcrossSheets()
        {
            var sel = App.ExcelApp.Selection as Microsoft.Office.Interop.Excel.Range;
            if (sel == null)
                throw new MessageException("A cell or a range of cells must be selected.");

            var frs = new FastRangeStore(sel);
            var multi = new FastRangeStore();
            foreach (object sheetObj in App.ExcelApp.ActiveWindow.SelectedSheets)
            {
                if (sheetObj is Worksheet sheet)
                {
                    foreach (var fr in frs)
                    {
                        multi.Add(new FastRange(fr.Rectangle, sheet));
                    }
                }
            }
            // Non-worksheet sheets are skipped, so the result can be empty even when a range was
            // selected.
            if (multi.Count == 0)
                throw new MessageException("A cell or a range of cells must be selected.");
            return multi;
        }

        public FastRangeStore(IEnumerable<FastRange> ranges)
        {
            foreach (var fr in ranges)
            {
                Add(fr);
            }
        }

        public FastRangeStore(FastRange range)
        {
            Add(range);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Not computed from _store. Add, Remove, Clear and MergeRanges must keep it equal to the
        /// total number of inner entries, because CopyTo and Equals rely on it.
        /// </summary>
        public int Count
        {
            get;
            private set;
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
        #endregion

        #region Adding

        /// <summary>
        /// A range whose sheet id and rectangle are already stored is ignored and the first copy is
        /// kept. Ranges that overlap but differ in rectangle are both stored, and Count only rises
        /// on a real insert.
        /// </summary>
        public void Add(FastRange range)
        {
            Dictionary<Rectangle, FastRange> dict;
            if (_store.ContainsKey(range.SheetId))
                dict = _store[range.SheetId];
            else
            {
                dict = new Dictionary<Rectangle, FastRange>();
                _store.Add(range.SheetId, dict);
            }
            if (dict.ContainsKey(range.Rectangle)) return;
            dict.Add(range.Rectangle, range);
            ++Count;
        }

        /// <summary>
        /// Each area of a multi-area Excel range becomes its own FastRange.
        /// </summary>
        public void Add(Microsoft.Office.Interop.Excel.Range excelRange)
        {
            foreach (Microsoft.Office.Interop.Excel.Range area in excelRange.Areas)
            {
                Add(new FastRange(area));
            }
        }

        public void Add(FastRangeStore otherStore)
        {
            foreach (var fr in otherStore)
            {
                Add(fr);
            }
        }
        #endregion

        #region Accessing

        public IEnumerable<int> SheetIds
        {
            get { return _store.Keys; }
        }

        public int SheetCount
        {
            get { return _store.Count; }
        }

        /// <summary>
        /// The worksheet is read from the first range stored for that sheet id. Returns null when
        /// the store holds nothing for that id.
        /// </summary>
        public Worksheet GetWorksheetById(int sheetId)
        {
            if (!_store.ContainsKey(sheetId)) return null;
            return _store[sheetId].FirstOrDefault().Value.Worksheet;
        }

        /// <summary>
        /// Returns the live inner Values collection, which is read-only through ICollection. Later
        /// changes to the store show through it, and a missing sheet gives an empty read-only list.
        /// </summary>
        public ICollection<FastRange> RangesOnSheet(int sheetId)
        {
            if (!_store.ContainsKey(sheetId)) return new List<FastRange>().AsReadOnly();
            return _store[sheetId].Values;
        }
        #endregion

        #region Organizing

        /// <summary>
        /// Sorts sheets by ascending id, then sorts each sheet's ranges with
        /// FastRange.ComparePositions. Plain enumeration follows dictionary order instead.
        /// </summary>
        public List<FastRange> ToOrderedList()
        {
            var list = new List<FastRange>(Count);
            foreach (int sheetId in SheetIds.OrderBy(i => i))
            {
                var newlist = _store[sheetId].Values.ToList();
                newlist.Sort(FastRange.ComparePositions);
                list.AddRange(newlist);
            }
            return list;
        }
        #endregion

        #region Used ranges / Unions

        /// <summary>
        /// The used rectangle is computed once per sheet from that sheet's first range and applied
        /// to every range on it. Results go through Add, so clipped ranges that end up identical
        /// collapse into one.
        /// </summary>
        public FastRangeStore GetUsedRanges()
        {
            var store = new FastRangeStore();
            foreach (int id in _store.Keys)
            {
                var usedRange = ExcelSheet.UsedRectangle(_store[id].Values.First().Worksheet);
                foreach (var fr in _store[id].Values)
                {
                    store.Add(fr.GetUsedRange(usedRange));
                }
            }
            return store;
        }


        /// <summary>
        /// Yields one worksheet per stored sheet id, in dictionary order.
        /// </summary>
        public IEnumerable<Worksheet> Worksheets
        {
            get 
            { 
                foreach (var dict in _store.Values)
                {
                    yield return dict.First().Value.Worksheet;
                }
            }
        }

        /// <summary>
        /// Workbooks are deduplicated by Name, so only the first workbook seen under each name is
        /// yielded.
        /// </summary>
        public IEnumerable<Workbook> Workbooks
        {
            get
            {
                var names = new HashSet<string>();
                foreach (var dict in _store.Values)
                {
                    if (dict.Count > 0)
                    {
                        Workbook wb = dict.First().Value.Worksheet.Parent;
                        string name = wb.Name;
						if (!names.Contains(name))
						{
							names.Add(name);
							yield return wb;
						}
					}
                }
            }
        }
        #endregion

        #region Equality
        /// <summary>
        /// Both stores hold no duplicates, so equal Count plus every range here being found in
        /// other (by sheet id and rectangle) means the two sets match. The SheetCount test is a
        /// cheap early exit.
        /// </summary>
        public bool Equals(FastRangeStore other)
        {
            if (object.ReferenceEquals(this, other)) return true;
            if ((object)other == null || Count != other.Count || SheetCount != other.SheetCount) return false;

            foreach (var fr in this)
            {
                if (!other.Contains(fr)) return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FastRangeStore);
        }

        public static bool operator ==(FastRangeStore a, FastRangeStore b)
        {
            if ((object)a == null)
                return (object)b == null;
            return a.Equals(b);
        }

        public static bool operator !=(FastRangeStore a, FastRangeStore b)
        {
            return !(a == b);
        }

        /// <summary>
        /// A sum does not depend on order, which fits the set-based Equals. It wraps rather than
        /// throws in C#'s default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            int num = 0;
            foreach (var fr in this)
            {
                num += fr.GetHashCode();
            }
            return num;
        }
        #endregion

        #region UnionRange, MergeRanges, Contains, IntersectsWith

        /// <summary>
        /// Works only when exactly one sheet is stored and returns null otherwise. Ranges are
        /// passed top to bottom, then left to right.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range UnionRange(System.Threading.CancellationToken cancel)
        {
            if (_store.Count != 1) return null;
            return ExcelRange.UnionRanges(_store.Values.First().Values.OrderBy(fr => fr.Rectangle.Y).ThenBy(fr => fr.Rectangle.X).Select(fr => fr.ExcelRange).ToList(), cancel);
        }

        public bool Contains(FastRange range)
        {
            if (!_store.ContainsKey(range.SheetId)) return false;
            return _store[range.SheetId].ContainsKey(range.Rectangle);
        }

        /// <summary>
        /// Linear scan of this sheet's rectangles. Rectangle.IntersectsWith needs a real overlap,
        /// so rectangles that only touch at an edge do not count.
        /// </summary>
        public bool IntersectsWith(FastRange range)
        {
            if (!_store.ContainsKey(range.SheetId)) return false;
            return _store[range.SheetId].Any(p => p.Key.IntersectsWith(range.Rectangle));
        }

        /// <summary>
        /// Returns false when other is empty.
        /// </summary>
        public bool IntersectsWith(FastRangeStore other)
        {
            return other.Any(or => IntersectsWith(or));
        }

        /// <summary>
        /// Combine all ranges sharing the same sheet, height and width into larger ranges
        /// </summary>
        public void MergeRanges(System.Threading.CancellationToken cancellationToken)
        {
            // Each sheet is walked outward from every range that is not yet handled, in four
            // directions. A step succeeds only if the whole next strip is made of stored,
            // unhandled rectangles that have the same size as the starting one. For example, with
            // 1x1 ranges in columns 1 to 3 of row 1, the walk right from column 1 takes in column
            // 2, then column 3, and stops where no stored cell follows. Columns 1 to 3 are then
            // replaced by one grown range.
            var group = new HashSet<Rectangle>();
            var handled = new HashSet<Rectangle>();
            var toAdd = new List<FastRange>();
            var directions = new Direction[] { Direction.Right, Direction.Left, Direction.Down, Direction.Up };

            foreach (var dict in _store.Values)
            {
                handled.Clear();
                toAdd.Clear();
                int before = dict.Count;
                foreach (var kvp in dict)
                {
                    var range = kvp.Value;
                    if (!handled.Contains(range.Rectangle))
                    {
                        foreach (var dir in directions)
                        {
                            while (true)
                            {
                                int count, x, y, deltaX, deltaY;
                                if (dir == Direction.Right || dir == Direction.Left)
                                {
                                    deltaX = 0;
                                    deltaY = kvp.Value.Rectangle.Height;
                                    // The strip is split into copies of the original height, so
                                    // the current height must be an exact multiple of it.
                                    if (range.Rectangle.Height % deltaY > 0) break; // not sane when using this algorithm
                                    count = range.Rectangle.Height / deltaY;
                                    x = dir == Direction.Left ? range.Rectangle.Left - kvp.Value.Rectangle.Width : range.Rectangle.Right;
                                    y = range.Rectangle.Top;
                                }
                                else
                                {
                                    deltaX = kvp.Value.Rectangle.Width;
                                    deltaY = 0;
                                    if (range.Rectangle.Width % deltaX > 0) break; // not sane when using this algorithm
                                    count = range.Rectangle.Width / deltaX;
                                    x = range.Rectangle.Left;
                                    y = dir == Direction.Down ? range.Rectangle.Bottom : range.Rectangle.Top - kvp.Value.Rectangle.Height;
                                }

                                if (x == 0 || y == 0) break; // too far out

                                // The group is collected first and only committed when every
                                // rectangle in the strip is present, so a half-matching strip
                                // leaves nothing marked as handled.
                                group.Clear();
                                bool good = true;
                                for (int i = 0; i < count; i++)
                                {
                                    var r = new Rectangle(x + deltaX * i, y + deltaY * i, kvp.Value.Rectangle.Width, kvp.Value.Rectangle.Height);
                                    if (!dict.ContainsKey(r) || handled.Contains(r))
                                    {
                                        good = false;
                                        break;
                                    }
                                    group.Add(r);
                                }

                                if (!good) break;

                                handled.UnionWith(group);
                                // True only on the first successful step, before the first Grow.
                                // The starting rectangle is therefore marked for removal only if
                                // it really grew, and a range that finds no neighbour stays in
                                // place.
                                if (range.Rectangle == kvp.Key) handled.Add(range.Rectangle); // adding the first time in case we never use this range
                                range = range.Grow(dir);
                            }
                        }
                    }

                    // Checked once per range. A cancel leaves the current sheet untouched, but
                    // sheets already processed stay merged and their Count changes stay applied.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Ranges that did not grow, including ones absorbed by another range, add
                    // nothing here.
                    if (range.Rectangle == kvp.Key) continue;
                    toAdd.Add(range);
                }

                // Removals and inserts wait until enumeration of dict has finished, because
                // changing a Dictionary inside its foreach throws InvalidOperationException.
                foreach (var rect in handled) dict.Remove(rect);
                foreach (var range in toAdd) dict[range.Rectangle] = range;
                // Adjusts by the net change per sheet. In the three-cell example, dict goes from 3
                // entries to 1, so Count falls by 2.
                Count += dict.Count - before;
            }
        }
        #endregion

        #region Finding values
        /// <summary>
        /// The first error value found is returned at once as a single-cell range. Otherwise only
        /// double or decimal values take part. bestValue is shared across ranges, while bestCell is
        /// reset for each range, so bestRange is only replaced by a range that beat the running
        /// best. Returns null when no numeric or error cell is found.
        /// </summary>
        FastRange FindBestValueCell(Func<double, double, bool> isSecondBetter)
        {
            FastRange bestRange = null;
            double? bestValue = null;

            foreach (var range in this)
            {
                FastRangeCell? bestCell = null;

                foreach (var cell in range.Cells(CellContentOptions.Values, true))
                {
                    if (ExcelValue.IsError(cell.Value)) return range.SingleCell(cell);

                    if (((cell.Value is double) || (cell.Value is decimal)) && (!bestValue.HasValue || isSecondBetter(bestValue.Value, Convert.ToDouble(cell.Value))))
                    {
                        bestValue = Convert.ToDouble(cell.Value);
                        bestCell = cell;
                    }
                }
                if (bestCell != null) bestRange = range.SingleCell(bestCell.Value);
            }

            return bestRange;
        }

        /// <summary>
        /// The comparison is strict, so on ties the first cell met in enumeration order wins. The
        /// same holds for FindMinValueCell.
        /// </summary>
        public FastRange FindMaxValueCell()
        {
            return FindBestValueCell((a, b) => (b > a));
        }

        public FastRange FindMinValueCell()
        {
            return FindBestValueCell((a, b) => (b < a));
        }
        #endregion

        #region ICollection functions
        public void Clear()
        {
            _store.Clear();
            Count = 0;
        }

        /// <summary>
        /// Capacity is checked before any write, so a failure never leaves the array partly filled.
        /// Elements are copied in enumeration order.
        /// </summary>
        public void CopyTo(FastRange[] array, int arrayIndex)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException("arrayIndex");
            }

            if (array.Length < arrayIndex + this.Count)
            {
                throw new ArgumentException("Not enough capacity in array");
            }

            foreach (FastRange fr in this)
            {
                array[arrayIndex++] = fr;
            }
        }

        /// <summary>
        /// Matches by sheet id and rectangle, not by reference. Dropping an empty sheet dictionary
        /// keeps Worksheets and GetWorksheetById from reaching a sheet with no ranges.
        /// </summary>
        public bool Remove(FastRange item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            if (!_store.TryGetValue(item.SheetId, out Dictionary<Rectangle, FastRange> dict)) return false;
            if (!dict.Remove(item.Rectangle)) return false;
            if (dict.Count == 0) _store.Remove(item.SheetId);
            --Count;
            return true;
        }

        /// <summary>
        /// Walks sheet by sheet in dictionary order, not in position order. Changing the store
        /// during enumeration throws.
        /// </summary>
        public IEnumerator<FastRange> GetEnumerator()
        {
            foreach (var dict in _store.Values)
            {
                foreach (var range in dict.Values)
                {
                    yield return range;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }

}
