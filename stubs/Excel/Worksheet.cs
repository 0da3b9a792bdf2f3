// Stands in for Microsoft Excel (written over ClosedXML): the Worksheet object and what hangs from it —
// Outline, ListObjects/ListObject (ClosedXML tables) and AutoFilter.

using System;
using System.Collections;
using System.Linq;
using ClosedXML.Excel;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed partial class Worksheet : X.Worksheet
    {
        internal readonly Workbook Book;
        internal readonly IXLWorksheet S;
        internal Worksheet(Workbook book, IXLWorksheet sheet) { Book = book; S = sheet; }

        /// <summary>The last row and column that hold anything: cells, formats, or row and column settings.</summary>
        internal (int Row, int Column) Extent()
        {
            int row = S.LastRowUsed(XLCellsUsedOptions.All)?.RowNumber() ?? 0;
            int col = S.LastColumnUsed(XLCellsUsedOptions.All)?.ColumnNumber() ?? 0;
            foreach (var r in S.Rows()) row = Math.Max(row, r.RowNumber());
            foreach (var c in S.Columns()) col = Math.Max(col, c.ColumnNumber());
            return (Math.Max(row, 1), Math.Max(col, 1));
        }

        internal Area UsedArea()
        {
            var used = S.RangeUsed(XLCellsUsedOptions.All);
            return used == null ? new Area(1, 1, 1, 1) : Area.Of(used.RangeAddress);
        }

        private static readonly Area Whole = new Area(1, 1, Xl.MaxRow, Xl.MaxCol);

        public X.Range Cells => new Range(this, Kind.Cells, new[] { Whole });
        public X.Range Rows => new Range(this, Kind.Rows, new[] { Whole });
        public X.Range Columns => new Range(this, Kind.Columns, new[] { Whole });
        public X.Range UsedRange => new Range(this, UsedArea());

        public X.Range get_Range(object Cell1, object Cell2 = null)
        {
            var first = Resolve(Cell1);
            if (Xl.IsMissing(Cell2)) return first;
            var a = first.AreaList[0];
            var b = Resolve(Cell2).AreaList[0];
            return new Range(this, new Area(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2)));
        }

        private Range Resolve(object cell)
        {
            var range = cell as Range ?? (cell is string s ? Book.App.Resolve(s, Book, this) : null);
            if (range == null || range.Sheet != this) throw Xl.Error("Method 'Range' of object '_Worksheet' failed");
            return range;
        }

        public string Name { get => S.Name; set => S.Name = value; }
        public object Parent => Book;
        public X.Names Names => new Names(Book, this);
        public X.Outline Outline => new Outline(this);
        public X.ListObjects ListObjects => new ListObjects(this);
        public bool ProtectContents => S.IsProtected;

        public X.AutoFilter AutoFilter => S.AutoFilter.IsEnabled ? new AutoFilter(this, S.AutoFilter) : null;
        public bool FilterMode => S.AutoFilter.IsEnabled && AutoFilter.FilterMode;
        public bool AutoFilterMode
        {
            get => S.AutoFilter.IsEnabled;
            set
            {
                // As in Excel, AutoFilterMode can only be set to False.
                if (value) throw Xl.Error();
                if (S.AutoFilter.IsEnabled) { S.AutoFilter.Clear(); S.AutoFilter.IsEnabled = false; }
            }
        }

        /// <summary>xlSheetVisible -1, xlSheetHidden 0, xlSheetVeryHidden 2.</summary>
        public X.XlSheetVisibility Visible
        {
            get => (X.XlSheetVisibility)(S.Visibility == XLWorksheetVisibility.Visible ? -1 : S.Visibility == XLWorksheetVisibility.Hidden ? 0 : 2);
            set
            {
                var v = (int)value == -1 ? XLWorksheetVisibility.Visible : (int)value == 2 ? XLWorksheetVisibility.VeryHidden : XLWorksheetVisibility.Hidden;
                if (v != XLWorksheetVisibility.Visible && S.Visibility == XLWorksheetVisibility.Visible && Book.VisibleSheets().Count() == 1)
                    throw Xl.Error("Unable to set the Visible property of the Worksheet class");
                S.Visibility = v;
                if (v != XLWorksheetVisibility.Visible) Book.Window.Leave(this);
            }
        }

        public void Activate()
        {
            if (S.Visibility != XLWorksheetVisibility.Visible) throw Xl.Error("Activate method of Worksheet class failed");
            Book.Window.Show(this, true);
            Book.App.Activate(Book);
        }

        /// <summary>Excel's Select(Replace): the sheet alone, or added to the selected sheets.</summary>
        public void Select(object Replace = null)
        {
            if (S.Visibility != XLWorksheetVisibility.Visible) throw Xl.Error("Select method of Worksheet class failed");
            Book.Window.Show(this, Xl.IsMissing(Replace) || Convert.ToBoolean(Replace));
        }

        public void Delete()
        {
            if (S.Visibility == XLWorksheetVisibility.Visible && Book.VisibleSheets().Count() == 1)
                throw Xl.Error("Delete method of Worksheet class failed");
            // Deletes at once, without the confirmation prompt that Excel can show for
            // Worksheet.Delete while DisplayAlerts is true.
            Book.Window.Leave(this);
            Book.Forget(this);
            S.Delete();
        }

        public int Index => S.Position;
    }

    public sealed class Outline : X.Outline
    {
        private readonly Worksheet _sheet;
        internal Outline(Worksheet sheet) { _sheet = sheet; }

        /// <summary>Shows grouped rows (columns) up to the given Excel level and hides deeper ones.</summary>
        public object ShowLevels(object RowLevels = null, object ColumnLevels = null)
        {
            if (!Xl.IsMissing(RowLevels))
            {
                int n = Convert.ToInt32(RowLevels);
                foreach (var row in _sheet.S.Rows().Where(r => r.OutlineLevel > 0))
                    if (row.OutlineLevel < n) row.Unhide(); else row.Hide();
            }
            if (!Xl.IsMissing(ColumnLevels))
            {
                int n = Convert.ToInt32(ColumnLevels);
                foreach (var col in _sheet.S.Columns().Where(c => c.OutlineLevel > 0))
                    if (col.OutlineLevel < n) col.Unhide(); else col.Hide();
            }
            return true;
        }
    }

    public sealed class ListObjects : X.ListObjects
    {
        private readonly Worksheet _sheet;
        internal ListObjects(Worksheet sheet) { _sheet = sheet; }
        public int Count => _sheet.S.Tables.Count();
        public IEnumerator GetEnumerator() => _sheet.S.Tables.Select(t => new ListObject(_sheet, t)).ToList().GetEnumerator();
    }

    public sealed partial class ListObject : X.ListObject
    {
        internal readonly Worksheet Sheet;
        internal readonly IXLTable Table;
        internal ListObject(Worksheet sheet, IXLTable table) { Sheet = sheet; Table = table; }
        public string Name { get => Table.Name; set => Table.Name = value; }
        public X.AutoFilter AutoFilter => Table.ShowAutoFilter ? new AutoFilter(Sheet, Table.AutoFilter) : null;
        public override bool Equals(object obj) => obj is ListObject o && o.Table == Table;
        public override int GetHashCode() => Table.GetHashCode();
    }

    public sealed class AutoFilter : X.AutoFilter
    {
        private readonly Worksheet _sheet;
        private readonly IXLAutoFilter _filter;
        internal AutoFilter(Worksheet sheet, IXLAutoFilter filter) { _sheet = sheet; _filter = filter; }
        public X.Range Range => new Range(_sheet, Area.Of(_filter.Range.RangeAddress));
        /// <summary>True when the filter hides rows (ClosedXML shows a filter's criteria only by making
        /// new, empty ones, which it then cannot save).</summary>
        public bool FilterMode => _filter.HiddenRows.Any();
    }
}
