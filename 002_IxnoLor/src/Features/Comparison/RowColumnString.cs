using Lormevia.Common;
using IxnoLor.Features.Formulas.Explorer;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Comparison
{
    /// <summary>
    /// Reads a row/column and treats the values as strings for the purpose of alignment comparison.
    /// This reads formula (which limits performance slightly).
    /// </summary>
    class RowColumnString : IMatchString
    {
        #region Members

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int ItemSize = 3; // How many cells will be read per row, or per column

        private const StringComparison ComparisonOption = StringComparison.InvariantCultureIgnoreCase;

        private const int ScanLimit = 50; // Cannot scan more than that many rows/columns

        /// <summary>
        /// Set to either to indicate if rows or columns are being matched
        /// </summary>
        private readonly Alignment _mode;

        /// <summary>
        /// For each value index i we store formulas of the row/column identified by index. 
        /// If the number of Items is only 1 for instance, then we'll create an array of MatchRow
        /// where each instance is a row index and there is only one cell formula in it, for all rows
        /// </summary>
        /// <remarks>
        /// This field is created in the constructor, then actual data is lazily filled
        /// in via the ReadItem call.
        /// </remarks>
        private readonly string[,] _items;

        /// <summary>
        /// Tracks whether items[i, ...] item has been read or not.
        /// This allows us to skip reading values until they are queried.
        /// 
        /// This field is filled and consumed in the ReadItem() call.
        /// </summary>
        private readonly bool[] _itemRead;

        /// <summary>
        /// Blocks that were read, but that we don't want to analyze because they are part of a list object.
        /// </summary>
        private List<Rectangle> _excludedAreas;

        private readonly BlockReader _reader;
        private readonly Rectangle _area;
        private readonly ISheetContext _context;
        private bool _errorLogged;
        public int Length
        {
            get { return _mode == Alignment.Rows ? _area.Height : _area.Width; }
        }       

        #endregion

        #region Api

        /// <summary>
        /// The constructor builds the scan area and the excluded areas from tables, autofilters and
        /// pivot tables. Cell values are read later, on demand.
        /// </summary>
        public RowColumnString(Alignment mode, FastRange range, ISheetContext context)
        {
            _mode = mode;
            if (mode != Alignment.Rows && mode != Alignment.Columns)
                throw new UnexpectedException("Invalid alignment mode.");

            _area = range.Rectangle;
            // Only the cross dimension is capped. A 200x80 range in Rows mode still yields 200
            // items, but each row is scanned across at most 50 cells.
            if (mode == Alignment.Rows)
                _area.Width = Math.Min(_area.Width, ScanLimit);
            else
                _area.Height = Math.Min(_area.Height, ScanLimit);

            Excel.ListObjects listObjects = null;
            // If the list objects cannot be obtained, construction continues with no table
            // exclusions.
            try
            {
                listObjects = range.Worksheet.ListObjects;
            }
            catch
            {
                /* whatever */
            }

            if (listObjects != null && listObjects.Count > 0)
            {
                _excludedAreas = listObjects.Cast<Excel.ListObject>()
                    .Select(t =>
                    {
                            // Consider the data range, or the row below the headers
                            return new FastRange(t.DataBodyRange ?? t.HeaderRowRange.Offset[1, 0]).Rectangle;
                        }).ToList();
            }

            // Autofilters are essentially a mini table with acceptable headers, exclude their areas as well
            // but don't add the headers to the area to exclude because they are valid.
            if (range.Worksheet.AutoFilterMode)
            {
                Rectangle autoFilterRectangle = new FastRange(range.Worksheet.AutoFilter.Range).Rectangle;
                if (_excludedAreas == null)
                    _excludedAreas = new List<Rectangle>();

                // The filter's header row stays readable and only the rows below it are excluded.
                // For a filter range at Y=4 with Height=10, rows 5 to 13 are excluded.
                _excludedAreas.Add(new Rectangle(autoFilterRectangle.X, autoFilterRectangle.Y + 1, autoFilterRectangle.Width, autoFilterRectangle.Height - 1));
            }

            // We have a pivot table in the worksheet? Consider the entire pivot table an excluded area
            var pivots = range.Worksheet.PivotTables() as Excel.PivotTables;
            if (pivots != null && pivots.Count > 0)
            {
                if (_excludedAreas == null)
                    _excludedAreas = new List<Rectangle>();

                foreach (Excel.PivotTable p in pivots.Cast<Excel.PivotTable>())
                    _excludedAreas.Add(new FastRange(p.TableRange2).Rectangle);
            }


            // In Columns mode the reader prefers vertical blocks, which matches the per-column
            // scan in ReadItem.
            _reader = new BlockReader(new FastRange(_area, range), CellContentOptions.FormulasA1)
            {
                PreferVerticalBlocks = mode == Alignment.Columns
            };
            _context = context;
            // There is one slot row per item, filled lazily. _itemRead marks which items have been
            // populated.
            _items = new string[Length, ItemSize];
            _itemRead = new bool[Length];
        }

        #endregion

        #region Reading

        private void ReadItem(int i)
        {
            Point start;
            int length;
            Point step;
            int itemno = 0;

            if (_mode == Alignment.Rows)
            {
                start = new Point(_area.X, _area.Y + i);
                step = new Point(1, 0); // step horizontally in rows
                length = _area.Width;
            }
            else
            {
                start = new Point(_area.X + i, _area.Y);
                step = new Point(0, 1); // step vertically in columns
                length = _area.Height;
            }

            for (int j = 0; j < length; j++)
            {
                // Stop reading once we enter an excluded area
                if (_excludedAreas != null && _excludedAreas.Any(r => r.Contains(start)))
                    break;

                string f = _reader.GetCell(start).FormulaA1;

                if (!String.IsNullOrWhiteSpace(f))
                {
                    if (f[0] == '=')
                    {
                        try
                        {
                            // References are masked so rows with the same formula shape compare
                            // equal. For example, =A1+B1 on one row and =A2+B2 on the next rewrite
                            // to the same text.
                            f = RewriteFormulaWithoutReferences(new Element(f, FormulaStyle.InvariantA1, _context));
                        }
                        catch (Exception ex)
                        {
                            // Only the first parse failure per instance is logged. On failure the
                            // raw formula text is stored unchanged and still takes part in
                            // matching.
                            if (!_errorLogged)
                            {
                                log.Error($"Error parsing formula {f} when checking alignment. Skipped.", ex);
                                _errorLogged = true;
                            }
                        }
                    }

                    // Only non-blank cells are stored, packed from slot 0 onward, so their
                    // positions are not preserved. If B holds "x" and D holds "y", the item is
                    // "x", "y", null. Comparisons therefore line up the first three non-blank
                    // values, not fixed cells.
                    _items[i, itemno] = f;
                    itemno++;

                    // Reading stops once ItemSize values have been collected, even if the scan
                    // length is longer.
                    if (itemno == ItemSize)
                        break;
                }

                start.Offset(step);
            }

            _itemRead[i] = true;
        }

        public bool IsEmpty(int i)
        {
            if (!_itemRead[i])
                ReadItem(i);

            // An item is empty when no non-blank cell was found before the scan limit or the first
            // excluded area.
            return _items[i, 0] == null;
        }

        #endregion

        #region IMatchString.ElementsMatch

        /// <summary>
        /// This is called to determine, for a given item at given index, if 
        /// from one match string and another, if at the offset there is a match.
        /// We make the assumption that item.Length == other.item.Length because
        /// we checked this before.
        /// </summary>
        public bool ElementsMatch(int i, IMatchString other, int oi)
        {
            // Comparison is only defined between two RowColumnString instances. Any other
            // IMatchString never matches.
            var otherString = other as RowColumnString;
            if (otherString == null)
                return false;

            // This condition will usually never be true, because we will always
            // have alignment code memorize the items then compare in the same run
            // And, sparse rows are always memorized first, like the 'other' case
            if (!_itemRead[i])
                ReadItem(i);

            // This condition should not be true anymore for the same reason,
            // because the match objects are given to the initial flow in the same order
            // And, the other.* is read first, so its guaranteed to be read.
            if (!otherString._itemRead[oi])
                otherString.ReadItem(oi);

            bool collisionRecoverable = false;
            // Match up alignment per index (which is really a row or a column)
            for (int j = 0; j < ItemSize; j++)
            {
                // Missing values compare as empty strings.
                string f1 = _items[i, j] ?? "";
                string f2 = otherString._items[oi, j] ?? "";

                if (!f1.Equals(f2, ComparisonOption))
                {
                    bool f1isLabel = IsLabel(f1);
                    bool f2isLabel = IsLabel(f2);

                    if (f1isLabel)
                    {
                        // This tolerates a label that has shifted one or two slots between the two
                        // items. The j bounds keep each lookahead within ItemSize.
                        if (
                            // My column is a label: The label is on the same column, maybe exists on the scanned range
                            (j < ItemSize - 1 && f1.Equals(otherString._items[oi, j + 1], ComparisonOption))

                            // My column is a label: The label is on the second column, maybe exists on the scanned range
                            || (j < ItemSize - 2 && f1.Equals(otherString._items[oi, j + 2], ComparisonOption))

                            // Columns don't match, but the other item is a  label for instance when the
                            // real selection is in B in the diff scenario:
                            // A     | B
                            // Dep   | 1111
                            // Annex | 2222
                            // Annex | 3333
                            || (f2isLabel && (
                            // The other label is on the next column of this item
                            (j < ItemSize - 1 && f2.Equals(_items[i, j + 1], ComparisonOption))
                            // The other label is two columns further in this item
                            || (j < ItemSize - 2 && f2.Equals(_items[i, j + 2], ComparisonOption))
                            )))
                        {
                            return true;
                        }
                    }

                    // If both are labels, its not a collision because we expect collisions on column labels
                    if (f1isLabel && f2isLabel)
                        return false;

                    // This is true only when an earlier slot held an equal label. In that case a
                    // later mismatch still counts as a match.
                    return collisionRecoverable;
                }

                // Since both cells are empty IF we call such a match a success, we would 
                // break out at the next cell for sure.

                // This break prevents a situation like A B C1 An empty
                // match with D1 E1 F1 A2 B2 C2 D2 E2 F2, because
                // we'd be pretty liberal with formulas A1, B1 and C1.
                if (f1 == "")
                    break;

                // Labels/Numbers will never become labels after the fact, some of these
                // will not match and a match string is created for them, but the match
                // of one item means a match of the entire row, based on empty cells
                // as the current code is.
                collisionRecoverable |= IsLabel(f1);
            }

            // Every compared slot was equal, or the comparison stopped at a shared empty slot.
            return true;
        }

        private static bool IsNumber(string s)
        {
            double result;
            // Parsing uses the invariant culture, so "1.5e3" is a number. "1,5" is not, because
            // Float does not allow group separators.
            return Double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        private static bool IsFormula(string f)
        {
            return f.StartsWith("=");
        }

        private static bool IsLabel(string f)
        {
            // A label is text whose trimmed length exceeds 3 and which is neither a formula nor a
            // number. "Annex" counts as a label, while "Dep" and "1200" do not.
            return f.Trim().Length > 3 && !IsFormula(f) && !IsNumber(f);
        }

        #endregion

        internal static string RewriteFormulaWithoutReferences(Element e)
        {
            // Names and table references are kept as written, so they still distinguish items
            // after masking.
            if (e.IsDefinedName || e.IsTableReference)
            {
                return e.Formula;
            }

            if (e.IsReference && e.Children.Count == 0)
            {
                ExcelReference reference = e.Reference;
                if (!reference.IsEmpty && !reference.IsExternal)
                {
                    // Local references collapse to "#REF!". Other non-external references keep
                    // their form with the name replaced by "#REF!".
                    return reference.IsLocal(e.ParsingContext)
                        ? "#REF!"
                        : reference.ChangeName("#REF!").Formula;
                }
            }

            // Composite elements are rebuilt by applying this same rewrite to each child.
            return e.RewriteFormula(RewriteFormulaWithoutReferences);
        }
    }
}
