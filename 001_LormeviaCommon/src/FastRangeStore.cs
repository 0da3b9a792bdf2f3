using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using IEnumerable = System.Collections.IEnumerable;
using Marshal = System.Runtime.InteropServices.Marshal;
using Task = System.Threading.Tasks.Task;

namespace Lormevia.Common
{
    /// <summary>
    /// Stores a collection of FastRange objects for efficient lookup by sheet and rectangle.
    /// </summary>
    public class FastRangeStore : IEquatable<FastRangeStore>, ICollection<FastRange>,
        System.Collections.Generic.IEnumerable<FastRange>, IReadOnlyCollection<FastRange>
    {
        public FastRangeStore() { }

        public FastRangeStore(Range excelRange)
        {
            Add(excelRange);
        }

        /// <summary>
        /// Copies the rectangles of every area of range onto each selected worksheet. Selected
        /// sheets that are not worksheets are left out, and the range's own sheet gets them only
        /// when it is selected. A null range gives an empty store.
        /// </summary>
        public static FastRangeStore RangeAcrossSelectedSheets(Range? range)
        {
            FastRangeStore frs = new FastRangeStore();
            if (range != null)
            {
                FastRangeStore frsForSelectedRanges = new FastRangeStore(range);
                foreach (Worksheet worksheet in App.ExcelApp.ActiveWindow.SelectedSheets.OfType<Worksheet>())
                {
                    foreach (FastRange fastRange in frsForSelectedRanges)
                    {
                        frs.Add(new FastRange(fastRange.Rectangle, worksheet));
                    }
                }
            }
            return frs;
        }

        // the key is a sheet id
        readonly Dictionary<IntPtr, Dictionary<Rectangle, FastRange>> _store = new Dictionary<IntPtr, Dictionary<Rectangle, FastRange>>();

        /// <summary>
        /// Count always equals the total number of rectangles across all sheets, and a sheet holds
        /// a given rectangle at most once. Every method that changes _store must adjust Count.
        /// </summary>
        public int Count { get; private set; } = 0;

        /// <summary>
        /// A rectangle already stored for the same sheet is ignored and the earlier FastRange is
        /// kept, so Count grows only for new rectangles.
        /// </summary>
        public void Add(FastRange range)
        {
            if (!_store.TryGetValue(range.SheetId, out var dictionary))
            {
                dictionary = new Dictionary<Rectangle, FastRange>();
                _store.Add(range.SheetId, dictionary);
            }
            if (!dictionary.ContainsKey(range.Rectangle))
            {
                dictionary.Add(range.Rectangle, range);
                Count++;
            }
        }

        /// <summary>
        /// Each area of a multi-area range becomes its own FastRange.
        /// </summary>
        public void Add(Range excelRange)
        {
            foreach (Range a in excelRange.Areas)
            {
                Add(new FastRange(a));
            }
        }

        public void Add(IEnumerable<FastRange> ranges)
        {
            foreach (FastRange range in ranges)
            {
                Add(range);
            }
        }

        /// <summary>
        /// Returns all the sheet ids contained in the store.
        /// </summary>
        public System.Collections.Generic.IEnumerable<IntPtr> SheetIds => _store.Keys;

        /// <summary>
        /// Returns the number of sheets the store has ranges in.
        /// </summary>
        public int SheetCount => _store.Count;

        /// <summary>
        /// Returns the first matching worksheet or null.
        /// </summary>
        public Worksheet? GetWorksheetById(IntPtr sheetId)
        {
            //if you see "possibly null or uninitialized" warning here disable code analysis...
            if (!_store.ContainsKey(sheetId)) return null;
            // Remove drops a sheet once its last range goes, so a stored sheet always has a range
            // to read the worksheet from.
            return _store[sheetId].FirstOrDefault().Value.Worksheet;
        }

        /// <summary>
        /// Returns true if the sheet with the specified id contains ranges, otherwise false.
        /// </summary>
        public bool ContainsRangesOnSheet(IntPtr sheetId) => _store.ContainsKey(sheetId);

        /// <summary>
        /// Returns the ranges of the specified sheet or an empty IReadOnlyCollection if the sheet is not in the store.
        /// </summary>
        public ICollection<FastRange> RangesOnSheet(IntPtr sheetId)
        {
            // A sheet not in the store gives a new read-only empty list rather than null.
            if (!_store.ContainsKey(sheetId)) return new List<FastRange>().AsReadOnly();
            // This is the live Values view, so later changes to this sheet show up in it.
            return _store[sheetId].Values;
        }

        /// <summary>
        /// Returns all ranges as a list ordered by row, column.
        /// </summary>
        public List<FastRange> ToOrderedList()
        {
            List<FastRange> ranges = new List<FastRange>(Count);
            // Sheets come in the numeric order of their ids. Ranges within a sheet follow
            // FastRange.ComparePositions.
            foreach (var sheetId in _store.Keys.OrderBy(i => (long)i))
            {
                List<FastRange> rangesOnSheet = _store[sheetId].Values.ToList();
                rangesOnSheet.Sort(FastRange.ComparePositions);
                ranges.AddRange(rangesOnSheet);
            }
            return ranges;
        }

        /// <summary>
        /// Returns a new store with all ranges reduced to their, 'smart' or not, used parts. Note that smart part can't currently(4.3.2020) be applied across both dimensions so in that case it's fast, non-smart used range part that is returned.
        /// Avoid ranges over some tens of thousands of cells as they cause FastRange creation to take over a second.
        /// </summary>
        public FastRangeStore GetUsedRanges(bool smart = false, CancellationToken ct = default)
        {
            FastRangeStore frs = new FastRangeStore();
            foreach (IntPtr sheetId in _store.Keys)
            {
                // The used area is computed once per sheet and applied to all its ranges. First()
                // relies on no sheet entry being empty.
                Worksheet worksheet = _store[sheetId].Values.First().Worksheet;
                var usedRange = smart ? ExcelSheet.SmartUsedRange(worksheet, ct).Rectangle : ExcelSheet.UsedRectangle(worksheet);
                foreach (FastRange range in _store[sheetId].Values)
                {
                    // Ranges that reduce to the same rectangle are stored once, so the result can
                    // hold fewer ranges than this store.
                    frs.Add(range.GetUsedRange(usedRange));
                }
            }
            return frs;
        }

        /// <summary>
        /// Returns all worksheets contained by the store.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Worksheet> Worksheets => _store.Values.Select(p => p.First().Value.Worksheet);

        /// <summary>
        /// Returns all workbooks contained by the store.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Workbook> Workbooks
        {
            get
            {
                // Workbooks are told apart by name, so a workbook whose name was already yielded
                // is skipped. The sequence is lazy and reads the sheets again on every
                // enumeration.
                HashSet<string> names = new HashSet<string>();
                foreach (var value in _store.Values)
                {
                    if (value.Count > 0)
                    {
                        Workbook workbook = value.First().Value.Worksheet.Parent;
                        string name = workbook.Name;
                        if (!names.Contains(name))
                        {
                            names.Add(name);
                            yield return workbook;
                        }
                    }
                }
            }
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// Returns true if the arguments contain equal ranges.
        /// </summary>
        public bool Equals(FastRangeStore other)
        {
            if (ReferenceEquals(this, other)) return true;
            // Each store holds a (sheet, rectangle) pair at most once. Equal counts plus every
            // range of this being in other therefore means both hold the same set. The count
            // checks reject cheaply before the per-range lookups, and only sheet id and rectangle
            // are compared.
            return other != null && Count == other.Count && SheetCount == other.SheetCount && this.All(other.Contains);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FastRangeStore);
        }

        public static bool operator ==(FastRangeStore a, FastRangeStore b)
        {
            // A null left operand equals only a null right operand.
            return a?.Equals(b) ?? object.ReferenceEquals(b, null);
        }

        public static bool operator !=(FastRangeStore a, FastRangeStore b)
        {
            return !(a == b);
        }

        public override int GetHashCode()
        {
            // A sum does not depend on enumeration order, just as Equals does not. Overflow wraps
            // in the default unchecked context.
            int hashCode = 0;
            foreach (FastRange range in this)
            {
                hashCode += range.GetHashCode(); 
            }
            return hashCode;
        }
        
        public Range? UnionRange(CancellationToken cancel) {
            // Only a store with exactly one sheet is combined; zero or several sheets give null.
            if (_store.Count != 1) return null;
            // Ranges are passed top to bottom, then left to right. Those without an ExcelRange are
            // left out, and if none remain the result is null.
            List<Range> excelRanges = _store.Values.First().Values.OrderBy(fr => fr.Rectangle.Y).ThenBy(fr => fr.Rectangle.X).Where(fr => fr.ExcelRange != null).Select(fr => fr.ExcelRange!).ToList();
            if (excelRanges.Count == 0) return null;
            return ExcelRange.UnionRanges(excelRanges, cancel);
        }

        public bool Contains(FastRange range)
        {
            return _store.TryGetValue(range.SheetId, out var dictionary) && dictionary.ContainsKey(range.Rectangle);
        }

        /// <summary>
        /// Returns true if this store contains a range that is in the same sheet as <paramref name="range"/> and intersects with it.
        /// </summary>
        public bool IntersectsWith(FastRange range)
        {
            // Only ranges on the same sheet are tested, so a range on another sheet never counts
            // as overlapping.
            return _store.TryGetValue(range.SheetId, out var storedRanges) && storedRanges.Any(p => p.Key.IntersectsWith(range.Rectangle));
        }
        
        public bool IntersectsWith(FastRangeStore other)
        {
            return other.Any(IntersectsWith);
        }

        /// <summary>
        /// Returns sub ranges of the argument that are not contained by this store. If there are non this returns a list with the argument as the only value. 
        /// </summary>
        public List<FastRange> GetNonIntersectingParts(FastRange range)
        {
            // The list works as a queue. A piece that overlaps a stored rectangle is replaced by
            // its remaining parts, which are appended and later checked against every stored
            // rectangle.
            List<FastRange> ranges = new List<FastRange>(1) { range };
            if (_store.TryGetValue(range.SheetId, out var storedRanges))
            {
                for (int i = 0; i < ranges.Count; i++)
                {
                    var r = ranges[i];
                    foreach (Rectangle rect in storedRanges.Keys)
                    {
                        if (r.Rectangle.IntersectsWith(rect))
                        {
                            ranges.RemoveAt(i);
                            foreach (Rectangle nonOverlappingRectangle in RectangleSplit.GetNonOverlappingParts(r.Rectangle, rect).Skip(1))
                            {
                                ranges.Add(new FastRange(nonOverlappingRectangle, r));
                            }
                            // Stepping i back means the element that shifted into slot i is
                            // examined next.
                            i--;
                            // r is no longer in the list, so the remaining stored rectangles are
                            // not checked against it.
                            break;
                        }
                    }
                }
            }
            return ranges;
        }

        /// <summary>
        /// Merge ranges to larger rectangular blocks when possible.
        /// </summary>
        public void MergeRanges(CancellationToken cancellationToken)
        {
            HashSet<Rectangle> strip = new HashSet<Rectangle>();
            HashSet<Rectangle> rectanglesToRemove = new HashSet<Rectangle>();
            List<FastRange> rangesToAdd = new List<FastRange>();

            // Each range grows one direction at a time by absorbing a whole strip of blocks the
            // size of its starting rectangle. Example: a 2 wide, 3 high start that has grown to
            // height 6 can extend right only if both 2×3 blocks at x = Right, y = Top and y = Top
            // + 3 are stored.
            Direction[] directions = new Direction[] {Direction.Right, Direction.Left, Direction.Down, Direction.Up};
            foreach (Dictionary<Rectangle, FastRange> storedRanges in _store.Values)
            {
                // Absorbed rectangles and merged results are only collected during the scan and
                // applied after it, because changing storedRanges while it is enumerated throws.
                rectanglesToRemove.Clear();
                rangesToAdd.Clear();
                int countBefore = storedRanges.Count;

                foreach (var pair in storedRanges)
                {
                    FastRange range = pair.Value;
                    // A rectangle already absorbed into an earlier merge is not grown again.
                    if (!rectanglesToRemove.Contains(range.Rectangle))
                    {
                        // Strip blocks keep the starting size even as range grows.
                        Rectangle block = range.Rectangle;
                        foreach (Direction direction in directions)
                        {
                            while (true)
                            {
                                int steps, xStep, yStep, start, across;
                                if (direction == Direction.Right || direction == Direction.Left)
                                {
                                    xStep = 0;
                                    yStep = block.Height;
                                    // A strip must be made of whole blocks. If the current height
                                    // is not a multiple of the block height, growth in this
                                    // direction stops.
                                    if (range.Rectangle.Height % yStep > 0) break;
                                    steps = range.Rectangle.Height / yStep;
                                    start = direction == Direction.Left ? range.Rectangle.Left - block.Width : range.Rectangle.Right;
                                    across = range.Rectangle.Top;
                                }
                                else
                                {
                                    xStep = block.Width;
                                    yStep = 0;
                                    // Same rule for width when growing up or down.
                                    if (range.Rectangle.Width % xStep > 0) break;
                                    steps = range.Rectangle.Width / xStep;
                                    start = range.Rectangle.Left;
                                    across = direction == Direction.Up ? range.Rectangle.Top - block.Height : range.Rectangle.Bottom;
                                }

                                // Position 0 ends growth toward the top or left. A negative
                                // position simply fails the lookup below.
                                if (start == 0 || across == 0) 
                                    break;
                                
                                strip.Clear();
                                bool canContinue = true;
                                for (int s = 0; s < steps; s++) {
                                    Rectangle rect = new Rectangle(start + xStep * s, across + yStep * s, block.Width, block.Height);
                                    // Every block of the strip must be stored and not already
                                    // claimed by a merge; otherwise nothing is absorbed in this
                                    // direction.
                                    if (!storedRanges.ContainsKey(rect) || rectanglesToRemove.Contains(rect))
                                    {
                                        canContinue = false;
                                        break;
                                    }
                                    strip.Add(rect);
                                }

                                if (!canContinue) 
                                    break;

                                // The strip's blocks now belong to this merge and cannot join
                                // another one.
                                rectanglesToRemove.UnionWith(strip);
                                if (range.Rectangle == pair.Key)
                                {
                                    // range will be replaced at the end, don't add it immediately
                                    rectanglesToRemove.Add(range.Rectangle);
                                }

                                // grown rectangle contains both rectangles
                                range = range.Grow(direction);
                            }
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // Only a range that actually grew is added; a range that never grew stays
                    // under its own key.
                    if (range.Rectangle != pair.Key)
                    {
                        rangesToAdd.Add(range);
                    }
                }

                foreach (Rectangle r in rectanglesToRemove)
                {
                    storedRanges.Remove(r);
                }

                foreach (FastRange fr in rangesToAdd)
                {
                    // The indexer overwrites instead of throwing if the merged rectangle is
                    // already a key.
                    storedRanges[fr.Rectangle] = fr;
                }

                // Count changes by the net difference, so merging several blocks into one lowers
                // it.
                Count += storedRanges.Count - countBefore;
            }
        }

        /// <summary>
        /// Clears the FastRange cache from memory.
        /// </summary>
        public void Clear()
        {
            _store.Clear();
            Count = 0;
        }

        public void CopyTo(FastRange[] array, int arrayIndex)
        {
            // Both checks run before anything is written, so an array that is too short is left
            // untouched.
            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(arrayIndex));
            }
            if (array.Length < arrayIndex + Count)
            {
                throw new ArgumentException("Not enough capacity in array");
            }
            
            foreach (FastRange range in this)
            {
                array[arrayIndex++] = range;
            }
        }

        /// <summary>
        /// Removes range from the store if it exists.
        /// </summary>
        /// <returns>Returns true if range is removed.</returns>
        public bool Remove(FastRange item)
        {
            if (!_store.TryGetValue(item.SheetId, out var ranges) || !ranges.Remove(item.Rectangle))
            {
                return false;
            }
            // Dropping the empty sheet keeps SheetIds, SheetCount and the First() calls in this
            // class limited to sheets that have ranges.
            if (ranges.Count == 0)
            {
                _store.Remove(item.SheetId);
            }
            Count--;
            return true;
        }

        public IEnumerator<FastRange> GetEnumerator()
        {
            foreach (Dictionary<Rectangle, FastRange> dictionary in _store.Values)
            {
                foreach (FastRange range in dictionary.Values)
                {
                    yield return range;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Returns a new instance where all ranges are at least the size of the argument.
        /// </summary>
        public FastRangeStore ExpandAllToMinSize(Size minSize)
        {
            FastRangeStore frs = new FastRangeStore();
            foreach (FastRange range in this)
            {
                // Each side only grows and the top-left corner stays put. A 1×5 range with minimum
                // 3×2 becomes 3×5.
                var size = new Size(Math.Max(minSize.Width, range.Rectangle.Width), Math.Max(minSize.Height, range.Rectangle.Height));
                // An unchanged range is reused. Expanded ranges that end up with the same
                // rectangle are stored once.
                frs.Add(size == range.Rectangle.Size ? range : new FastRange(new Rectangle(range.Rectangle.Location, size), range));
            }
            return frs;
        }

        /// <summary>
        /// Yields each cell as part of its encapsulating range.
        /// </summary>
        public IEnumerable<(FastRange range, FastRangeCell cell)> Cells(CellContentOptions options, bool restrictToUsedRange = true)
        {
            foreach (FastRange range in this)
            {
                foreach (FastRangeCell frc in range.Cells(options, restrictToUsedRange))
                {
                    yield return (range, frc);
                }
            }
        }

        /// <summary>
        /// Returns a new store only including the cells the predicate returns true for.
        /// </summary>
        public FastRangeStore FilterCells(CellContentOptions options, Func<FastRangeCell, bool> include, bool restrictToUsedRange = true, CancellationToken cancel = default)
        {
            FastRangeStore includedCells = new FastRangeStore();
            foreach (FastRange range in this)
            {
                foreach (FastRangeCell cell in range.Cells(options, restrictToUsedRange))
                {
                    if (include(cell))
                    {
                        // Each accepted cell goes in as a one-cell range and is merged into blocks
                        // below.
                        includedCells.Add(range.SingleCell(cell));
                    }
                    cancel.ThrowIfCancellationRequested();
                }
            }
            // Merging is skipped for zero or one accepted cell, since nothing could combine.
            if (includedCells.Count > 1)
            {
                includedCells.MergeRanges(cancel);
            }
            return includedCells;
        }
    }
}
