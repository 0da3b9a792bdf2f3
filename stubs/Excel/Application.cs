// Stands in for Microsoft Excel (written over ClosedXML): the Application object, with Evaluate (references,
// names, tables, INDEX/OFFSET/INDIRECT and the range operators resolved to ranges; other expressions computed by ClosedXML's evaluator on the active
// sheet), Union/Intersect, International as an en-US Excel 16.0 answers, and the small objects hanging from
// it: AutoCorrect, WorksheetFunction and Office's LanguageSettings; the WorkbookOpen and WorkbookBeforeSave events.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using X = Microsoft.Office.Interop.Excel;
using O = Microsoft.Office.Core;

namespace ExcelStandIn
{
    public sealed partial class Application : X.Application
    {
        internal readonly List<Workbook> Books = new List<Workbook>();
        private Workbook _active;
        private int _newBooks;
        private readonly AutoCorrect _autoCorrect = new AutoCorrect();

        // ---- workbooks ----

        public X.Workbooks Workbooks => new Workbooks(this);
        public X.Workbook ActiveWorkbook => _active;
        public X.Window ActiveWindow => _active?.Window;
        public object ActiveSheet => _active?.Window.Active;
        public object Selection => _active?.Window.RangeSelection;



        internal void Activate(Workbook book) => _active = book;

        internal void Close(Workbook book)
        {
            Books.Remove(book);
            AddIns.Remove(book);
            if (_active == book) _active = Books.LastOrDefault();
        }

        /// <summary>A new workbook, Book1, Book2... with one sheet, as Excel 2013 and later make it.</summary>
        internal Workbook NewWorkbook()
        {
            var wb = new XLWorkbook();
            wb.AddWorksheet("Sheet1");
            return Add(new Workbook(this, wb, "Book" + ++_newBooks, null));
        }

        internal Workbook OpenWorkbook(string path)
        {
            path = Path.GetFullPath(path);
            if (IsAddInFile(path)) return OpenAddIn(path);
            var open = Books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null) { _active = open; return open; }
            var book = Add(new Workbook(this, new XLWorkbook(path), Path.GetFileName(path), path));
            if (EnableEvents) WorkbookOpen?.Invoke(book);
            return book;
        }

        private Workbook Add(Workbook book)
        {
            Books.Add(book);
            _active = book;
            return book;
        }

        // ---- evaluation ----

        public object this[object Name] => Evaluate(Name);

        /// <summary>A reference, name or table gives its Range; any other expression its value, errors as CVErr codes.</summary>
        public object Evaluate(object Name)
        {
            string text = Convert.ToString(Name, CultureInfo.InvariantCulture).Trim();
            if (text.StartsWith("=")) text = text.Substring(1);
            var sheet = _active?.Window.Active;
            var range = Resolve(text, _active, sheet) ?? ResolveReferenceExpression(text, _active, sheet);
            if (range != null) return range;
            if (sheet == null) return Xl.CVErr(XLError.NameNotRecognized);
            try
            {
                var v = sheet.S.Evaluate(text);
                switch (v.Type)
                {
                    case XLDataType.Blank: return 0.0;
                    case XLDataType.Boolean: return v.GetBoolean();
                    case XLDataType.Text: return v.GetText();
                    case XLDataType.Error: return Xl.CVErr(v.GetError());
                    default: return v.GetUnifiedNumber();
                }
            }
            catch
            {
                return Xl.CVErr(XLError.NameNotRecognized);
            }
        }

        private static readonly Regex Qualified = new Regex(@"^(?:'(?<q>(?:[^']|'')+)'|(?<q>[^'!]+))!(?<rest>.+)$");
        private static readonly Regex BookSheet = new Regex(@"^(?:.*\[(?<book>[^\]]+)\])?(?<sheet>.*)$");
        private static readonly Regex TableRef = new Regex(@"^(?<table>[A-Za-z_\\][\w.]*)(?:\[(?<spec>.*)\])?$");

