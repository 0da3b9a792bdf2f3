using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lormevia.Common {
    /// <summary>
    /// Refers to a name or a cell range in an Excel formula, optionally located in another book
    /// (possibly identified by a path) and in one or two sheets (3D reference).  It keeps the
    /// formula style, the name and the quoted location prefix that precedes the name.
    /// </summary>
    public readonly struct ExcelReference : IEquatable<ExcelReference> {
        private static readonly byte[] SheetQuoting;

        static ExcelReference() { // load sheet quoting rules from the embedded resource
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SheetQuoting") ?? throw new UnexpectedException("SheetQuoting resource not found")) {
                using (GZipStream zip = new GZipStream(stream, CompressionMode.Decompress)) {
                    // 16384 bytes at four characters per byte cover all 65536 char values, so
                    // CharNeedsQuotes never indexes past the end. If the resource is shorter, the
                    // remaining bytes stay zero and those characters count as needing quotes.
                    SheetQuoting = new byte[16384];
                    int read = 0, count;
                    // Read may return fewer bytes than asked, so the loop keeps reading until the
                    // buffer is full or the stream ends.
                    while (read < SheetQuoting.Length && (count = zip.Read(SheetQuoting, read, SheetQuoting.Length - read)) > 0)
                        read += count;
                }
            }
        }

        public string LocationPrefix { get; }
        public string? Path { get; }
        public string? Book { get; }
        public string? Sheet { get; }
        public string? Sheet2 { get; }
        public string? Name { get; }
        public FormulaStyle Style { get; }

        /// <summary>
        /// The default struct has a null Name, so Empty and any default value are empty. For those,
        /// the other parts are null rather than "".
        /// </summary>
        public bool IsEmpty => Name == null;
        /// <summary>
        /// Book is compared with "" and not with null. That is sound because every constructor path
        /// replaces null with "", and empty references are excluded first.
        /// </summary>
        public bool IsExternal => !IsEmpty && Book != "";
        public bool IsInterSheet(ISheetContext? context = null)
            => !IsEmpty && (Sheet2 != "" || (Sheet != "" && Sheet != context?.SheetName));
        public bool IsLocal(ISheetContext? context = null)
            => !IsEmpty && Sheet2 == "" && (Sheet == "" || Sheet == context?.SheetName);
        public bool Is3D => !IsEmpty && Sheet2 != "";
        public bool IncludesLocation => !IsEmpty && LocationPrefix != "";
        public string Formula => !IsEmpty ? LocationPrefix + Name : "";
        public override string ToString() => Formula;

        public bool IsValidGridReference(ISheetContext context, out GridReference gridReference) {
            gridReference = default;
            if (IsEmpty || Name == "")
                return false;
            // A #REF! error name counts as valid and leaves gridReference at its default. Any
            // other name must parse as a grid reference.
            if (
                !(Name.StartsWith("#") && CVErrHelpers.FromString(Name, Style.Locale) == CVErr.Ref) // #REF! is accepted as is
                && !(gridReference = new GridReference(Name, Style)).IsValid
            ) return false;
            // a 3D reference needs an existing worksheet
            return Sheet2 == "" || context.GetWorksheet(Book, Sheet) != null;
        }

        public static ExcelReference Empty => default;

        //---------------------------------------------- construction

        /// <summary>
        /// Use FromParts method, which allows for named parameters and does essential validity checks.
        /// </summary>
        private ExcelReference(FormulaStyle style, string name, IBookContext context,
        string book, string sheet, string sheet2, string path) {
            Style = style;
            Name = name;
            Book = book;
            Sheet = sheet;
            Sheet2 = sheet2;
            Path = path;
            LocationPrefix = RebuildLocation(style, path, book, sheet, sheet2, context);
        }

        /// <summary>
        /// Parses a reference such as <c>'path\[Book.xlsx]Sheet1:Sheet3'!Name</c> into its parts and
        /// keeps the original location prefix.  The context tells a book given without brackets
        /// (<c>Book!Name</c>) from a sheet.
        /// </summary>
        public ExcelReference(string formula, FormulaStyle style, IBookContext? context = null) {
            if (formula?.StartsWith("=") == true)
                formula = formula.Substring(1);
            if (string.IsNullOrWhiteSpace(formula))
                throw new UnexpectedException("Cannot construct an excel reference from an empty formula");
            Style = style;
            // An error literal is kept whole as Name.
            int iName = CVErrHelpers.FromString(formula!, style.Locale) != CVErr.None ? -1 : ParsingHelpers.FindCharacter(formula!, '!', 0, style.Locale);
            Name = formula!.Substring(iName + 1);
            LocationPrefix = Path = Book = Sheet = Sheet2 = "";
            if (iName < 0)
                return;
            LocationPrefix = formula.Substring(0, iName + 1);
            string location = LocationPrefix.Substring(0, LocationPrefix.Length - 1);
            if (location.Length > 1 && location.StartsWith("'") && location.EndsWith("'"))
                location = location.Substring(1, location.Length - 2).Replace("''", "'");
            // Scanned from the end: "dir\[Book.xlsx]Sheet1:Sheet3" gives Sheet2 "Sheet3", Sheet
            // "Sheet1", Book "Book.xlsx" and Path "dir\"; the scan stops at '[' or a slash, so a
            // drive letter's colon is never taken for a 3D separator.
            int end = location.Length;
            for (int i = location.Length - 1; i >= 0; i--) {
                char c = location[i];
                if (c == ':') {
                    Sheet2 = location.Substring(i + 1, end - i - 1);
                    end = i;
                } else if (c == ']') {
                    Sheet = location.Substring(i + 1, end - i - 1);
                    end = i;
                } else if (c == '[') {
                    Book = location.Substring(i + 1, end - i - 1);
                    Path = location.Substring(0, i);
                    break;
                } else if (c == '\\' || c == '/') {
                    Path = location.Substring(0, i + 1);
                    Book = location.Substring(i + 1, end - i - 1);
                    break;
                }
            }
            if (Sheet == "" && Book == "")
                Sheet = location.Substring(0, end);
            // A book's name given without brackets, as in Book!Name
            if (Book == "" && Sheet2 == "" && context != null && context.GetWorksheet("", Sheet) == null && context.GetWorkbook(Sheet) != null) {
                Book = Sheet;
                Sheet = "";
            }
        }

        private ExcelReference( // just used in chaining methods without evaluation demands
            FormulaStyle style, string name, string book, string sheet, string sheet2, string path, string prefix) {
            Style = style; Name = name; Book = book; Sheet = sheet; Sheet2 = sheet2; Path = path;
            LocationPrefix = prefix;
        }

        private static bool LooksLikeR1C1(string name, FormulaStyle style) {
            ExcelLocale ll = style.Locale;
            string pattern = $"^({ll.RowLetter}|{ll.ColumnLetter}|{ll.RowLetter}{ll.ColumnLetter})(([1-9]\\d*)([\\w\\.]*))?$";
            Match m = Regex.Match(name, pattern, RegexOptions.IgnoreCase);
            if (!m.Success) // Group 1: R, C or RC; Group 3: number; Group 4: extra after number
                return false;
            if (m.Groups[2].Value == "") // just "R", "C" or "RC"
                return true;
            // In A1 style a dot after the number makes the name something other than an R1C1
            // reference, so it needs no quotes on that account.
            if (style.IsA1 && m.Groups[4].Value.StartsWith("."))
                return false;
            if (!int.TryParse(m.Groups[3].Value, NumberStyles.None, ll.Culture, out int val))
                return false;
            // The letter that ends group 1 picks the limit. "C" and "RC" compare against the sheet
            // width and "R" against the height, so a sheet named "C" followed by a number above
            // the column count is not taken for a reference.
            int limit = m.Groups[1].Value.EndsWith(ll[LocalePart.ColumnLetter], StringComparison.OrdinalIgnoreCase) ? GridReference.MaxSheet.Width : GridReference.MaxSheet.Height;
            return val <= limit;
        }

        private static bool BeginsLikeR1C1(string name, FormulaStyle style) {
            if (
                name.StartsWith("R", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                || (
                    style.Locale.RowLetter != 'R'
                    && name.StartsWith(style.Locale.RowLetter.ToString(), StringComparison.OrdinalIgnoreCase)
                )
                || (
                    style.Locale.ColumnLetter != 'C'
                    && name.StartsWith(style.Locale.ColumnLetter.ToString(), StringComparison.OrdinalIgnoreCase)
                )
            )
                return true;
            return false;
        }

        internal static bool CharNeedsQuotes(char c, bool isFirst) {
            if (c > 0xffff)
                return isFirst;

            // Otherwise, a simple bit-mask lookup with two bits per character
            return ((SheetQuoting[c >> 2] >> ((c & 3) << 1)) & (isFirst ? 1 : 2)) == 0;
        }

        private static bool QuoteSheet(FormulaStyle style, string book, string sheet, IBookContext context) {
            if (sheet == "")
                return false;
            for (int i = 0; i < sheet.Length; i++) {
                if (CharNeedsQuotes(sheet[i], i == 0))
                    return true;
            }
            // Once a book is given, the sheet follows a bracketed book name and cannot be misread
            // as a reference, so only the character checks apply.
            if (book != "")
                return false;

            // names that could be read as R1C1 references need quotes
            if (
                (LooksLikeR1C1(sheet, new FormulaStyle(style.IsR1C1, false)))
                ||
                (
                    !(style.Locale.RowLetter == 'R' && style.Locale.ColumnLetter == 'C')
                    && LooksLikeR1C1(sheet, style)
                )
            )
                return true;

            // so do valid A1-refs like "D5" or "AF12"
            if (style.IsA1
            && new GridReference(sheet.ToUpper(style.Locale.Culture), style).IsValid)
                return true;

            // otherwise it must be a named table we need to test existence of
            return (context != null)
                && (BeginsLikeR1C1(sheet, style) || sheet.Contains('.'))
                && context.GetExcelTable(book, sheet) != null
                ;
        }

        /// <summary>
        /// Build the location prefix from the path, book and sheets: the book is put between brackets when a sheet
        /// follows, a second sheet is joined with a colon, and the whole is put between single quotes (doubling any
        /// quotes inside) when the path, book or sheets require it.  The prefix ends with an exclamation mark.
        /// </summary>
        private static string RebuildLocation(FormulaStyle style, string path, string book, string sheet, string sheet2, IBookContext? context) {
            // Local references carry no prefix, so Formula is then the bare name.
            if (book == "" && sheet == "") // nothing to return
                return "";

            System.Text.StringBuilder? sb = new();
            if (book != "") {
                sb.Append(path);
                // A book without a sheet is written as is, without brackets, for example
                // Book1.xlsx!Name.
                if (sheet == "") {
                    sb.Append(book);
                } else {
                    sb.Append('[');
                    sb.Append(book);
                    sb.Append(']');
                }
            }
            if (sheet != "") {
                sb.Append(sheet);
                if (sheet2 != "") {
                    sb.Append(':');
                    sb.Append(sheet2);
                }
            }

            // Any path forces quotes. A book name with characters other than word characters and
            // dots does too, as does either sheet needing them.
            if (
                path != ""
                || (book != "" && Regex.IsMatch(book, @"[^\w\.]")) // roll a check against contents of any book name
                || QuoteSheet(style, book, sheet, context!)
                || QuoteSheet(style, book, sheet2, context!)
                ) {
                // Embedded single quotes are doubled before the wrapping quotes are added. For
                // example, Bob's becomes 'Bob''s'!.
                sb = sb.Replace("'", "''");
                sb.Insert(0, '\'');
                sb.Append('\'');
            }
            sb.Append('!');
            return sb.ToString();
        }

        /// <summary>
        /// Build an ExcelReference to a name with its location's book, sheet and possible second sheet,
        /// with defaults to ensure that missing parts are zero length strings.
        /// The 'context' is used to decide whether sheet names that match Excel tables need quotes.
        /// </summary>
        public static ExcelReference FromParts(FormulaStyle style, string name, IBookContext context,
        string? book = null, string? sheet = null, string? sheet2 = null, string? path = null) {
            // A name is required because a null Name is what marks a reference as empty.
            if (string.IsNullOrEmpty(name))
                throw new UnexpectedException("Cannot assign an empty name to Excel reference.");
            return new ExcelReference(style, name, context, book ?? "", sheet ?? "", sheet2 ?? "", path ?? "");
            // this is the full constructor, which rebuilds the location prefix
        }

        public ExcelReference ChangeLocation(IBookContext context,
        string? newBook = null, string? newSheet = null, string? newSheet2 = null, string? newPath = null) {
            if (IsEmpty)
                throw new UnexpectedException("Cannot change an empty reference");
            // a new sheet clears the second sheet, a new book clears the path, unless they are given too
            return new ExcelReference(Style, Name!, context, newBook ?? Book!, newSheet ?? Sheet!, newSheet2 ?? (newSheet == null ? Sheet2 : ""), newPath ?? (newBook == null ? Path : ""));
        }

        public ExcelReference ChangeStyle(FormulaStyle newStyle, Point relativeTo = default, IBookContext? context = null)
        {
            // An equal style leaves nothing to translate. An empty reference is returned as is.
            if (newStyle == Style || IsEmpty)
                return this;

            string name = Name!;
            // error names are translated into the new locale, grid references into the new notation
            if (name.StartsWith("#") && CVErrHelpers.FromString(name, Style.Locale, out LocalePart err) != CVErr.None)
                name = newStyle.Locale[err];
            else if (new GridReference(Name!, Style, relativeTo) is GridReference gr && gr.IsValid)
                name = gr.ToName(newStyle, relativeTo);

            return new ExcelReference(newStyle, name, context, Book!, Sheet!, Sheet2!, Path!);
        }

        public ExcelReference ChangeName(string newName) {
            if (IsEmpty)
                throw new UnexpectedException("Cannot change an empty reference");
            if (string.IsNullOrEmpty(newName))
                throw new UnexpectedException("Cannot assign an empty name to Excel reference.");
            // The location parts are unchanged, so the existing prefix is reused instead of being
            // rebuilt.
            return new ExcelReference(Style, newName, Book!, Sheet!, Sheet2!, Path!, LocationPrefix); // spare a rebuild
        }

        public ExcelReference ChangeRelation(Point relativeTo, GridRelation newRelation, GridRelation? newSecondRelation = null) {
            if (IsEmpty || Name!.StartsWith("#")) // #'s stand for CVErrs, e.g. #NAME?, #REF!
                return this;

            GridReference gridReference = new(Name!, Style, relativeTo);
            GridReference changed = gridReference.ChangeRelation(relativeTo, newRelation, newSecondRelation);
            // An invalid result, or one equal to the current grid reference, returns the reference
            // unchanged.
            if (!changed.IsValid || changed == gridReference)
                return this;
            string newName = changed.ToName(Style, relativeTo);
            // Only the name differs, so the prefix stays as it is.
            return ChangeName(newName); // keeps the location prefix, since the location didn't change
        }

        //---------------------------------------------- system overrides: equality and hash overrides

        public override bool Equals(object? obj) => obj is ExcelReference && ((ExcelReference)obj).Equals(this);

        /// <summary>
        /// Equality compares the built prefix, the name and the style, not the separate parts. Two
        /// references whose parts differ but produce the same prefix are therefore equal.
        /// </summary>
        public bool Equals(ExcelReference o) => LocationPrefix == o.LocationPrefix && Name == o.Name && Style == o.Style;

        /// <summary>
        /// The hash combines the same three fields as Equals, so equal references hash alike.
        /// </summary>
        public override int GetHashCode() => unchecked((((1337813156 * -1521134295) + EqualityComparer<string?>.Default.GetHashCode(LocationPrefix)) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(Name)) * -1521134295 + EqualityComparer<FormulaStyle>.Default.GetHashCode(Style));
        
        public static bool operator ==(in ExcelReference a, in ExcelReference b) => a.Equals(b);

        public static bool operator !=(in ExcelReference a, in ExcelReference b) => !a.Equals(b);
    }
}
