/*
 * Resolves workbooks, worksheets, defined names and table sheets through Excel interop for the
 * reference parser, on top of the sheet context's own book and sheet. Each lookup stores its
 * result per context instance, null results included, so repeated references reach Excel only
 * once. GetSheet depends on GetBook, and GetDefinedName depends on both: it tries a sheet-level
 * name first and falls back to a book-level one. Nothing here clears the caches, so answers
 * reflect Excel's state at the first lookup.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    /// <summary>
    /// A fake sheet context for parsing out A1 reference syntax. It provides the parser with overrides to access
    /// Excel COM objects used to resolve ambigious Excel references
    /// </summary>
    class ParsingContext : SheetContext, IParsingContext
    {
        public ParsingContext(Excel.Worksheet worksheet) : base (worksheet)
        {}

        private Dictionary<string, Excel.Workbook> _bookCache = new Dictionary<string, Excel.Workbook>();
        private Dictionary<(string, string), Excel.Worksheet> _sheetCache = new Dictionary<(string, string), Excel.Worksheet>();
        private Dictionary<(string, string, string), string> _nameCache = new Dictionary<(string, string, string), string>();
        private Dictionary<string, string> _tableSheets = new Dictionary<string, string>();

        public Excel.Workbook GetBook(string book)
        {
            // Null, empty or the context's own book name resolve to the context's workbook without
            // touching the cache.
            if (string.IsNullOrEmpty(book) || book == BookName)
                return Book;
            if (!_bookCache.ContainsKey(book))
            {
                // Whatever ExcelBook.Get returns, null included, is cached, so a failed book
                // lookup is not retried.
                var wb = ExcelBook.Get(book);
                _bookCache.Add(book, wb);
            }
            return _bookCache[book];
        }

        public Excel.Worksheet GetSheet(string book, string sheet)
        {
            // Normalising null and the own book name to "" makes those forms share one cache key.
            if (book == null || book == BookName)
                book = "";
            // An empty sheet in another book yields null because no default sheet is chosen there,
            // while the own sheet of the own book returns the context sheet.
            if (string.IsNullOrEmpty(sheet) || (sheet == SheetName && book == ""))
                return book == "" ? Sheet : null;
            var pair = (book, sheet);
            if (!_sheetCache.ContainsKey(pair))
            {
                var wb = GetBook(book);
                _sheetCache.Add(pair, ExcelBook.GetWorksheet(wb, sheet));
            }
            return _sheetCache[pair];
        }

        public string GetDefinedName(in ExcelReference r)
        {
            if (r.IsEmpty)
                throw new Common.UnexpectedException("Empty Excel reference was provided");
            // An empty but non-null name returns null without creating a cache entry.
            if (r.Name == "")
                return null;
            string book = r.Book == BookName ? "" : r.Book;
            // An explicit sheet other than the active book's active sheet is looked up by name; otherwise "" stands for the
            // active sheet of the active book, and null, for another book with no sheet, skips the
            // sheet-level lookup.
            string wsNameOrNull = r.Sheet != "" && (r.Sheet != SheetName || book != "") ? r.Sheet : book == "" ? "" : null;
            string wsName = wsNameOrNull;
            // The key keeps a null sheet part for other-book lookups, so these stay apart from
            // sheet-level entries of the same name.
            var pair = (book, wsName, r.Name);
            if (!_nameCache.ContainsKey(pair))
            {
                Excel.Name name = null;
                if (wsName != null)
                {
                    // Any exception from the sheet-level lookup counts as not found, letting the
                    // book-level fallback run.
                    try
                    {
                        name = GetSheet(book, wsName)?.Names.Item(r.Name);
                    }
                    catch { }
                }
                Excel.Workbook wb;
                if (name == null)
                {
                    wb = GetBook(book);
                    if (wb != null)
                    {
                        try
                        {
                            name = wb.Names.Item(r.Name);
                        } catch { }
                        if (name != null && !(name.Parent is Excel.Workbook))
                        {
                            name = null;
                            foreach (Excel.Name wbn in wb.Names)  // Names.Item may return a sheet-level name, so the book-level name is searched for explicitly
                                if (wbn.Name == r.Name && wbn.Parent is Excel.Workbook)
                                {
                                    name = wbn;
                                    break;
                                }
                        }
                    }
                }
                // Stores RefersTo text such as "=Sheet1!$A$1", or null when nothing matched, so
                // misses are cached as well.
                _nameCache.Add(pair, name?.RefersTo as string);
            }
            return _nameCache[pair];
        }

        public string GetTableSheet(ExcelReference r)
        {
            // Strips a structured-reference suffix: "Table1[Col]" becomes "Table1"; because bi
            // must be above zero, a name starting with '[' is kept whole.
            var bi = r.Name.IndexOf('[');
            if (bi > 0)
                r = r.ChangeName(r.Name.Substring(0, bi));
            // Keying by the full formula keeps identically named tables in different books or
            // sheets apart.
            string formula = r.Formula;
            if (!_tableSheets.ContainsKey(formula))
            {
                Excel.Range range = null;
                try
                {
                    // A failed lookup leaves range null, so null is cached for this formula.
                    range = App.ExcelApp[formula];
                } catch { }
                _tableSheets.Add(formula, range?.Worksheet.Name);
            }
            return _tableSheets[formula];
        }
        string IParsingContext.GetDefinedName (in ExcelReference r) => GetDefinedName(r);
    }
}
