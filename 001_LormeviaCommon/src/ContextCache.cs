/*
 * Lazily caches Excel objects looked up while working over one workbook and one sheet, so repeated
 * name lookups avoid further calls into Excel. BookContext holds the workbook name and caches
 * other workbooks, worksheets and tables by name. SheetContext adds the sheet name, sheet size,
 * used rectangle and defined-name formulas. A reused context must be cleared with Reset between
 * runs. SheetContextCache keeps one context per sheet id and builds a SheetContext on demand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common {
    public class BookContext : IBookContext {
        public Workbook Workbook { get; }
        public nint BookId { get; }

        /// <summary>
        /// Takes the workbook as the parent of the range's worksheet.
        /// </summary>
        public BookContext(FastRange range) {
            BookId = range.BookId;
            Workbook = (Workbook)range.Worksheet.Parent;
        }

        public BookContext(Workbook workbook) {
            Workbook = workbook;
            BookId = ExcelBook.GetId(workbook);
        }

        // when cache is reused (e.g. in Document model), this method 
        // must be called before the next document gen call
        public virtual void Reset() {
            _bookName = null;
            _bookCache = null;
            _sheetCache = null;
            _tableCache = null;
        }

        public string BookName {
            get {
                if (_bookName == null) {
                    _bookName = Workbook.Name;
                }
                return _bookName;
            }
        }
        private string _bookName;

        public Workbook GetWorkbook(string book) {
            // An empty book name means the context workbook, the same as its own name.
            if (book == "" || book == BookName) {
                return Workbook;
            }

            if (_bookCache == null) {
                _bookCache = new Dictionary<string, Workbook>();
            }
            if (!_bookCache.TryGetValue(book, out Workbook workbook)) {
                // Whatever ExcelBook.Get returns, null included, is stored, so a missing workbook
                // is looked up only once until Reset.
                workbook = ExcelBook.Get(book);
                _bookCache.Add(book, workbook);
            }
            return workbook;
        }
        private Dictionary<string, Workbook> _bookCache;

        public virtual Worksheet GetWorksheet(string book, string sheet) {
            if (sheet == "") {
                throw new UnexpectedException("Sheet name must be provided");
            }

            // The own book name becomes "" so both spellings share one cache entry:
            // ("Book1.xlsx","Data") and ("","Data") both map to ("","Data").
            if (book == BookName) {
                book = "";
            }
            var key = (book, sheet);
            if (_sheetCache == null) {
                _sheetCache = new Dictionary<(string book, string sheet), Worksheet>();
            }
            if (!_sheetCache.TryGetValue(key, out Worksheet worksheet)) {
                // A missing workbook or sheet leaves null, which is cached as well.
                worksheet = GetWorkbook(book)?.GetWorksheet(sheet);
                _sheetCache.Add(key, worksheet);
            }
            return worksheet;
        }
        private Dictionary<(string book, string sheet), Worksheet> _sheetCache;

        public ListObject GetExcelTable(string book, string table) {
            if (table == null) {
                return null;
            }

            // Strips a structured-reference suffix, e.g. "Sales[Amount]" becomes "Sales"; a "[" at
            // the start is left in place and rejected by the pattern below.
            int p = table.IndexOf('[');
            if (p > 0) {
                table = table.Substring(0, p);
            }
            // Rejects text that cannot be a table name: text that is empty, starts with a digit,
            // or holds anything other than word characters and dots, e.g. "Sales Data".
            if (table == "" || Char.IsDigit(table[0]) || Regex.IsMatch(table, @"[^\w\.]"))
                return null;

            if (_tableCache == null) {
                _tableCache = new Dictionary<(string, string), ListObject>();
            }
            string bookName = string.IsNullOrEmpty(book) || book == BookName ? "" : book;
            var key = (bookName, table);
            if (!_tableCache.TryGetValue(key, out ListObject lo)) {
                // The table is resolved by evaluating its reference through the application,
                // scoped to the requested workbook name, or the context workbook name when none is given.
                string tableRef = ExcelReference.FromParts(FormulaStyle.InvariantA1, table, null, bookName == "" ? BookName : bookName, null).Formula;
                try {
                    lo = App.ExcelApp[tableRef]?.ListObject;
                } catch { }

                // The resolved range may belong to a different table than the one requested, so a
                // table is kept only when its name matches, ignoring case.
                if (lo != null && !lo.Name.Equals(table, StringComparison.OrdinalIgnoreCase)) {
                    lo = null;
                }
                _tableCache.Add(key, lo);
            }
            return lo;
        }
        private Dictionary<(string, string), ListObject> _tableCache;
    }

    // Interface provides context available to sheets in a new document model
    // There is virtual sheet and virtual workbook, and constants section - implemented by derivatives
    public class SheetContext : BookContext, ISheetContext {
        public nint SheetId { get; }
        public Worksheet Worksheet { get; }

        public SheetContext(FastRange range) : base(range) {
            SheetId = range.SheetId;
            Worksheet = range.Worksheet;
        }

        // when cache is reused (e.g. in Document model), this method 
        // must be called before the next document gen call
        public override void Reset() {
            _sheetName = null;
            _usedRectangle = Rectangle.Empty;
            _nameCache = null;
            base.Reset();
        }

        public string SheetName {
            get {
                if (_sheetName == null) {
                    _sheetName = Worksheet.Name;
                }
                return _sheetName;
            }
        }
        private string _sheetName;

        public Size SheetSize {
            get {
                // A zero size counts as not yet read and is fetched again on the next access.
                if (_sheetSize.IsEmpty) {
                    _sheetSize = Worksheet.GetSize();
                }
                return _sheetSize;
            }
        }
        private Size _sheetSize;

        /// <summary>
        /// The rectangle starts at (1, 1) and spans the cached sheet size.
        /// </summary>
        public Rectangle EntireSheetRectangle => new Rectangle(new Point(1, 1), SheetSize);

        public Rectangle UsedRectangle {
            get {
                if (_usedRectangle.IsEmpty) {
                    _usedRectangle = Worksheet.UsedRectangle();
                }
                return _usedRectangle;
            }
        }
        private Rectangle _usedRectangle;

        public override Worksheet GetWorksheet(string book, string sheet) {
            // The context's own sheet is returned directly without touching the cache. An empty
            // sheet name with another book falls through to the base method, which throws.
            if ((book == "" || book == BookName) && (sheet == "" || sheet == SheetName)) {
                return Worksheet;
            }

            return base.GetWorksheet(book, sheet);
        }

        public string GetDefinedName(in ExcelReference r) {
            if (r.IsEmpty) {
                throw new UnexpectedException("Empty Excel reference was provided");
            }
            if (r.Name == "") {
                return null;
            }

            // Normalizes the key: the own book becomes ""; inside the own book, the own sheet
            // becomes ""; in another book an empty sheet becomes null, meaning only workbook-level
            // names are searched.
            string book = r.Book == BookName ? "" : r.Book;
            string sheet = book == "" ? (r.Sheet == SheetName ? "" : r.Sheet) : (r.Sheet == "" ? null : r.Sheet);

            var key = (book, sheet, r.Name);
            if (_nameCache == null) {
                _nameCache = new Dictionary<(string, string, string), string>();
            }
            if (!_nameCache.ContainsKey(key)) {
                Name n = null;
                // A sheet-scoped name is tried first; when the sheet is "" in the own book,
                // GetWorksheet returns this context's worksheet.
                if (sheet != null) {
                    try {
                        n = GetWorksheet(book, sheet)?.Names.Item(r.Name);
                    } catch {
                        // just dig deeper
                    }
                }
                if (n == null) {
                    Workbook wb = GetWorkbook(book);
                    if (wb != null) {
                        try {
                            n = wb.Names.Item(r.Name);
                        } catch {
                            // just dig deeper
                        }
                        // Names.Item can return a sheet-scoped name, so the workbook's names are
                        // scanned for a workbook-scoped one with the same name.
                        if (n != null && !(n.Parent is Workbook)) {
                            // if not a workbook scoped name, see if there is one with the same name
                            n = null;
                            foreach (Name name in wb.Names) {
                                if (name.Name == r.Name && name.Parent is Workbook) {
                                    n = name; break;
                                }
                            }
                        }
                    }
                }
                // Picks the RefersTo variant that matches the reference's style so the returned
                // text can be read in that style; a missing name yields null, which is cached.
                string defName = n == null ? null
                    : r.Style.IsA1 && r.Style.IsInvariant ? n.RefersTo as string
                    : r.Style.IsA1 && r.Style.IsLocal ? n.RefersToLocal as string
                    : r.Style.IsR1C1 && r.Style.IsInvariant ? n.RefersToR1C1 as string
                    : n.RefersToR1C1Local;
                _nameCache.Add(key, defName);
            }
            return _nameCache[key];
        }
        private Dictionary<(string, string, string), string> _nameCache;

        /// <summary>
        /// Interface calls go through the same cache.
        /// </summary>
        string ISheetContext.GetDefinedName(in ExcelReference r) => GetDefinedName(in r);
    }

    // Use this object to cache sheets, e.g. for tracer
    public class SheetContextCache {
        /// <summary>
        /// Contexts are keyed by SheetId; a later context with the same id replaces an earlier one.
        /// </summary>
        public SheetContextCache(params ISheetContext[] contexts) {
            foreach (var context in contexts) {
                _cache[context.SheetId] = context;
            }
        }

        // Returns a context for the FastRange worksheet. Constructs if not present in cache.
        public ISheetContext GetContext(FastRange range) {
            // A miss builds a SheetContext for the range's sheet and keeps it for later calls.
            if (!_cache.TryGetValue(range.SheetId, out ISheetContext context)) {
                context = new SheetContext(range);
                _cache.Add(range.SheetId, context);
            }
            return context;
        }

        private readonly Dictionary<nint, ISheetContext> _cache = new();
    }
}
