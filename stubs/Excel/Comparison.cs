// Stands in for Microsoft Excel (written over ClosedXML): what comparing workbooks calls of it. Inserting and
// deleting rows, columns and cells with shifting, where a Range taken before reports its moved address
// afterwards and fails once its cells are deleted; named cell styles per workbook; copying a sheet into
// another workbook; Replace and AutoFilter of a range; the active sheet of a workbook,
// a table's data and header rows, and a sheet's pivot tables.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    /// <summary>Rows (or columns) inserted (Count above 0) or deleted (below 0) at At, across the columns (rows)
    /// From..To.</summary>
    internal readonly struct Shift
    {
        public readonly bool Rows;
        public readonly int At, Count, From, To;
        public Shift(bool rows, int at, int count, int from, int to) { Rows = rows; At = at; Count = count; From = from; To = to; }

        /// <summary>Where the area is after the shift; null when all its cells were deleted.</summary>
        public Area? Apply(Area a)
        {
            // Work along rows; columns are the same with the sides turned.
            int lo = Rows ? a.R1 : a.C1, hi = Rows ? a.R2 : a.C2, crossLo = Rows ? a.C1 : a.R1, crossHi = Rows ? a.C2 : a.R2;
            int max = Rows ? Xl.MaxRow : Xl.MaxCol;
            bool whole = lo == 1 && hi == max;
            if (whole || crossHi < From || crossLo > To) return a;
            if (Count > 0)
            {
                if (lo >= At) { lo += Count; hi += Count; }
                else if (hi >= At) hi += Count;
                if (lo > max) return null;
                hi = Math.Min(hi, max);
            }
            else
            {
                int n = -Count, end = At + n - 1;
                if (lo > end) { lo -= n; hi -= n; }
                else if (hi >= At)
                {
                    int left = (hi - lo + 1) - (Math.Min(hi, end) - Math.Max(lo, At) + 1);
                    if (left == 0) return null;
                    lo = Math.Min(lo, At);
                    hi = lo + left - 1;
                }
            }
            return Rows ? new Area(lo, a.C1, hi, a.C2) : new Area(a.R1, lo, a.R2, hi);
        }
    }

    public sealed partial class Worksheet
    {
        /// <summary>Every insert and delete on this sheet, in order; ranges replay the ones they have not seen.</summary>
        internal readonly List<Shift> Shifts = new List<Shift>();

        /// <summary>The named styles set on cells, later ones over earlier ones; cells in none have Normal.</summary>
        internal readonly List<(Area Area, Style Style)> CellStyles = new List<(Area, Style)>();

        internal void Record(Shift shift)
        {
            Shifts.Add(shift);
            for (int i = CellStyles.Count - 1; i >= 0; i--)
            {
                var moved = shift.Apply(CellStyles[i].Area);
                if (moved is Area a) CellStyles[i] = (a, CellStyles[i].Style); else CellStyles.RemoveAt(i);
            }
        }

        public object PivotTables(object Index = null)
        {
            var all = new PivotTables(this);
            return Xl.IsMissing(Index) ? all : all.Item(Index);
        }

        /// <summary>A copy of the sheet before or after a sheet of this or another workbook, named as the
        /// original where the name is free, else "Name (2)"; it becomes the active sheet of the active workbook.</summary>
        public void Copy(object Before = null, object After = null)
        {
            var anchor = (Worksheet)(Xl.IsMissing(Before) ? After : Before) ?? throw Xl.Error("Copy method of Worksheet class failed");
            var book = anchor.Book;
            string name = Name;
            for (int i = 2; book.W.Worksheets.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)); i++)
                name = $"{Name} ({i})";
            var copy = S.CopyTo(book.W, name);
            copy.Position = Xl.IsMissing(Before) ? anchor.S.Position + 1 : anchor.S.Position;
            var sheet = book.Wrap(copy);
            copy.Visibility = XLWorksheetVisibility.Visible;
            book.Window.Show(sheet, true);
            book.App.Activate(book);
        }
    }

    public sealed partial class Range
    {
        private Area[] _areas;
        private int _shiftsSeen;

        /// <summary>The areas after the inserts and deletes since they were last looked at; null once deleted.</summary>
        private Area[] Live()
        {
            if (_areas == null) return null;
            for (; _shiftsSeen < Sheet.Shifts.Count; _shiftsSeen++)
            {
                var shift = Sheet.Shifts[_shiftsSeen];
                _areas = _areas.Select(a => shift.Apply(a)).Where(a => a != null).Select(a => a.Value).ToArray();
                if (_areas.Length == 0) { _areas = null; return null; }
            }
            return _areas;
        }

        /// <summary>Excel's "Object required" for a range whose cells are gone.</summary>
        private static COMException Deleted() => new COMException("Object required", unchecked((int)0x800A01A8));

        public X.Range get_Offset(object RowOffset = null, object ColumnOffset = null) => Offset[RowOffset, ColumnOffset];
        public X.Range get_Resize(object RowSize = null, object ColumnSize = null) => Resize[RowSize, ColumnSize];

        private const int xlShiftDown = -4121, xlShiftToRight = -4161, xlShiftUp = -4162, xlShiftToLeft = -4159;

        /// <summary>Rows for whole rows, columns for whole columns; else as Shift says, or, without it, down for
        /// a block wider than high and to the right otherwise.</summary>
        private bool AlongRows(object shift, int down, int right)
        {
            var a = First;
            if (a.FullRows) return true;
            if (a.FullCols) return false;
            if (Xl.IsMissing(shift)) return a.Cols >= a.Rows;
            int s = Convert.ToInt32(shift);
            return s == down ? true : s == right ? false : throw Xl.Error();
        }

        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            var a = First;
            bool rows = AlongRows(Shift, xlShiftDown, xlShiftToRight);
            if (a.FullRows) S.Row(a.R1).InsertRowsAbove(a.Rows);
            else if (a.FullCols) S.Column(a.C1).InsertColumnsBefore(a.Cols);
            else if (rows) S.Range(a.R1, a.C1, a.R2, a.C2).InsertRowsAbove(a.Rows);
            else S.Range(a.R1, a.C1, a.R2, a.C2).InsertColumnsBefore(a.Cols);
            Sheet.Record(rows ? new Shift(true, a.R1, a.Rows, a.C1, a.C2) : new Shift(false, a.C1, a.Cols, a.R1, a.R2));
            return true;
        }

        public object Delete(object Shift = null)
        {
            var a = First;
            bool rows = AlongRows(Shift, xlShiftUp, xlShiftToLeft);
            // As in Excel, the sheet's selection stays at its address: it is taken again there after the delete.
            var window = Sheet.Book.Window;
            var selected = window.Selections.TryGetValue(Sheet, out var selection) ? selection.Live() : null;
            if (a.FullRows) S.Rows(a.R1, a.R2).Delete();
            else if (a.FullCols) S.Columns(a.C1, a.C2).Delete();
            else S.Range(a.R1, a.C1, a.R2, a.C2).Delete(rows ? XLShiftDeletedCells.ShiftCellsUp : XLShiftDeletedCells.ShiftCellsLeft);
            Sheet.Record(rows ? new Shift(true, a.R1, -a.Rows, a.C1, a.C2) : new Shift(false, a.C1, -a.Cols, a.R1, a.R2));
            if (selected != null) window.Selections[Sheet] = new Range(Sheet, selection.Kind, selected);
            return true;
        }

        /// <summary>Replaces text in the cells' formulas and constants: the whole content (xlWhole 1) or every
        /// occurrence (xlPart 2, the default).</summary>
        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null,
            object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null)
        {
            string what = Convert.ToString(What), by = Convert.ToString(Replacement);
            bool whole = !Xl.IsMissing(LookAt) && Convert.ToInt32(LookAt) == 1;
            var comparison = Flag(MatchCase, false) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (what.Length == 0) return true;
            foreach (var cell in ContentCells().ToList())
            {
                if (cell.IsEmpty(XLCellsUsedOptions.Contents)) continue;
                string text = cell.HasFormula ? Xl.Formula(cell, false) : Convert.ToString(Xl.Value(cell, false), Xl.EnUs);
                string changed;
                if (whole) changed = string.Equals(text, what, comparison) ? by : text;
                else
                {
                    var sb = new System.Text.StringBuilder();
                    int i = 0, j;
                    while ((j = text.IndexOf(what, i, comparison)) >= 0) { sb.Append(text, i, j - i).Append(by); i = j + what.Length; }
                    changed = sb.Append(text, i, text.Length - i).ToString();
                }
                if (changed != text) Xl.Set(cell, changed, false);
            }
            return true;
        }

        /// <summary>Turns the sheet's AutoFilter on over this range; a field without criteria shows all its rows.</summary>
        public object AutoFilter(object Field = null, object Criteria1 = null, X.XlAutoFilterOperator Operator = X.XlAutoFilterOperator.xlAnd,
            object Criteria2 = null, object VisibleDropDown = null)
        {
            var a = First;
            if (!S.AutoFilter.IsEnabled) S.Range(a.R1, a.C1, a.R2, a.C2).SetAutoFilter();
            if (!Xl.IsMissing(Field) && Xl.IsMissing(Criteria1)) S.AutoFilter.Column(Convert.ToInt32(Field)).Clear();
            return true;
        }

        // ---- named styles ----

        /// <summary>The style of the cells: the last one set over each, Normal where none; null when they differ.</summary>
        private object NamedStyle()
        {
            var normal = Sheet.Book.StyleNamed("Normal");
            Style common = null;
            foreach (var a in AreaList)
            {
                // Cut the area along the edges of the styled areas: each piece has one style.
                var over = Sheet.CellStyles.Where(e => e.Area.Intersect(a) != null).ToList();
                var rows = over.SelectMany(e => new[] { e.Area.R1, e.Area.R2 + 1 }).Append(a.R1).Append(a.R2 + 1).Where(r => r >= a.R1 && r <= a.R2 + 1).Distinct().OrderBy(r => r).ToList();
                var cols = over.SelectMany(e => new[] { e.Area.C1, e.Area.C2 + 1 }).Append(a.C1).Append(a.C2 + 1).Where(c => c >= a.C1 && c <= a.C2 + 1).Distinct().OrderBy(c => c).ToList();
                for (int i = 0; i + 1 < rows.Count; i++)
                    for (int j = 0; j + 1 < cols.Count; j++)
                    {
                        var style = over.LastOrDefault(e => e.Area.Contains(rows[i], cols[j])).Style ?? normal;
                        if (common == null) common = style;
                        else if (common != style) return null;
                    }
            }
            return common;
        }

        private void SetNamedStyle(object value)
        {
            var style = value as Style ?? Sheet.Book.StyleNamed(Convert.ToString(value)) ?? throw Xl.Error();
            if (style.Book != Sheet.Book) throw Xl.Error("Unable to set the Style property of the Range class");
            foreach (var a in AreaList) Sheet.CellStyles.Add((a, style));
            // The style's formats are Normal's: those it includes are reset to them.
            if (style.IncludesAll) foreach (var a in AreaList) S.Range(a.R1, a.C1, a.R2, a.C2).Style = Sheet.Book.W.Style;
            else if (style.IncludeNumber) SetStyle(s => s.NumberFormat.NumberFormatId = 0);
        }
    }

    public sealed partial class Workbook
    {
        private readonly List<Style> _styles = new List<Style>();

        internal Style StyleNamed(string name)
        {
            if (_styles.Count == 0) _styles.Add(new Style(this, "Normal"));
            return _styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal Style AddStyle(string name)
        {
            if (StyleNamed(name) != null) throw Xl.Error("Add method of Styles class failed");
            var style = new Style(this, name);
            _styles.Add(style);
            return style;
        }

        internal IEnumerable<Style> AllStyles { get { StyleNamed("Normal"); return _styles.ToList(); } }

        public object ActiveSheet => Window.Active;
        public X.Styles Styles => new Styles(this);
    }

    public sealed class Styles : X.Styles
    {
        private readonly Workbook _book;
        internal Styles(Workbook book) { _book = book; }
        public X.Style Add(string Name, object BasedOn = null) => _book.AddStyle(Name);
        public int Count => _book.AllStyles.Count();
        public X.Style this[object Index] =>
            (Index is string name ? _book.StyleNamed(name) : _book.AllStyles.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw Xl.BadIndex();
        public IEnumerator GetEnumerator() => _book.AllStyles.GetEnumerator();
    }

    /// <summary>A named cell style of a workbook. Its formats are Normal's; the Include flags say which of them
    /// setting the style resets (a new style includes all, as in Excel).</summary>
    public sealed partial class Style
    {
        internal readonly Workbook Book;
        internal Style(Workbook book, string name) : this(name) { Book = book; }

        public bool IncludeAlignment { get; set; } = true;
        public bool IncludeBorder { get; set; } = true;
        public bool IncludeFont { get; set; } = true;
        public bool IncludeNumber { get; set; } = true;
        public bool IncludePatterns { get; set; } = true;
        public bool IncludeProtection { get; set; } = true;
        internal bool IncludesAll => IncludeAlignment && IncludeBorder && IncludeFont && IncludeNumber && IncludePatterns && IncludeProtection;
    }

    public sealed partial class ListObject
    {
        /// <summary>The rows under the headers (and above the totals).</summary>
        public X.Range DataBodyRange
        {
            get
            {
                var all = Area.Of(Table.RangeAddress);
                int top = all.R1 + (Table.ShowHeaderRow ? 1 : 0), bottom = all.R2 - (Table.ShowTotalsRow ? 1 : 0);
                return bottom < top ? null : new Range(Sheet, new Area(top, all.C1, bottom, all.C2));
            }
        }

        public X.Range HeaderRowRange
        {
            get
            {
                var all = Area.Of(Table.RangeAddress);
                return Table.ShowHeaderRow ? new Range(Sheet, new Area(all.R1, all.C1, all.R1, all.C2)) : null;
            }
        }
    }

    public sealed class PivotTables : X.PivotTables
    {
        private readonly Worksheet _sheet;
        internal PivotTables(Worksheet sheet) { _sheet = sheet; }
        private List<PivotTable> All => _sheet.S.PivotTables.Select(p => new PivotTable(_sheet, p)).ToList();
        public int Count => All.Count;
        internal PivotTable Item(object index) =>
            (index is string name ? All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) : All.ElementAtOrDefault(Convert.ToInt32(index) - 1)) ?? throw Xl.BadIndex();
        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }

    public sealed class PivotTable : X.PivotTable
    {
        private readonly Worksheet _sheet;
        private readonly IXLPivotTable _table;
        internal PivotTable(Worksheet sheet, IXLPivotTable table) { _sheet = sheet; _table = table; }
        public string Name => _table.Name;

        /// <summary>The cells the pivot table covers, as its definition in the file places it (ClosedXML keeps
        /// that place, not public); from its top-left cell when the place is not known.</summary>
        public X.Range TableRange2
        {
            get
            {
                var area = _table.GetType().GetProperty("Area", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(_table)?.ToString();
                if (!string.IsNullOrEmpty(area)) return _sheet.get_Range(area);
                var cell = _table.TargetCell.Address;
                return new Range(_sheet, new Area(cell.RowNumber, cell.ColumnNumber, cell.RowNumber, cell.ColumnNumber));
            }
        }
    }
}

namespace ExcelStandIn
{
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Spreadsheet;

    /// <summary>Named cell styles in the file, which ClosedXML neither reads nor writes: read with the Open XML SDK
    /// when the workbook is opened, written into the package after ClosedXML has saved it (the styles part's
    /// cellStyles and cellStyleXfs, and the cells, rows and columns that have them).</summary>
    public sealed partial class Workbook
    {
        private void LoadNamedStyles(SpreadsheetDocument doc)
        {
            var stylesheet = doc.WorkbookPart.WorkbookStylesPart?.Stylesheet;
            if (stylesheet?.CellStyles == null || stylesheet.CellFormats == null) return;
            var byXfId = new Dictionary<uint, Style>();
            var styleXfs = stylesheet.CellStyleFormats?.Elements<CellFormat>().ToList() ?? new List<CellFormat>();
            foreach (var cs in stylesheet.CellStyles.Elements<CellStyle>())
            {
                string name = cs.Name?.Value;
                if (string.IsNullOrEmpty(name) || cs.FormatId == null || string.Equals(name, "Normal", StringComparison.OrdinalIgnoreCase)) continue;
                var style = StyleNamed(name) ?? AddStyle(name);
                if (cs.FormatId.Value < styleXfs.Count)
                {
                    var xf = styleXfs[(int)cs.FormatId.Value];
                    style.IncludeNumber = xf.ApplyNumberFormat?.Value ?? true;
                    style.IncludeFont = xf.ApplyFont?.Value ?? true;
                    style.IncludePatterns = xf.ApplyFill?.Value ?? true;
                    style.IncludeBorder = xf.ApplyBorder?.Value ?? true;
                    style.IncludeAlignment = xf.ApplyAlignment?.Value ?? true;
                    style.IncludeProtection = xf.ApplyProtection?.Value ?? true;
                }
                byXfId[cs.FormatId.Value] = style;
            }
            if (byXfId.Count == 0) return;
            var cellXfs = stylesheet.CellFormats.Elements<CellFormat>().Select(x => x.FormatId != null && byXfId.TryGetValue(x.FormatId.Value, out var st) ? st : null).ToList();
            Style Of(UInt32Value index) => index != null && index.Value < cellXfs.Count ? cellXfs[(int)index.Value] : null;

            foreach (var entry in doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>())
            {
                if (!(doc.WorkbookPart.GetPartById(entry.Id) is WorksheetPart part) || !W.TryGetWorksheet(entry.Name, out var xs)) continue;
                var sheet = Wrap(xs);
                foreach (var col in part.Worksheet.Elements<Columns>().SelectMany(c => c.Elements<Column>()))
                    if (Of(col.Style) is Style st) sheet.CellStyles.Add((new Area(1, (int)col.Min.Value, Xl.MaxRow, (int)col.Max.Value), st));
                var data = part.Worksheet.GetFirstChild<SheetData>();
                if (data == null) continue;
                foreach (var row in data.Elements<Row>())
                {
                    int r = (int)row.RowIndex.Value;
                    if (row.CustomFormat?.Value == true && Of(row.StyleIndex) is Style rs) sheet.CellStyles.Add((new Area(r, 1, r, Xl.MaxCol), rs));
                    foreach (var cell in row.Elements<Cell>())
                    {
                        var st = Of(cell.StyleIndex);
                        if (st == null) continue;
                        int c = XLHelper.GetColumnNumberFromAddress(cell.CellReference.Value);
                        var last = sheet.CellStyles.Count > 0 ? sheet.CellStyles[sheet.CellStyles.Count - 1] : default;
                        // A cell next to the last one with the same style widens it, so a styled row is one entry.
                        if (last.Style == st && last.Area.R1 == r && last.Area.R2 == r && last.Area.C2 == c - 1)
                            sheet.CellStyles[sheet.CellStyles.Count - 1] = (new Area(r, last.Area.C1, r, c), st);
                        else if (!(last.Style == st && last.Area.Contains(r, c)))
                            sheet.CellStyles.Add((new Area(r, c, r, c), st));
                    }
                }
            }
        }

        private void SaveNamedStyles(SpreadsheetDocument doc)
        {
            var named = AllStyles.Where(s => !string.Equals(s.Name, "Normal", StringComparison.OrdinalIgnoreCase)).ToList();
            if (named.Count == 0) return;
            var stylesPart = doc.WorkbookPart.WorkbookStylesPart ?? doc.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            var stylesheet = stylesPart.Stylesheet;
            var styleXfs = stylesheet.CellStyleFormats ??= new CellStyleFormats(new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 });
            var cellStyles = stylesheet.CellStyles ??= new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 });
            var cellXfs = stylesheet.CellFormats;
            var xfIdOf = new Dictionary<Style, uint>();
            foreach (var style in named)
            {
                var existing = cellStyles.Elements<CellStyle>().FirstOrDefault(cs => string.Equals(cs.Name?.Value, style.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null) { xfIdOf[style] = existing.FormatId.Value; continue; }
                styleXfs.Append(new CellFormat
                {
                    NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0,
                    ApplyNumberFormat = style.IncludeNumber, ApplyFont = style.IncludeFont, ApplyFill = style.IncludePatterns,
                    ApplyBorder = style.IncludeBorder, ApplyAlignment = style.IncludeAlignment, ApplyProtection = style.IncludeProtection,
                });
                xfIdOf[style] = (uint)styleXfs.Elements<CellFormat>().Count() - 1;
                cellStyles.Append(new CellStyle { Name = style.Name, FormatId = xfIdOf[style] });
            }
            styleXfs.Count = (uint)styleXfs.Elements<CellFormat>().Count();
            cellStyles.Count = (uint)cellStyles.Elements<CellStyle>().Count();

            // A cell format like the one a cell has, with the named style under it
            var derived = new Dictionary<(uint, uint), uint>();
            uint Restyle(UInt32Value index, Style style)
            {
                uint from = index?.Value ?? 0, xfId = xfIdOf[style];
                if (derived.TryGetValue((from, xfId), out var to)) return to;
                var xf = (CellFormat)cellXfs.Elements<CellFormat>().ElementAt((int)from).CloneNode(true);
                xf.FormatId = xfId;
                cellXfs.Append(xf);
                to = (uint)cellXfs.Elements<CellFormat>().Count() - 1;
                cellXfs.Count = to + 1;
                return derived[(from, xfId)] = to;
            }

            foreach (var entry in doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>())
            {
                if (!(doc.WorkbookPart.GetPartById(entry.Id) is WorksheetPart part) || !W.TryGetWorksheet(entry.Name, out var xs)) continue;
                var sheet = Wrap(xs);
                var data = part.Worksheet.GetFirstChild<SheetData>();
                foreach (var (area, style) in sheet.CellStyles.Where(e => e.Style.Name != "Normal"))
                {
                    if (area.FullCols)
                    {
                        var cols = part.Worksheet.GetFirstChild<Columns>() ?? part.Worksheet.InsertBefore(new Columns(), data);
                        cols.Append(new Column { Min = (uint)area.C1, Max = (uint)area.C2, Style = Restyle(null, style), Width = 8.43, CustomWidth = false });
                        foreach (var cell in data.Elements<Row>().SelectMany(r => r.Elements<Cell>()))
                        {
                            int c = XLHelper.GetColumnNumberFromAddress(cell.CellReference.Value);
                            if (c >= area.C1 && c <= area.C2) cell.StyleIndex = Restyle(cell.StyleIndex, style);
                        }
                        continue;
                    }
                    for (int r = area.R1; r <= area.R2; r++)
                    {
                        var row = RowOf(data, r);
                        if (area.FullRows)
                        {
                            row.StyleIndex = Restyle(row.StyleIndex, style);
                            row.CustomFormat = true;
                            foreach (var cell in row.Elements<Cell>()) cell.StyleIndex = Restyle(cell.StyleIndex, style);
                            continue;
                        }
                        for (int c = area.C1; c <= area.C2; c++)
                        {
                            var cell = CellOf(row, r, c);
                            cell.StyleIndex = Restyle(cell.StyleIndex, style);
                        }
                    }
                }
            }
        }

        private static Row RowOf(SheetData data, int r)
        {
            var after = data.Elements<Row>().LastOrDefault(x => x.RowIndex.Value <= r);
            if (after?.RowIndex.Value == r) return after;
            var row = new Row { RowIndex = (uint)r };
            if (after == null) data.PrependChild(row); else data.InsertAfter(row, after);
            return row;
        }

        private static Cell CellOf(Row row, int r, int c)
        {
            var after = row.Elements<Cell>().LastOrDefault(x => XLHelper.GetColumnNumberFromAddress(x.CellReference.Value) <= c);
            if (after != null && XLHelper.GetColumnNumberFromAddress(after.CellReference.Value) == c) return after;
            var cell = new Cell { CellReference = Xl.ColumnName(c) + r };
            row.Spans = null;
            if (after == null) row.PrependChild(cell); else row.InsertAfter(cell, after);
            return cell;
        }
    }
}
