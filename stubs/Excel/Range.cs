// Stands in for Microsoft Excel (written over ClosedXML): the Range object. A range is a list of areas on
// one worksheet; every member reads or writes the ClosedXML cells, rows and columns under those areas.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClosedXML.Excel;
using ClosedXML.Parser;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    /// <summary>How Count, Item and enumeration see a range: as cells, rows (Rows) or columns (Columns).</summary>
    internal enum Kind { Cells, Rows, Columns }

    /// <summary>What a late-bound caller indexes for Excel's parameterized Offset[...] and Resize[...].</summary>
    public sealed class RangeIndexer
    {
        private readonly Func<object, object, Range> _get;
        internal RangeIndexer(Func<object, object, Range> get) { _get = get; }
        public Range this[object RowIndex, object ColumnIndex = null] => _get(RowIndex, ColumnIndex);
    }

    public sealed partial class Range : X.Range
    {
        internal readonly Worksheet Sheet;
        /// <summary>The areas where they are now: cells inserted or deleted since the range was taken move it.</summary>
        internal Area[] AreaList => Live() ?? throw Deleted();
        internal readonly Kind Kind;

        internal Range(Worksheet sheet, Kind kind, IEnumerable<Area> areas)
        {
            Sheet = sheet;
            Kind = kind;
            _areas = areas.ToArray();
            _shiftsSeen = sheet.Shifts.Count;
            if (_areas.Length == 0) throw Xl.Error();
        }

        internal Range(Worksheet sheet, params Area[] areas) : this(sheet, Kind.Cells, areas) { }

        private IXLWorksheet S => Sheet.S;
        private Area First => AreaList[0];
        private bool IsCell => First.Rows == 1 && First.Cols == 1;

        private static int Int(object o) => o is string || Xl.IsMissing(o) ? throw Xl.Error() : Convert.ToInt32(o);
        private static bool Flag(object o, bool missing) => Xl.IsMissing(o) ? missing : Convert.ToBoolean(o);

        private Range Cell(int row, int column)
        {
            if (row < 1 || row > Xl.MaxRow || column < 1 || column > Xl.MaxCol) throw Xl.Error();
            return new Range(Sheet, new Area(row, column, row, column));
        }

        // ---- shape and navigation ----

        public object this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (!Xl.IsMissing(ColumnIndex))
                    return Cell(First.R1 + Int(RowIndex) - 1, First.C1 + Int(ColumnIndex) - 1);
                if (Kind == Kind.Columns)
                {
                    int c = RowIndex is string s ? Xl.ColumnNumber(s) : Int(RowIndex);
                    return new Range(Sheet, Kind.Columns, new[] { new Area(First.R1, First.C1 + c - 1, First.R2, First.C1 + c - 1) });
                }
                int i = Int(RowIndex) - 1;
                if (Kind == Kind.Rows)
                    return new Range(Sheet, Kind.Rows, new[] { new Area(First.R1 + i, First.C1, First.R1 + i, First.C2) });
                return Cell(First.R1 + i / First.Cols, First.C1 + i % First.Cols);
            }
        }

        public X.Range Cells => new Range(Sheet, Kind.Cells, AreaList);
        public X.Range Rows => new Range(Sheet, Kind.Rows, AreaList);
        public X.Range Columns => new Range(Sheet, Kind.Columns, AreaList);
        public X.Range EntireRow => new Range(Sheet, Kind.Rows, AreaList.Select(a => new Area(a.R1, 1, a.R2, Xl.MaxCol)));
        public X.Range EntireColumn => new Range(Sheet, Kind.Columns, AreaList.Select(a => new Area(1, a.C1, Xl.MaxRow, a.C2)));
        public X.Areas Areas => new Areas(this);
        public X.Worksheet Worksheet => Sheet;
        public int Row => First.R1;
        public int Column => First.C1;

        private long CountLong => AreaList.Sum(a => Kind == Kind.Rows ? a.Rows : Kind == Kind.Columns ? a.Cols : a.Cells);
        public int Count => checked((int)CountLong);
        public object CountLarge => CountLong;

        public RangeIndexer Offset => new RangeIndexer((r, c) =>
        {
            int dr = Xl.IsMissing(r) ? 0 : Int(r), dc = Xl.IsMissing(c) ? 0 : Int(c);
            if (AreaList.Any(a => a.R1 + dr < 1 || a.R2 + dr > Xl.MaxRow || a.C1 + dc < 1 || a.C2 + dc > Xl.MaxCol)) throw Xl.Error();
            return new Range(Sheet, Kind, AreaList.Select(a => new Area(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)));
        });

        public RangeIndexer Resize => new RangeIndexer((r, c) =>
        {
            int rows = Xl.IsMissing(r) ? First.Rows : Int(r), cols = Xl.IsMissing(c) ? First.Cols : Int(c);
            if (rows < 1 || cols < 1 || First.R1 + rows - 1 > Xl.MaxRow || First.C1 + cols - 1 > Xl.MaxCol) throw Xl.Error();
            return new Range(Sheet, Kind, new[] { new Area(First.R1, First.C1, First.R1 + rows - 1, First.C1 + cols - 1) });
        });

        public X.Range get_End(X.XlDirection Direction)
        {
            int dr = 0, dc = 0;
            switch ((int)Direction)
            {
                case -4162: dr = -1; break; // xlUp
                case -4121: dr = 1; break;  // xlDown
                case -4159: dc = -1; break; // xlToLeft
                case -4161: dc = 1; break;  // xlToRight
                default: throw Xl.Error();
            }
            var (lastRow, lastCol) = Sheet.Extent();
            Func<int, int, bool> inside = (r, c) => r >= 1 && r <= Xl.MaxRow && c >= 1 && c <= Xl.MaxCol;
            Func<int, int, bool> filled = (r, c) => r <= lastRow && c <= lastCol && !S.Cell(r, c).IsEmpty(XLCellsUsedOptions.Contents);
            int row = First.R1, col = First.C1;
            if (inside(row + dr, col + dc) && filled(row, col) && filled(row + dr, col + dc))
            {
                while (inside(row + dr, col + dc) && filled(row + dr, col + dc)) { row += dr; col += dc; }
                return Cell(row, col);
            }
            while (inside(row + dr, col + dc))
            {
                row += dr; col += dc;
                if (filled(row, col)) return Cell(row, col);
                if (dr > 0 && row > lastRow) return Cell(Xl.MaxRow, col);
                if (dc > 0 && col > lastCol) return Cell(row, Xl.MaxCol);
            }
            return Cell(row, col);
        }

        public X.Range CurrentArray
        {
            get
            {
                var cell = S.Cell(First.R1, First.C1);
                if (!cell.HasArrayFormula) throw Xl.Error("No array formula here.");
                return new Range(Sheet, Area.Of(cell.FormulaReference));
            }
        }

        public X.Range MergeArea
        {
            get
            {
                var merged = S.MergedRanges.FirstOrDefault(m => Area.Of(m.RangeAddress).Contains(First.R1, First.C1));
                return merged == null ? Cell(First.R1, First.C1) : new Range(Sheet, Area.Of(merged.RangeAddress));
            }
        }

        public X.ListObject ListObject =>
            S.Tables.Where(t => Area.Of(t.RangeAddress).Contains(First.R1, First.C1)).Select(t => new ListObject(Sheet, t)).FirstOrDefault();

        public object Select()
        {
            var window = Sheet.Book.Window;
            if (Sheet.Book.App.ActiveWorkbook != Sheet.Book || window.Active != Sheet)
                throw Xl.Error("Select method of Range class failed");
            window.Selections[Sheet] = this;
            window.ActiveCells.Remove(Sheet);
            return true;
        }

        public X.Range SpecialCells(X.XlCellType Type, object Value = null)
        {
            // As in Excel, a single cell stands for the whole used range.
            var scope = IsCell && AreaList.Length == 1 ? new[] { Sheet.UsedArea() } : AreaList;
            var found = new List<Area>();
            int type = (int)Type, filter = Xl.IsMissing(Value) ? 23 : Convert.ToInt32(Value);
            // Only validation, formula, constant and visible cells are handled in this stub.
            // Excel's other cell types, such as xlCellTypeBlanks and xlCellTypeLastCell, end in
            // the error thrown below.
            if (type == (int)X.XlCellType.xlCellTypeAllValidation)
            {
                foreach (var dv in S.DataValidations)
                    foreach (var r in dv.Ranges)
                        foreach (var a in scope)
                            if (Area.Of(r.RangeAddress).Intersect(a) is Area i) found.Add(i);
            }
            else if (type == (int)X.XlCellType.xlCellTypeFormulas || type == (int)X.XlCellType.xlCellTypeConstants)
            {
                bool formulas = type == (int)X.XlCellType.xlCellTypeFormulas;
                var cells = new List<(int r, int c)>();
                foreach (var cell in S.CellsUsed(XLCellsUsedOptions.Contents))
                {
                    int r = cell.Address.RowNumber, c = cell.Address.ColumnNumber;
                    if (cell.HasFormula != formulas || !scope.Any(a => a.Contains(r, c))) continue;
                    var v = Xl.Value(cell, false);
                    int kind = v is double ? 1 : v is string ? 2 : v is bool ? 4 : v is int ? 16 : 0;
                    if ((kind & filter) != 0) cells.Add((r, c));
                }
                found.AddRange(ToAreas(cells));
            }
            else if (type == (int)X.XlCellType.xlCellTypeVisible)
            {
                // The scope's cells outside hidden rows and columns: runs of visible rows by runs of visible columns.
                var hiddenRows = new HashSet<int>(S.Rows().Where(r => r.IsHidden).Select(r => r.RowNumber()));
                var hiddenCols = new HashSet<int>(S.Columns().Where(c => c.IsHidden).Select(c => c.ColumnNumber()));
                foreach (var a in scope)
                    foreach (var (r1, r2) in VisibleRuns(a.R1, a.R2, hiddenRows))
                        foreach (var (c1, c2) in VisibleRuns(a.C1, a.C2, hiddenCols))
                            found.Add(new Area(r1, c1, r2, c2));
            }
            else throw Xl.Error();
            if (found.Count == 0) throw Xl.Error("No cells were found.");
            return new Range(Sheet, found.ToArray());
        }

        /// <summary>The runs of numbers from first to last that skip the hidden ones.</summary>
        private static IEnumerable<(int, int)> VisibleRuns(int first, int last, HashSet<int> hidden)
        {
            int start = first;
            foreach (int h in hidden.Where(h => h >= first && h <= last).OrderBy(h => h))
            {
                if (h > start) yield return (start, h - 1);
                start = h + 1;
            }
            if (start <= last) yield return (start, last);
        }

        public X.FormatConditions FormatConditions => new FormatConditions(this);

        /// <summary>Cells gathered into rectangles: runs along each row, runs of equal rows stacked.</summary>
        private static IEnumerable<Area> ToAreas(IEnumerable<(int r, int c)> cells)
        {
            var runs = new List<Area>();
            foreach (var g in cells.OrderBy(x => x.r).ThenBy(x => x.c).GroupBy(x => x.r))
            {
                int start = -1, prev = -1;
                foreach (var (r, c) in g)
                {
                    if (c != prev + 1) { if (start > 0) runs.Add(new Area(r, start, r, prev)); start = c; }
                    prev = c;
                }
                runs.Add(new Area(g.Key, start, g.Key, prev));
            }
            var result = new List<Area>();
            foreach (var run in runs)
            {
                int i = result.FindIndex(a => a.R2 == run.R1 - 1 && a.C1 == run.C1 && a.C2 == run.C2);
                if (i >= 0) result[i] = new Area(result[i].R1, run.C1, run.R2, run.C2); else result.Add(run);
            }
            return result;
        }

        // ---- addresses ----

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, X.XlReferenceStyle ReferenceStyle = X.XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null)
        {
            bool rowAbs = Flag(RowAbsolute, true), colAbs = Flag(ColumnAbsolute, true), r1c1 = ReferenceStyle == X.XlReferenceStyle.xlR1C1;
            var baseCell = RelativeTo as Range;
            int br = baseCell?.Row ?? 1, bc = baseCell?.Column ?? 1;
            Func<int, string> R = r => r1c1 ? "R" + (rowAbs ? r.ToString() : r == br ? "" : "[" + (r - br) + "]") : (rowAbs ? "$" : "") + r;
            Func<int, string> C = c => r1c1 ? "C" + (colAbs ? c.ToString() : c == bc ? "" : "[" + (c - bc) + "]") : (colAbs ? "$" : "") + Xl.ColumnName(c);
            Func<Area, string> one = a =>
                a.FullRows ? (r1c1 && a.Rows == 1 ? R(a.R1) : R(a.R1) + ":" + R(a.R2))
                : a.FullCols ? (r1c1 && a.Cols == 1 ? C(a.C1) : C(a.C1) + ":" + C(a.C2))
                : (r1c1 ? R(a.R1) + C(a.C1) : C(a.C1) + R(a.R1)) + (a.Cells == 1 ? "" : ":" + (r1c1 ? R(a.R2) + C(a.C2) : C(a.C2) + R(a.R2)));
            string body = string.Join(",", AreaList.Select(one));
            return Flag(External, false) ? Xl.Prefix(Sheet.Name, Sheet.Book.Name) + body : body;
        }

        /// <summary>
        /// This stub returns the same text as get_Address. Excel's AddressLocal writes R1C1
        /// references in the user's language.
        /// </summary>
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, X.XlReferenceStyle ReferenceStyle = X.XlReferenceStyle.xlA1,
            object External = null, object RelativeTo = null) =>
            get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        // ---- values and formulas ----

        /// <summary>A scalar for a single cell, else a 1-based object[,] of the first area.</summary>
        private object Read(Func<IXLCell, object> read, object blank)
        {
            var a = First;
            if (IsCell) return read(S.Cell(a.R1, a.C1));
            var (lastRow, lastCol) = Sheet.Extent();
            var result = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                    result[r - a.R1 + 1, c - a.C1 + 1] = r <= lastRow && c <= lastCol ? read(S.Cell(r, c)) : blank;
            return result;
        }

        /// <summary>A scalar goes into every cell; an array from the top-left (#N/A where it falls short).</summary>
        private void Write(object value, Action<IXLCell, object> write)
        {
            foreach (var a in AreaList)
            {
                if (!(value is Array arr) || arr.Rank > 2)
                {
                    foreach (var cell in S.Range(a.R1, a.C1, a.R2, a.C2).Cells(false)) write(cell, value);
                    continue;
                }
                int rows = arr.Rank == 2 ? arr.GetLength(0) : 1, cols = arr.GetLength(arr.Rank - 1);
                for (int i = 0; i < a.Rows; i++)
                    for (int j = 0; j < a.Cols; j++)
                    {
                        int ii = rows == 1 ? 0 : i, jj = cols == 1 ? 0 : j;
                        object v = ii >= rows || jj >= cols ? new ErrorWrapper(Xl.CVErr(XLError.NoValueAvailable))
                            : arr.Rank == 2 ? arr.GetValue(arr.GetLowerBound(0) + ii, arr.GetLowerBound(1) + jj) : arr.GetValue(arr.GetLowerBound(0) + jj);
                        write(S.Cell(a.R1 + i, a.C1 + j), v);
                    }
            }
        }

        private object ReadFormulas(bool r1c1) => Read(c => Xl.Formula(c, r1c1), "");

        private void WriteFormulas(object value, bool r1c1)
        {
            // One A1 formula for many cells moves its relative references along, as Excel does.
            if (!r1c1 && value is string s && s.Length > 1 && s[0] == '=' && (AreaList.Length > 1 || !IsCell))
            {
                foreach (var a in AreaList)
                {
                    string rc = "=" + FormulaConverter.ToR1C1(s.Substring(1), a.R1, a.C1);
                    foreach (var cell in S.Range(a.R1, a.C1, a.R2, a.C2).Cells(false)) Xl.Set(cell, rc, true);
                }
                return;
            }
            Write(value, (c, v) => Xl.Set(c, v, r1c1));
        }

        /// <summary>
        /// This stub ignores RangeValueDataType, in get_Value and set_Value alike. Excel reads and
        /// writes the range as an XML spreadsheet when that argument is xlRangeValueXMLSpreadsheet.
        /// </summary>
        public object get_Value(object RangeValueDataType = null) => Read(c => Xl.Value(c, true), null);
        public void set_Value(object RangeValueDataType = null, object value = null) => Write(value, (c, v) => Xl.Set(c, v, false));
        public object Value2 { get => Read(c => Xl.Value(c, false), null); set => Write(value, (c, v) => Xl.Set(c, v, false)); }

        public object Formula { get => ReadFormulas(false); set => WriteFormulas(value, false); }
        /// <summary>
        /// This stub reads and writes the same text as Formula. Excel's FormulaLocal uses the
        /// user's language for function names and list separators.
        /// </summary>
        public object FormulaLocal { get => ReadFormulas(false); set => WriteFormulas(value, false); }
        public object FormulaR1C1 { get => ReadFormulas(true); set => WriteFormulas(value, true); }
        /// <summary>
        /// This stub treats this the same as FormulaR1C1. Excel localizes both the function names
        /// and the R and C letters.
        /// </summary>
        public object FormulaR1C1Local { get => ReadFormulas(true); set => WriteFormulas(value, true); }
        // Dynamic-array spellings; this Excel spills nothing, so they are the same formulas.
        public object Formula2 { get => ReadFormulas(false); set => WriteFormulas(value, false); }
        public object Formula2Local { get => ReadFormulas(false); set => WriteFormulas(value, false); }
        public object Formula2R1C1 { get => ReadFormulas(true); set => WriteFormulas(value, true); }
        public object Formula2R1C1Local { get => ReadFormulas(true); set => WriteFormulas(value, true); }
        public bool HasSpill => false;
        /// <summary>
        /// This stub always gives False. Excel gives True for cells that hold a linked data type
        /// value.
        /// </summary>
        public bool HasRichDataType => false;

        public object FormulaArray
        {
            get
            {
                var cell = S.Cell(First.R1, First.C1);
                return cell.HasArrayFormula ? "=" + cell.FormulaA1.TrimStart('{', '=').TrimEnd('}') : Xl.Formula(cell, false);
            }
            set
            {
                string f = Convert.ToString(value);
                foreach (var a in AreaList) S.Range(a.R1, a.C1, a.R2, a.C2).FormulaArrayA1 = f.StartsWith("=") ? f.Substring(1) : f;
            }
        }

        public object HasFormula => Xl.Common(FormatCells().Select(c => c.HasFormula));
        public object HasArray => Xl.Common(FormatCells().Select(c => c.HasArrayFormula));
        public object PrefixCharacter => S.Cell(First.R1, First.C1).Style.IncludeQuotePrefix ? "'" : "";
        public object Text => Xl.Common(FormatCells().Select(c => c.GetFormattedString()));

        public object ClearContents()
        {
            foreach (var a in AreaList) S.Range(a.R1, a.C1, a.R2, a.C2).Clear(XLClearOptions.Contents);
            return true;
        }

        // ---- cells the reads look at ----

        /// <summary>The range's cells within the sheet's extent (beyond it every cell is blank).</summary>
        internal IEnumerable<IXLCell> ContentCells()
        {
            var (lastRow, lastCol) = Sheet.Extent();
            foreach (var a in AreaList)
                for (int r = a.R1; r <= Math.Min(a.R2, lastRow); r++)
                    for (int c = a.C1; c <= Math.Min(a.C2, lastCol); c++)
                        yield return S.Cell(r, c);
        }

        /// <summary>The cells whose formats speak for the range: those within the extent, plus one row and
        /// column beyond it that stand for all the cells further out.</summary>
        internal IEnumerable<IXLCell> FormatCells()
        {
            var (lastRow, lastCol) = Sheet.Extent();
            foreach (var a in AreaList)
            {
                int r2 = Math.Max(a.R1, Math.Min(a.R2, lastRow + 1)), c2 = Math.Max(a.C1, Math.Min(a.C2, lastCol + 1));
                for (int r = a.R1; r <= r2; r++)
                    for (int c = a.C1; c <= c2; c++)
                        yield return S.Cell(r, c);
            }
        }

        /// <summary>The styles to write a format to: whole rows, whole columns, the sheet, or a block.</summary>
        internal void SetStyle(Action<IXLStyle> set)
        {
            foreach (var a in AreaList)
                set(a.FullRows && a.FullCols ? S.Style
                    : a.FullRows ? S.Rows(a.R1, a.R2).Style
                    : a.FullCols ? S.Columns(a.C1, a.C2).Style
                    : S.Range(a.R1, a.C1, a.R2, a.C2).Style);
        }

        private object Common<T>(Func<IXLStyle, T> get) => Xl.Common(FormatCells().Select(c => get(c.Style)));

        // ---- formats ----

        public X.Font Font => new Font(this, null);
        public X.Interior Interior => new Interior(this);
        public X.Borders Borders => new Borders(this);
        public X.Validation Validation => new Validation(this);
        public X.Characters get_Characters(object Start = null, object Length = null) =>
            new Characters(this, Xl.IsMissing(Start) ? 1 : Int(Start), Xl.IsMissing(Length) ? (int?)null : Int(Length));

        public object NumberFormatLocal
        {
            get => Common(Xl.NumberFormat);
            set
            {
                string f = Convert.ToString(value);
                SetStyle(s => { if (f == "General") s.NumberFormat.NumberFormatId = 0; else s.NumberFormat.Format = f; });
            }
        }

        public object NumberFormat { get => NumberFormatLocal; set => NumberFormatLocal = value; }

        private static readonly int[] HAlign = { -4108, 7, -4117, 5, 1, -4130, -4131, -4152 }; // by XLAlignmentHorizontalValues
        private static readonly int[] VAlign = { -4107, -4108, -4117, -4130, -4160 };          // by XLAlignmentVerticalValues

        public object HorizontalAlignment
        {
            get => Common(s => HAlign[(int)s.Alignment.Horizontal]);
            set { int v = Convert.ToInt32(value); SetStyle(s => s.Alignment.Horizontal = (XLAlignmentHorizontalValues)Array.IndexOf(HAlign, v)); }
        }

        public object VerticalAlignment
        {
            get => Common(s => VAlign[(int)s.Alignment.Vertical]);
            set { int v = Convert.ToInt32(value); SetStyle(s => s.Alignment.Vertical = (XLAlignmentVerticalValues)Array.IndexOf(VAlign, v)); }
        }

        public object WrapText { get => Common(s => s.Alignment.WrapText); set => SetStyle(s => s.Alignment.WrapText = Convert.ToBoolean(value)); }
        public object ShrinkToFit { get => Common(s => s.Alignment.ShrinkToFit); set => SetStyle(s => s.Alignment.ShrinkToFit = Convert.ToBoolean(value)); }
        public object IndentLevel { get => Common(s => s.Alignment.Indent); set => SetStyle(s => s.Alignment.Indent = Convert.ToInt32(value)); }
        // AddIndent has no place in the file format ClosedXML writes: it is always False here.
        public object AddIndent { get => false; set { } }

        public object Orientation
        {
            // xlHorizontal -4128, xlVertical -4166 (stacked), otherwise degrees; the file keeps 91..180 for -1..-90.
            get => Common(s => s.Alignment.TextRotation == 0 ? -4128 : s.Alignment.TextRotation == 255 ? -4166
                : s.Alignment.TextRotation > 90 ? 90 - s.Alignment.TextRotation : s.Alignment.TextRotation);
            set
            {
                int v = Convert.ToInt32(value);
                int rotation = v == -4128 ? 0 : v == -4166 ? 255 : v == -4171 ? 90 : v == -4170 ? 180 : v < 0 ? 90 - v : v;
                SetStyle(s => s.Alignment.TextRotation = rotation);
            }
        }

        public int ReadingOrder
        {
            get => (int)(Common(s => -5002 - (int)s.Alignment.ReadingOrder) ?? -5002);
            set => SetStyle(s => s.Alignment.ReadingOrder = (XLAlignmentReadingOrderValues)(-5002 - value));
        }

        public object Locked { get => Common(s => s.Protection.Locked); set => SetStyle(s => s.Protection.Locked = Convert.ToBoolean(value)); }
        public object FormulaHidden { get => Common(s => s.Protection.Hidden); set => SetStyle(s => s.Protection.Hidden = Convert.ToBoolean(value)); }

        /// <summary>The named cell style the cells share (null when they differ); setting one records it for
        /// the cells (see Comparison.cs) and, as Excel does, resets the formats the style includes.</summary>
        public object Style
        {
            get => NamedStyle();
            set => SetNamedStyle(value);
        }

        public object MergeCells
        {
            get
            {
                long covered = 0;
                foreach (var m in S.MergedRanges)
                    foreach (var a in AreaList)
                        if (Area.Of(m.RangeAddress).Intersect(a) is Area i) covered += i.Cells;
                return covered == 0 ? false : covered == AreaList.Sum(a => a.Cells) ? true : (object)null;
            }
            set
            {
                foreach (var a in AreaList)
                {
                    foreach (var m in S.MergedRanges.Where(m => Area.Of(m.RangeAddress).Intersect(a) != null).ToList()) m.Unmerge();
                    if (Convert.ToBoolean(value) && a.Cells > 1) S.Range(a.R1, a.C1, a.R2, a.C2).Merge();
                }
            }
        }

        // ---- rows and columns ----

        private IEnumerable<int> RowNumbers(bool bounded)
        {
            int last = bounded ? Sheet.Extent().Row + 1 : Xl.MaxRow;
            return AreaList.SelectMany(a => Enumerable.Range(a.R1, Math.Max(1, Math.Min(a.R2, last) - a.R1 + 1))).Distinct();
        }

        private IEnumerable<int> ColumnNumbers(bool bounded)
        {
            int last = bounded ? Sheet.Extent().Column + 1 : Xl.MaxCol;
            return AreaList.SelectMany(a => Enumerable.Range(a.C1, Math.Max(1, Math.Min(a.C2, last) - a.C1 + 1))).Distinct();
        }

        /// <summary>In characters; a hidden column reads 0, as in Excel.</summary>
        public object ColumnWidth
        {
            get => Xl.Common(ColumnNumbers(true).Select(c => S.Column(c).IsHidden ? 0.0 : S.Column(c).Width));
            set
            {
                double w = Convert.ToDouble(value);
                foreach (int c in ColumnNumbers(false))
                    if (w == 0) S.Column(c).Hide(); else { S.Column(c).Width = w; S.Column(c).Unhide(); }
            }
        }

        /// <summary>In points; a hidden row reads 0, as in Excel.</summary>
        public object RowHeight
        {
            get => Xl.Common(RowNumbers(true).Select(r => S.Row(r).IsHidden ? 0.0 : S.Row(r).Height));
            set
            {
                double h = Convert.ToDouble(value);
                foreach (int r in RowNumbers(false))
                    if (h == 0) S.Row(r).Hide(); else { S.Row(r).Height = h; S.Row(r).Unhide(); }
            }
        }

        private bool ColumnWise => Kind == Kind.Columns || AreaList.All(a => a.FullCols && !a.FullRows);

        /// <summary>Excel's outline level: 1 for ungrouped rows or columns.</summary>
        public object OutlineLevel
        {
            get => ColumnWise ? Xl.Common(ColumnNumbers(true).Select(c => (double)S.Column(c).OutlineLevel + 1))
                : Xl.Common(RowNumbers(true).Select(r => (double)S.Row(r).OutlineLevel + 1));
            set
            {
                int level = Convert.ToInt32(value) - 1;
                if (ColumnWise) foreach (int c in ColumnNumbers(false)) S.Column(c).OutlineLevel = level;
                else foreach (int r in RowNumbers(false)) S.Row(r).OutlineLevel = level;
            }
        }

        /// <summary>Whole rows or whole columns only, as in Excel.</summary>
        public object Hidden
        {
            get
            {
                if (AreaList.All(a => a.FullRows)) return RowNumbers(true).All(r => S.Row(r).IsHidden);
                if (AreaList.All(a => a.FullCols)) return ColumnNumbers(true).All(c => S.Column(c).IsHidden);
                throw Xl.Error("Unable to get the Hidden property of the Range class");
            }
            set
            {
                bool hide = Convert.ToBoolean(value);
                foreach (var a in AreaList)
                    if (a.FullRows) { var rows = S.Rows(a.R1, a.R2); if (hide) rows.Hide(); else rows.Unhide(); }
                    else if (a.FullCols) { var cols = S.Columns(a.C1, a.C2); if (hide) cols.Hide(); else cols.Unhide(); }
                    else throw Xl.Error("Unable to set the Hidden property of the Range class");
            }
        }

        // ---- enumeration and identity ----

        public IEnumerator GetEnumerator()
        {
            foreach (var a in AreaList)
                if (Kind == Kind.Rows)
                    for (int r = a.R1; r <= a.R2; r++) yield return new Range(Sheet, Kind.Rows, new[] { new Area(r, a.C1, r, a.C2) });
                else if (Kind == Kind.Columns)
                    for (int c = a.C1; c <= a.C2; c++) yield return new Range(Sheet, Kind.Columns, new[] { new Area(a.R1, c, a.R2, c) });
                else
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++) yield return Cell(r, c);
        }

        // ---- active cell, copy and paste ----

        /// <summary>A cell inside the selection becomes the active cell; any other range is selected, its first
        /// cell active.</summary>
        public object Activate()
        {
            var window = Sheet.Book.Window;
            var selection = (Range)window.RangeSelection;
            if (!(window.Active == Sheet && selection.Sheet == Sheet && selection.AreaList.Any(a => a.Contains(First.R1, First.C1))))
                Select();
            window.ActiveCells[Sheet] = Cell(First.R1, First.C1);
            return true;
        }

        /// <summary>Without Destination, the range is copied as Excel copies it: marked as the copied range and put
        /// on the clipboard as text and as Excel's DDE "Link" format (application, workbook and sheet, R1C1
        /// address). With Destination, contents and formats are copied there, formulas moved along.</summary>
        public object Copy(object Destination = null)
        {
            if (!Xl.IsMissing(Destination))
            {
                var to = Destination as Range ?? throw Xl.Error("Copy method of Range class failed");
                var a = First;
                S.Range(a.R1, a.C1, a.R2, a.C2).CopyTo(to.S.Cell(to.First.R1, to.First.C1));
                return true;
            }
            if (AreaList.Length > 1) throw Xl.Error("This action won't work on multiple selections.");
            Sheet.Book.App.CopiedRange = this;
            string book = Sheet.Book.FullName;
            string folder = System.IO.Path.IsPathRooted(book) ? System.IO.Path.GetDirectoryName(book) + System.IO.Path.DirectorySeparatorChar : "";
            string link = "Excel\0" + folder + "[" + Sheet.Book.Name + "]" + Sheet.Name + "\0" + get_Address(true, true, X.XlReferenceStyle.xlR1C1) + "\0\0";
            var text = string.Join("\r\n", Enumerable.Range(First.R1, First.Rows).Select(r =>
                string.Join("\t", Enumerable.Range(First.C1, First.Cols).Select(c => S.Cell(r, c).GetFormattedString())))) + "\r\n";
            // Only text and the Link format go on the clipboard here. Excel also puts its own
            // formats on it, such as HTML and its binary cell format, which other programs paste
            // from.
            var data = new System.Windows.Forms.DataObject();
            data.SetData("Link", new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(link)));
            data.SetText(text);
            System.Windows.Forms.Clipboard.SetDataObject(data, false);
            return true;
        }

        /// <summary>Pastes the copied range's formats (xlPasteFormats): filling each area that holds the copied
        /// block a whole number of times, else once at the area's top-left corner.</summary>
        public object PasteSpecial(X.XlPasteType Paste = X.XlPasteType.xlPasteAll)
        {
            var from = Sheet.Book.App.CopiedRange ?? throw Xl.Error("PasteSpecial method of Range class failed");
            // This stub handles only xlPasteFormats and throws for every other paste type. Excel
            // also pastes values, formulas, all and more. The default xlPasteAll therefore fails
            // here.
            if (Paste != X.XlPasteType.xlPasteFormats) throw Xl.Error("PasteSpecial method of Range class failed");
            var src = from.First;
            foreach (var a in AreaList)
            {
                bool fill = a.Rows % src.Rows == 0 && a.Cols % src.Cols == 0;
                int rows = fill ? a.Rows : src.Rows, cols = fill ? a.Cols : src.Cols;
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        S.Cell(a.R1 + r, a.C1 + c).Style = from.S.Cell(src.R1 + r % src.Rows, src.C1 + c % src.Cols).Style;
            }
            return true;
        }

        /// <summary>Two range objects are the same range when they cover the same areas of the same sheet.</summary>
        public override bool Equals(object obj) => obj is Range r && r.Sheet == Sheet && r.Live() is Area[] a && Live() is Area[] b && a.SequenceEqual(b);
        public override int GetHashCode() => Sheet.GetHashCode() * 31 + (Live()?[0].GetHashCode() ?? 0);
    }

    public sealed class Areas : X.Areas
    {
        private readonly Range _range;
        internal Areas(Range range) { _range = range; }
        public int Count => _range.AreaList.Length;
        public X.Range this[int Index] => new Range(_range.Sheet, _range.AreaList[Index - 1]);
        public IEnumerator GetEnumerator() => _range.AreaList.Select(a => new Range(_range.Sheet, a)).GetEnumerator();
    }
}