        /// <summary>The range that a reference, a defined name or a table reference stands for, or null.</summary>
        internal Range Resolve(string text, Workbook book, Worksheet sheet)
        {
            var m = Qualified.Match(text);
            bool sheetGiven = false;
            if (m.Success)
            {
                var bs = BookSheet.Match(m.Groups["q"].Value.Replace("''", "'"));
                string bookName = bs.Groups["book"].Success ? bs.Groups["book"].Value : null, sheetName = bs.Groups["sheet"].Value;
                if (bookName != null)
                    book = Books.FirstOrDefault(b => string.Equals(b.Name, bookName, StringComparison.OrdinalIgnoreCase));
                sheet = book?.AllSheets().FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                if (sheet == null && bookName == null)
                {
                    // Book1.xlsx!Name: a workbook-level name of another open workbook
                    book = Books.FirstOrDefault(b => string.Equals(b.Name, sheetName, StringComparison.OrdinalIgnoreCase));
                    sheetName = "";
                }
                if (book == null || sheet == null && sheetName != "") return null;
                sheetGiven = sheet != null;
                text = m.Groups["rest"].Value;
            }
            if (book == null) return null;

            if (sheet != null)
            {
                var areas = new List<Area>();
                foreach (var part in text.Split(','))
                    if (Xl.TryParseArea(part, out var a)) areas.Add(a); else { areas = null; break; }
                if (areas != null) return new Range(sheet, areas.ToArray());
            }

            IXLDefinedName name = null;
            if (sheet != null && sheet.S.DefinedNames.TryGetValue(text, out var local)) name = local;
            else if (!sheetGiven && book.W.DefinedNames.TryGetValue(text, out var global)) name = global;
            if (name != null)
            {
                var ranges = name.Ranges.ToList();
                if (ranges.Count == 0) return null;
                var target = book.Wrap(ranges[0].Worksheet);
                return ranges.All(r => r.Worksheet == ranges[0].Worksheet) ? new Range(target, ranges.Select(r => Area.Of(r.RangeAddress)).ToArray()) : null;
            }

            var t = TableRef.Match(text);
            if (!t.Success || sheetGiven) return null;
            var table = book.AllSheets().SelectMany(s => s.S.Tables.Select(tb => (Sheet: s, Table: tb)))
                .FirstOrDefault(x => string.Equals(x.Table.Name, t.Groups["table"].Value, StringComparison.OrdinalIgnoreCase));
            if (table.Table == null) return null;
            var all = Area.Of(table.Table.RangeAddress);
            int top = all.R1 + (table.Table.ShowHeaderRow ? 1 : 0), bottom = all.R2 - (table.Table.ShowTotalsRow ? 1 : 0);
            string spec = t.Groups["spec"].Success ? t.Groups["spec"].Value.Trim('[', ']', ' ') : "#Data";
            switch (spec.ToLowerInvariant())
            {
                case "#all": return new Range(table.Sheet, all);
                case "#data": case "": return new Range(table.Sheet, new Area(top, all.C1, bottom, all.C2));
                case "#headers": return table.Table.ShowHeaderRow ? new Range(table.Sheet, new Area(all.R1, all.C1, all.R1, all.C2)) : null;
                case "#totals": return table.Table.ShowTotalsRow ? new Range(table.Sheet, new Area(all.R2, all.C1, all.R2, all.C2)) : null;
            }
            var field = table.Table.Fields.FirstOrDefault(f => string.Equals(f.Name, spec, StringComparison.OrdinalIgnoreCase));
            return field == null ? null : new Range(table.Sheet, new Area(top, all.C1 + field.Index, bottom, all.C1 + field.Index));
        }

        // ---- Union and Intersect ----

        private static IEnumerable<Range> Given(object[] args) => args.Where(a => !Xl.IsMissing(a)).Select(a => a as Range ?? throw Xl.Error());

        public X.Range Union(X.Range Arg1, X.Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null,
            object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null,
            object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null,
            object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null,
            object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var ranges = Given(new object[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15,
                Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 }).ToList();
            if (ranges.Count < 2 || ranges.Any(r => r.Sheet != ranges[0].Sheet)) throw Xl.Error("Method 'Union' of object '_Application' failed");
            return new Range(ranges[0].Sheet, ranges.SelectMany(r => r.AreaList).ToArray());
        }

        public X.Range Intersect(X.Range Arg1, X.Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null,
            object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null,
            object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null,
            object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null,
            object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var ranges = Given(new object[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15,
                Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 }).ToList();
            if (ranges.Count < 2 || ranges.Any(r => r.Sheet != ranges[0].Sheet)) throw Xl.Error("Method 'Intersect' of object '_Application' failed");
            IEnumerable<Area> areas = ranges[0].AreaList;
            foreach (var r in ranges.Skip(1))
                areas = areas.SelectMany(a => r.AreaList.Select(b => a.Intersect(b))).Where(a => a.HasValue).Select(a => a.Value).ToList();
            return areas.Any() ? new Range(ranges[0].Sheet, areas.ToArray()) : null;
        }

