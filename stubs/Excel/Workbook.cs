// Stands in for Microsoft Excel (written over ClosedXML): Workbook, Sheets, Names/Name, Windows/Window/
// Panes/Pane and Office's CustomXMLParts. A workbook is a ClosedXML XLWorkbook. Custom XML parts are kept as
// real custom XML parts of the .xlsx package: ClosedXML does not handle them, so they are read from the
// file with the Open XML SDK (ClosedXML's own dependency) when it is opened, and written into it after
// ClosedXML has saved it.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using ClosedXML.Parser;
using DocumentFormat.OpenXml.Packaging;
using X = Microsoft.Office.Interop.Excel;
using O = Microsoft.Office.Core;

namespace ExcelStandIn
{
    public sealed partial class Workbook : X.Workbook
    {
        /// <summary>
        /// A workbook wraps a ClosedXML XLWorkbook and hands out one Worksheet object per sheet
        /// through Wrap. A single Window holds the active sheet, the selected sheets and a
        /// selection per sheet. SaveAs copies that window state into the sheets' TabActive and
        /// TabSelected flags before ClosedXML writes the file. It then puts the Parts list in place
        /// of the custom XML parts the saved package holds.
        /// </summary>
        internal readonly Application App;
        internal readonly XLWorkbook W;
        internal readonly Window Window;
        internal readonly List<CustomXMLPart> Parts = new List<CustomXMLPart>();
        private readonly Dictionary<IXLWorksheet, Worksheet> _sheets = new Dictionary<IXLWorksheet, Worksheet>();
        private string _name;

        internal Workbook(Application app, XLWorkbook workbook, string name, string path)
        {
            App = app;
            W = workbook;
            _name = name;
            FullName = path ?? name;
            if (path != null)
                using (var doc = SpreadsheetDocument.Open(path, false))
                {
                    foreach (var part in doc.WorkbookPart.CustomXmlParts)
                        using (var reader = new StreamReader(part.GetStream()))
                            Parts.Add(new CustomXMLPart(this, reader.ReadToEnd()));
                    LoadNamedStyles(doc);
                }
            var active = VisibleSheets().FirstOrDefault(s => s.S.TabActive) ?? VisibleSheets().First();
            Window = new Window(this, active);
        }

        /// <summary>One object per sheet, so that the same sheet is always the same object.</summary>
        internal Worksheet Wrap(IXLWorksheet sheet)
        {
            if (!_sheets.TryGetValue(sheet, out var ws)) _sheets.Add(sheet, ws = new Worksheet(this, sheet));
            return ws;
        }

        internal void Forget(Worksheet sheet) => _sheets.Remove(sheet.S);
        internal IEnumerable<Worksheet> AllSheets() => W.Worksheets.OrderBy(s => s.Position).Select(Wrap).ToList();
        internal IEnumerable<Worksheet> VisibleSheets() => AllSheets().Where(s => s.S.Visibility == XLWorksheetVisibility.Visible);

        public string Name => _name;
        public string FullName { get; private set; }
        public X.Sheets Sheets => new Sheets(this, null);
        public X.Sheets Worksheets => new Sheets(this, null);
        public X.Names Names => new Names(this, null);
        public X.Windows Windows => new Windows(this);
        public O.CustomXMLParts CustomXMLParts => new CustomXMLParts(this, Parts);

        public void Save()
        {
            // Excel's Save on a workbook that has never been saved stores it under its name in the
            // default folder; this stub raises an error instead.
            if (!Path.IsPathRooted(FullName)) throw Xl.Error("The workbook has never been saved: use SaveAs.");
            SaveAs(FullName);
        }

        public void SaveAs(object Filename)
        {
            string path = Path.GetFullPath(Convert.ToString(Filename));
            if (App.CancelSave(this, false)) return;
            foreach (var s in AllSheets())
            {
                s.S.TabActive = s == Window.Active;
                s.S.TabSelected = Window.Selected.Contains(s);
            }
            W.SaveAs(path);
            using (var doc = SpreadsheetDocument.Open(path, true))
            {
                var wp = doc.WorkbookPart;
                wp.DeleteParts(wp.CustomXmlParts.ToList());
                foreach (var part in Parts)
                {
                    var p = wp.AddCustomXmlPart(CustomXmlPartType.CustomXml);
                    using (var stream = p.GetStream(FileMode.Create))
                    using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                        writer.Write(part.XML);
                }
                SaveNamedStyles(doc);
            }
            FullName = path;
            _name = Path.GetFileName(path);
        }

        public void Close(object SaveChanges = null)
        {
            // With SaveChanges omitted, the workbook closes unsaved. Excel, while it shows alerts,
            // would first ask the user about unsaved changes.
            if (!Xl.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges)) Save();
            App.Close(this);
            W.Dispose();
        }