        // ---- settings ----

        /// <summary>Excel's main window handle: 0 until a host that shows a window sets it.</summary>
        public int Hwnd { get; set; }
        public string Version => "16.0";
        /// <summary>
        /// Build is fixed here, whereas Excel reports its installed build number.
        /// </summary>
        public int Build => 17928;
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool TransitionNavigKeys { get; set; }
        public X.XlCalculation Calculation { get; set; } = (X.XlCalculation)(-4105);
        public X.XlMousePointer Cursor { get; set; } = X.XlMousePointer.xlDefault;
        public X.XlReferenceStyle ReferenceStyle { get; set; } = X.XlReferenceStyle.xlA1;
        public X.AutoCorrect AutoCorrect => _autoCorrect;
        public X.WorksheetFunction WorksheetFunction => new WorksheetFunction();
        public O.LanguageSettings LanguageSettings => new LanguageSettings();

        /// <summary>The range last copied without a destination (Range.Copy), which PasteSpecial pastes.</summary>
        internal Range CopiedRange;

        /// <summary>The active window's active cell: the one last activated inside the selection, else the
        /// selection's first cell.</summary>
        public X.Range ActiveCell => _active?.Window.ActiveCell;

        /// <summary>There is no keyboard to send keys to.</summary>
        public void SendKeys(object Keys, object Wait = null) { }

        // en-US answers, by XlApplicationInternational value.
        private static readonly Dictionary<int, object> International = new Dictionary<int, object>
        {
            [1] = 1, [2] = 1, [3] = ".", [4] = ",", [5] = ",", [6] = "R", [7] = "C", [8] = "r", [9] = "c", [10] = "[", [11] = "]",
            [12] = "{", [13] = "}", [14] = ",", [15] = ";", [16] = "@", [17] = "/", [18] = ":", [19] = "y", [20] = "m", [21] = "d",
            [22] = "h", [23] = "m", [24] = "s", [25] = "$", [26] = "General", [27] = 2, [28] = 0, [29] = 2, [30] = 3, [31] = 3,
            [32] = 0, [33] = false, [34] = false, [35] = false, [36] = false, [37] = true, [38] = false, [39] = true, [40] = true,
            [41] = false, [42] = false, [43] = true, [44] = true, [45] = false,
        };

        public object get_International(object Index = null)
        {
            if (Xl.IsMissing(Index))
            {
                var all = Array.CreateInstance(typeof(object), new[] { International.Count }, new[] { 1 });
                foreach (var kv in International) all.SetValue(kv.Value, kv.Key);
                return all;
            }
            return International.TryGetValue(Convert.ToInt32(Index), out var v) ? v : null;
        }

        // ---- events ----

        public event X.AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event X.AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;

        /// <summary>WorkbookBeforeSave while events are enabled: true when a handler cancels the save.</summary>
        internal bool CancelSave(Workbook book, bool saveAsUI)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeSave?.Invoke(book, saveAsUI, ref cancel);
            return cancel;
        }
    }

    public sealed class AutoCorrect : X.AutoCorrect
    {
        public bool AutoFillFormulasInLists { get; set; } = true;
    }

    public sealed class WorksheetFunction : X.WorksheetFunction
    {
        /// <summary>Empty cells, and cells whose formula gives "", counted as COUNTBLANK does.</summary>
        public double CountBlank(X.Range Arg1)
        {
            var range = (Range)Arg1;
            long filled = range.ContentCells().Count(c => !(c.Value.IsBlank || c.HasFormula && c.Value.IsText && c.Value.GetText() == ""));
            return range.AreaList.Sum(a => a.Cells) - filled;
        }
    }

    /// <summary>An en-US Office: every language is English (United States), 1033.</summary>
    public sealed class LanguageSettings : O.LanguageSettings
    {
        /// <summary>
        /// Id is ignored and 1033 is always returned. Office answers with the language actually set
        /// for the requested Id, which can differ between Ids.
        /// </summary>
        public int get_LanguageID(O.MsoAppLanguageID Id) => 1033;
    }
}