        /// <summary>The folder of the workbook's file; "" before it is saved.</summary>
        string X.Workbook.Path => Path.IsPathRooted(FullName) ? Path.GetDirectoryName(FullName) : "";

        /// <summary>The macros of the workbook's VBA project, by name: only an add-in workbook stood in for has any.</summary>
        internal IReadOnlyDictionary<string, Func<object[], object>> Macros { get; set; } = new Dictionary<string, Func<object[], object>>();
    }

    public sealed class Workbooks : X.Workbooks
    {
        private readonly Application _app;
        internal Workbooks(Application app) { _app = app; }

        /// <summary>By name, add-in workbooks included, or by 1-based position among the others, as Excel has it.</summary>
        public X.Workbook this[object Index] =>
            (Index is string name ? _app.Books.Concat(_app.AddIns).FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
                : _app.Books.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw Xl.BadIndex();

        public int Count => _app.Books.Count;
        /// <summary>
        /// Template is ignored here, whereas Excel bases the new workbook on it when one is given.
        /// </summary>
        public X.Workbook Add(object Template = null) => _app.NewWorkbook();
        /// <summary>
        /// UpdateLinks and ReadOnly are ignored here, whereas Excel opens the file read-only when
        /// ReadOnly is true.
        /// </summary>
        public X.Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null) => _app.OpenWorkbook(Filename);
        public IEnumerator GetEnumerator() => _app.Books.ToList().GetEnumerator();
    }

    public sealed class Sheets : X.Sheets
    {
        private readonly Workbook _book;
        private readonly List<Worksheet> _only;
        internal Sheets(Workbook book, List<Worksheet> only) { _book = book; _only = only; }

        private IEnumerable<Worksheet> Items => _only ?? _book.AllSheets();

        /// <summary>By name (case-insensitive) or 1-based position.</summary>
        public object this[object Index] =>
            (Index is string name ? Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                : Items.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw Xl.BadIndex();

        public int Count => Items.Count();
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    /// <summary>The names of a workbook (its own and its sheets', as Excel lists them) or of one sheet.</summary>
    public sealed class Names : X.Names
    {
        private readonly Workbook _book;
        private readonly Worksheet _sheet;
        internal Names(Workbook book, Worksheet sheet) { _book = book; _sheet = sheet; }

        private IEnumerable<Name> All =>
            (_sheet == null ? _book.W.DefinedNames.Select(n => new Name(_book, null, n)) : Enumerable.Empty<Name>())
            .Concat((_sheet == null ? _book.AllSheets() : new[] { _sheet }).SelectMany(s => s.S.DefinedNames.Select(n => new Name(_book, s, n))))
            .ToList();

        public X.Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            object key = Xl.IsMissing(Index) ? IndexLocal : Index;
            var all = All;
            Name found;
            if (key is string s)
                found = all.FirstOrDefault(n => string.Equals(n.FullName, s, StringComparison.OrdinalIgnoreCase))
                        ?? all.Where(n => string.Equals(n.N.Name, s, StringComparison.OrdinalIgnoreCase))
                              .OrderBy(n => n.Sheet == _book.Window.Active ? 0 : 1).FirstOrDefault();
            else if (!Xl.IsMissing(key))
                found = all.ElementAtOrDefault(Convert.ToInt32(key) - 1);
            else
                found = all.FirstOrDefault(n => string.Equals((string)n.RefersTo, Convert.ToString(RefersTo), StringComparison.OrdinalIgnoreCase));
            return found ?? throw Xl.Error();
        }

        public X.Name _Default(object Index = null, object IndexLocal = null, object RefersTo = null) => Item(Index, IndexLocal, RefersTo);
        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }

    public sealed class Name : X.Name
    {
        internal readonly Workbook Book;
        internal readonly Worksheet Sheet;
        internal readonly IXLDefinedName N;
        internal Name(Workbook book, Worksheet sheet, IXLDefinedName name) { Book = book; Sheet = sheet; N = name; }

        public string _Default => (string)RefersTo;
        public object Parent => Sheet ?? (object)Book;

        /// <summary>A sheet's name is spelled with its sheet, as in Excel: Sheet1!Total.</summary>
        internal string FullName => Sheet == null ? N.Name : Xl.Prefix(Sheet.Name) + N.Name;
        string X.Name.Name { get => FullName; set => N.Name = value.Substring(value.LastIndexOf('!') + 1); }

        public object RefersTo { get => "=" + N.RefersTo; set => N.RefersTo = Convert.ToString(value).TrimStart('='); }
        /// <summary>
        /// Excel gives RefersToLocal in the user's language and list separators; this stub returns
        /// the same text as RefersTo.
        /// </summary>
        public object RefersToLocal { get => RefersTo; set => RefersTo = value; }
        // Relative references of a name are taken from cell A1.
        public object RefersToR1C1 { get => "=" + FormulaConverter.ToR1C1(N.RefersTo, 1, 1); set => N.RefersTo = FormulaConverter.ToA1(Convert.ToString(value).TrimStart('='), 1, 1); }
        public object RefersToR1C1Local { get => RefersToR1C1; set => RefersToR1C1 = value; }
    }

    public sealed class Windows : X.Windows
    {
        private readonly Workbook _book;
        internal Windows(Workbook book) { _book = book; }
        public X.Window this[object Index] => Index is int i && i == 1 || Index is string s && s == _book.Name ? _book.Window : throw Xl.BadIndex();
        /// <summary>
        /// There is always one window here. Excel can open further windows on a workbook, and they
        /// count here.
        /// </summary>
        public int Count => 1;
        public IEnumerator GetEnumerator() => new[] { _book.Window }.GetEnumerator();
    }

    /// <summary>A workbook's one window: its active and selected sheets, a selection per sheet, and the view
    /// settings, which are the active sheet's (ClosedXML's sheet view) or the workbook's own.</summary>
    public sealed class Window : X.Window
    {
        private readonly Workbook _book;
        internal Worksheet Active;
        internal List<Worksheet> Selected;
        internal readonly Dictionary<Worksheet, Range> Selections = new Dictionary<Worksheet, Range>();
        internal int ActivePaneIndex = 1;

        internal Window(Workbook book, Worksheet active)
        {
            _book = book;
            Active = active;
            Selected = new List<Worksheet> { active };
        }

        internal void Show(Worksheet sheet, bool alone)
        {
            if (alone) Selected = new List<Worksheet>();
            if (!Selected.Contains(sheet)) Selected.Add(sheet);
            Active = sheet;
        }

        /// <summary>A sheet hidden or deleted leaves the window; the next visible sheet becomes active.</summary>
        internal void Leave(Worksheet sheet)
        {
            Selected.Remove(sheet);
            Selections.Remove(sheet);
            if (Active != sheet) return;
            var visible = _book.VisibleSheets().Where(s => s != sheet).ToList();
            Active = visible.FirstOrDefault(s => s.S.Position > sheet.S.Position) ?? visible.Last();
            if (Selected.Count == 0) Selected.Add(Active);
        }

        private IXLWorksheet S => Active.S;

        public object Activate() { _book.App.Activate(_book); return true; }
        public object ActiveSheet => Active;
        public object Parent => _book;
        public X.Range RangeSelection => Selections.TryGetValue(Active, out var r) ? r : new Range(Active, new Area(1, 1, 1, 1));
        public X.Sheets SelectedSheets => new Sheets(_book, Selected.ToList());

        public bool DisplayFormulas { get => S.ShowFormulas; set => S.ShowFormulas = value; }
        public bool DisplayGridlines { get => S.ShowGridLines; set => S.ShowGridLines = value; }
        public bool DisplayHeadings { get => S.ShowRowColHeaders; set => S.ShowRowColHeaders = value; }
        public bool DisplayOutline { get => S.ShowOutlineSymbols; set => S.ShowOutlineSymbols = value; }
        public bool DisplayRightToLeft { get => S.RightToLeft; set => S.RightToLeft = value; }
        public bool DisplayRuler { get => S.ShowRuler; set => S.ShowRuler = value; }
        public bool DisplayWhitespace { get => S.ShowWhiteSpace; set => S.ShowWhiteSpace = value; }
        public bool DisplayZeros { get => S.ShowZeros; set => S.ShowZeros = value; }
        /// <summary>
        /// These four settings are kept only on this object and SaveAs does not write them, whereas
        /// Excel stores them with the workbook or its sheet views.
        /// </summary>
        public bool DisplayHorizontalScrollBar { get; set; } = true;
        public bool DisplayVerticalScrollBar { get; set; } = true;
        public bool DisplayWorkbookTabs { get; set; } = true;
        public int GridlineColor { get; set; } = 0xC0C0C0;
        public X.XlWindowView View { get => (X.XlWindowView)((int)S.SheetView.View + 1); set => S.SheetView.View = (XLSheetViewOptions)((int)value - 1); }
        public object Zoom { get => (double)(S.SheetView.ZoomScale == 0 ? 100 : S.SheetView.ZoomScale); set => S.SheetView.ZoomScale = Convert.ToInt32(value); }

        public X.XlColorIndex GridlineColorIndex
        {
            get => (X.XlColorIndex)(GridlineColor == 0xC0C0C0 ? -4105 : Xl.ColorIndex(GridlineColor));
            set => GridlineColor = (int)value < 0 ? 0xC0C0C0 : Xl.Bgr(Xl.FromIndex((int)value).Color);
        }

        // ClosedXML keeps only frozen panes, so a split is a frozen split here.
        public int SplitRow { get => S.SheetView.SplitRow; set => S.SheetView.SplitRow = value; }
        public int SplitColumn { get => S.SheetView.SplitColumn; set => S.SheetView.SplitColumn = value; }
        public bool Split { get => SplitRow > 0 || SplitColumn > 0; set => SetSplit(value); }
        public bool FreezePanes { get => Split; set => SetSplit(value); }

        private void SetSplit(bool on)
        {
            if (!on) { S.SheetView.SplitRow = 0; S.SheetView.SplitColumn = 0; return; }
            if (Split) return;
            var cell = (Range)RangeSelection;
            S.SheetView.Freeze(cell.Row - 1, cell.Column - 1);
        }

        public X.Panes Panes => new Panes(this);
        public X.Pane ActivePane => new Pane(this, Math.Min(ActivePaneIndex, Panes.Count));

        public int ScrollRow
        {
            get => S.SheetView.TopLeftCellAddress?.RowNumber > 0 ? S.SheetView.TopLeftCellAddress.RowNumber : 1;
            set => S.SheetView.TopLeftCellAddress = S.Cell(value, ScrollColumn).Address;
        }

        public int ScrollColumn
        {
            get => S.SheetView.TopLeftCellAddress?.ColumnNumber > 0 ? S.SheetView.TopLeftCellAddress.ColumnNumber : 1;
            set => S.SheetView.TopLeftCellAddress = S.Cell(ScrollRow, value).Address;
        }

        /// <summary>The cell Range.Activate made active, per sheet; it counts while it is inside the selection.</summary>
        internal readonly Dictionary<Worksheet, Range> ActiveCells = new Dictionary<Worksheet, Range>();

        internal X.Range ActiveCell
        {
            get
            {
                var selection = (Range)RangeSelection;
                if (ActiveCells.TryGetValue(Active, out var cell) && selection.AreaList.Any(a => a.Contains(cell.Row, cell.Column)))
                    return cell;
                var first = selection.AreaList[0];
                return new Range(selection.Sheet, new Area(first.R1, first.C1, first.R1, first.C1));
            }
        }
    }

    public sealed class Panes : X.Panes
    {
        private readonly Window _window;
        internal Panes(Window window) { _window = window; }
        public int Count => (_window.SplitRow > 0 ? 2 : 1) * (_window.SplitColumn > 0 ? 2 : 1);
        public X.Pane this[int Index] => Index >= 1 && Index <= Count ? new Pane(_window, Index) : throw Xl.BadIndex();
    }

    /// <summary>A pane of the window; the panes scroll together, from the sheet view's top-left cell.</summary>
    public sealed class Pane : X.Pane
    {
        private readonly Window _window;
        internal Pane(Window window, int index) { _window = window; Index = index; }
        public int Index { get; }
        public bool Activate() { _window.ActivePaneIndex = Index; return true; }
        /// <summary>
        /// Excel gives each pane of a split its own ScrollRow and ScrollColumn; here every pane
        /// reads and moves the same top-left cell.
        /// </summary>
        public int ScrollRow { get => _window.ScrollRow; set => _window.ScrollRow = value; }
        public int ScrollColumn { get => _window.ScrollColumn; set => _window.ScrollColumn = value; }
    }

    public sealed class CustomXMLParts : O.CustomXMLParts
    {
        private readonly Workbook _book;
        private readonly List<CustomXMLPart> _parts;
        internal CustomXMLParts(Workbook book, List<CustomXMLPart> parts) { _book = book; _parts = parts; }

        public O.CustomXMLPart Add(string XML = "", object SchemaCollection = null)
        {
            XDocument.Parse(XML); // Office refuses XML that is not well-formed
            var part = new CustomXMLPart(_book, XML);
            _book.Parts.Add(part);
            return part;
        }

        public O.CustomXMLParts SelectByNamespace(string NamespaceURI) =>
            new CustomXMLParts(_book, _parts.Where(p => XDocument.Parse(p.XML).Root?.Name.NamespaceName == NamespaceURI).ToList());

        public int Count => _parts.Count;
        public IEnumerator GetEnumerator() => _parts.ToList().GetEnumerator();
    }

    public sealed class CustomXMLPart : O.CustomXMLPart
    {
        private readonly Workbook _book;
        internal CustomXMLPart(Workbook book, string xml) { _book = book; XML = xml; }
        public string XML { get; }
        public void Delete() => _book.Parts.Remove(this);
    }
}
