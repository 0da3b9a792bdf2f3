// Stands in for Microsoft Excel (written over ClosedXML): shared helpers — areas, A1 addresses, Excel's
// error codes, colours as Excel gives them, and cell values/formulas converted the way Excel's object
// model presents them (numbers as double, dates as DateTime for Value, errors as Int32 CVErr codes).

using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ExcelStandIn
{
    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    internal readonly struct Area : IEquatable<Area>
    {
        public readonly int R1, C1, R2, C2;
        public Area(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long Cells => (long)Rows * Cols;
        public bool FullRows => C1 == 1 && C2 == Xl.MaxCol;
        public bool FullCols => R1 == 1 && R2 == Xl.MaxRow;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public Area? Intersect(Area o) =>
            Math.Max(R1, o.R1) <= Math.Min(R2, o.R2) && Math.Max(C1, o.C1) <= Math.Min(C2, o.C2)
                ? new Area(Math.Max(R1, o.R1), Math.Max(C1, o.C1), Math.Min(R2, o.R2), Math.Min(C2, o.C2)) : (Area?)null;
        public bool Equals(Area o) => R1 == o.R1 && C1 == o.C1 && R2 == o.R2 && C2 == o.C2;
        public override bool Equals(object o) => o is Area a && Equals(a);
        public override int GetHashCode() => ((R1 * 31 + C1) * 31 + R2) * 31 + C2;
        public static Area Of(IXLRangeAddress a) => new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
    }

    internal static class Xl
    {
        public const int MaxRow = 1048576, MaxCol = 16384;
        public static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        /// <summary>Excel's "Application-defined or object-defined error" (0x800A03EC).</summary>
        public static COMException Error(string message = "Application-defined or object-defined error.") =>
            new COMException(message, unchecked((int)0x800A03EC));

        public static COMException BadIndex() => new COMException("Invalid index.", unchecked((int)0x8002000B));

        public static bool IsMissing(object o) => o == null || o is System.Reflection.Missing;

        public static string ColumnName(int column)
        {
            var s = "";
            for (; column > 0; column = (column - 1) / 26)
                s = (char)('A' + (column - 1) % 26) + s;
            return s;
        }

        public static int ColumnNumber(string letters) =>
            letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        private static readonly Regex A1Part = new Regex(
            @"^\$?(?<c1>[A-Za-z]{1,3})?\$?(?<r1>\d{1,7})?(:\$?(?<c2>[A-Za-z]{1,3})?\$?(?<r2>\d{1,7})?)?$");

        /// <summary>Parses one A1 area: A1, $A$1:B2, A:C, 3:5.</summary>
        public static bool TryParseArea(string text, out Area area)
        {
            area = default;
            var m = A1Part.Match(text.Trim());
            if (!m.Success) return false;
            string c1 = m.Groups["c1"].Value, r1 = m.Groups["r1"].Value, c2 = m.Groups["c2"].Value, r2 = m.Groups["r2"].Value;
            bool range = m.Groups[1].Success;
            if (!range && (c1 == "" || r1 == "")) return false;
            if (range && ((c1 == "") != (c2 == "") || (r1 == "") != (r2 == "") || c1 == "" && r1 == "")) return false;
            int ci1 = c1 == "" ? 1 : ColumnNumber(c1), ci2 = !range ? ci1 : c2 == "" ? MaxCol : ColumnNumber(c2);
            int ri1 = r1 == "" ? 1 : int.Parse(r1), ri2 = !range ? ri1 : r2 == "" ? MaxRow : int.Parse(r2);
            if (ci1 < 1 || ci2 > MaxCol || ci1 > MaxCol || ri1 < 1 || ri1 > MaxRow || ri2 < 1 || ri2 > MaxRow) return false;
            area = new Area(ri1, ci1, ri2, ci2);
            return true;
        }

        /// <summary>A sheet (or [book]sheet) prefix, quoted as Excel quotes it.</summary>
        public static string Prefix(string sheet, string book = null)
        {
            string name = (book == null ? "" : "[" + book + "]") + sheet;
            bool plain = Regex.IsMatch(sheet, @"^[A-Za-z_\u00C0-\uFFFF][\w.\u00C0-\uFFFF]*$")
                         && !Regex.IsMatch(sheet, @"^([A-Za-z]{1,3}\d+|[Rr]\d*([Cc]\d*)?|[Cc]\d*)$")
                         && (book == null || Regex.IsMatch(book, @"^[\w.\u00C0-\uFFFF]+$"));
            return plain ? name + "!" : "'" + name.Replace("'", "''") + "'!";
        }

        // ---- errors ----
        private static readonly (XLError Error, int Code, string Text)[] Errors =
        {
            (XLError.NullValue, 2000, "#NULL!"), (XLError.DivisionByZero, 2007, "#DIV/0!"),
            (XLError.IncompatibleValue, 2015, "#VALUE!"), (XLError.CellReference, 2023, "#REF!"),
            (XLError.NameNotRecognized, 2029, "#NAME?"), (XLError.NumberInvalid, 2036, "#NUM!"),
            (XLError.NoValueAvailable, 2042, "#N/A"),
        };

        /// <summary>The Int32 that .NET gives for Excel's CVErr: 0x800A0000 + xlErr code.</summary>
        public static int CVErr(XLError e) => unchecked((int)0x800A0000) + Errors.First(x => x.Error == e).Code;
        public static string ErrorText(XLError e) => Errors.First(x => x.Error == e).Text;
        public static XLError? ErrorFromText(string s) => Errors.Where(x => x.Text == s.ToUpperInvariant()).Select(x => (XLError?)x.Error).FirstOrDefault();
        public static XLError ErrorFromCVErr(int code) => Errors.Where(x => unchecked((int)0x800A0000) + x.Code == code || x.Code == code).Select(x => x.Error).DefaultIfEmpty(XLError.IncompatibleValue).First();

        // ---- number formats ----
        private static readonly string[] BuiltIn = new string[50];
        static Xl()
        {
            string[] f = { "General", "0", "0.00", "#,##0", "#,##0.00", "\"$\"#,##0_);(\"$\"#,##0)", "\"$\"#,##0_);[Red](\"$\"#,##0)",
                "\"$\"#,##0.00_);(\"$\"#,##0.00)", "\"$\"#,##0.00_);[Red](\"$\"#,##0.00)", "0%", "0.00%", "0.00E+00", "# ?/?", "# ??/??",
                "m/d/yyyy", "d-mmm-yy", "d-mmm", "mmm-yy", "h:mm AM/PM", "h:mm:ss AM/PM", "h:mm", "h:mm:ss", "m/d/yyyy h:mm" };
            f.CopyTo(BuiltIn, 0);
            BuiltIn[37] = "#,##0_);(#,##0)"; BuiltIn[38] = "#,##0_);[Red](#,##0)"; BuiltIn[39] = "#,##0.00_);(#,##0.00)";
            BuiltIn[40] = "#,##0.00_);[Red](#,##0.00)"; BuiltIn[45] = "mm:ss"; BuiltIn[46] = "[h]:mm:ss"; BuiltIn[47] = "mmss.0";
            BuiltIn[48] = "##0.0E+0"; BuiltIn[49] = "@";
        }

        public static string NumberFormat(IXLStyle style)
        {
            var nf = style.NumberFormat;
            if (!string.IsNullOrEmpty(nf.Format)) return nf.Format;
            return nf.NumberFormatId >= 0 && nf.NumberFormatId < BuiltIn.Length ? BuiltIn[nf.NumberFormatId] ?? "General" : "General";
        }

        public static bool IsDateFormat(string format) =>
            format != "General" && new ExcelNumberFormat.NumberFormat(format).IsDateTimeFormat;

        private static bool IsCurrencyFormat(string format) =>
            Regex.Replace(format, "\"[^\"]*\"|\\[\\$[^\\]]*\\]", m => m.Value.Contains("$") ? "$" : "").Contains("$");

        // ---- values ----

        /// <summary>A cell's value as Excel's Value (typed: DateTime for dates, decimal for currency) or Value2.</summary>
        public static object Value(IXLCell cell, bool typed)
        {
            XLCellValue v;
            try { v = cell.Value; }
            catch { return CVErr(XLError.IncompatibleValue); }
            switch (v.Type)
            {
                case XLDataType.Blank: return null;
                case XLDataType.Boolean: return v.GetBoolean();
                case XLDataType.Text: return v.GetText();
                case XLDataType.Error: return CVErr(v.GetError());
                case XLDataType.DateTime: return typed ? (object)v.GetDateTime() : v.GetDateTime().ToOADate();
                case XLDataType.TimeSpan: return typed ? (object)DateTime.FromOADate(v.GetTimeSpan().TotalDays) : v.GetTimeSpan().TotalDays;
                default:
                    double d = v.GetNumber();
                    if (!typed) return d;
                    string f = NumberFormat(cell.Style);
                    if (IsDateFormat(f) && d >= -657434 && d < 2958466) return DateTime.FromOADate(d);
                    if (IsCurrencyFormat(f)) return (decimal)Math.Round(d, 4);
                    return d;
            }
        }

        /// <summary>What Excel's Formula (or FormulaR1C1) gives for one cell.</summary>
        public static string Formula(IXLCell cell, bool r1c1)
        {
            if (cell.HasFormula) return "=" + (r1c1 ? cell.FormulaR1C1 : cell.FormulaA1);
            var v = cell.Value;
            switch (v.Type)
            {
                case XLDataType.Blank: return "";
                case XLDataType.Boolean: return v.GetBoolean() ? "TRUE" : "FALSE";
                case XLDataType.Text: return v.GetText();
                case XLDataType.Error: return ErrorText(v.GetError());
                case XLDataType.DateTime:
                    var dt = v.GetDateTime();
                    return dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "M/d/yyyy" : "M/d/yyyy h:mm:ss tt", EnUs);
                case XLDataType.TimeSpan: return new DateTime(1899, 12, 30).Add(v.GetTimeSpan()).ToString("h:mm:ss tt", EnUs);
                default: return v.GetNumber().ToString("G15", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Writes a value or formula into a cell the way Excel takes it from Value/Formula.</summary>
        public static void Set(IXLCell cell, object value, bool r1c1)
        {
            if (value is string s)
            {
                SetText(cell, s, r1c1);
                return;
            }
            if (cell.Style.IncludeQuotePrefix) cell.Style.IncludeQuotePrefix = false;
            switch (value)
            {
                case null: cell.Clear(XLClearOptions.Contents); break;
                case bool b: cell.Value = b; break;
                case DateTime d: cell.Value = d; break;
                case ErrorWrapper e: cell.Value = ErrorFromCVErr(e.ErrorCode); break;
                case IConvertible c when !(value is char): cell.Value = c.ToDouble(CultureInfo.InvariantCulture); break;
                default: cell.Value = value.ToString(); break;
            }
        }

        private static void SetText(IXLCell cell, string s, bool r1c1)
        {
            if (cell.Style.IncludeQuotePrefix) cell.Style.IncludeQuotePrefix = false;
            if (s.Length > 1 && s[0] == '=')
            {
                if (r1c1) cell.FormulaR1C1 = s.Substring(1); else cell.FormulaA1 = s.Substring(1);
                return;
            }
            if (s == "") { cell.Clear(XLClearOptions.Contents); return; }
            if (s[0] == '\'')
            {
                cell.Value = s.Substring(1);
                cell.Style.IncludeQuotePrefix = true;
                return;
            }
            string t = s.Trim();
            bool percent = t.EndsWith("%");
            if (double.TryParse(percent ? t.TrimEnd('%') : t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d))
            {
                cell.Value = percent ? d / 100 : d;
                if (percent && NumberFormat(cell.Style) == "General") cell.Style.NumberFormat.NumberFormatId = 9;
            }
            else if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                cell.Value = t.Length == 4;
            else if (ErrorFromText(t) is XLError e)
                cell.Value = e;
            else if (Regex.IsMatch(t, @"^\d{1,4}[/-]\d{1,2}([/-]\d{1,4})?( +\d{1,2}:\d{2}(:\d{2})?( ?[AP]M)?)?$|^\d{1,2}:\d{2}(:\d{2})?( ?[AP]M)?$", RegexOptions.IgnoreCase)
                     && DateTime.TryParse(t, EnUs, DateTimeStyles.NoCurrentDateDefault, out DateTime dt))
                cell.Value = dt.Year < 1900 ? (XLCellValue)dt.TimeOfDay : dt;
            else
                cell.Value = s;
        }

        // ---- colours: Excel's BGR integers (R | G << 8 | B << 16) ----
        public static int Bgr(System.Drawing.Color c) => c.R | c.G << 8 | c.B << 16;
        public static XLColor FromBgr(object value)
        {
            int v = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return XLColor.FromArgb(v & 0xFF, (v >> 8) & 0xFF, (v >> 16) & 0xFF);
        }

        /// <summary>The colour ClosedXML holds, resolved (theme and tint, palette) to Excel's BGR integer.</summary>
        public static int Bgr(XLColor color, IXLWorkbook wb, int automatic)
        {
            if (color == null || !color.HasValue) return automatic;
            switch (color.ColorType)
            {
                case XLColorType.Indexed:
                    return color.Indexed == 64 || color.Indexed == 65 ? automatic : Bgr(color.Color);
                case XLColorType.Theme:
                    var c = wb.Theme.ResolveThemeColor(color.ThemeColor).Color;
                    double t = color.ThemeTint;
                    // The tint is applied to each RGB channel on a straight line toward black or
                    // white. Excel applies a theme tint to the colour's luminance in HSL, so for
                    // most tinted theme colours this gives a slightly different integer than Excel
                    // does.
                    Func<byte, int> tint = x => (int)Math.Round(t < 0 ? x * (1 + t) : x + (255 - x) * t);
                    return tint(c.R) | tint(c.G) << 8 | tint(c.B) << 16;
                default:
                    return Bgr(color.Color);
            }
        }

        /// <summary>Excel's ColorIndex: the nearest of the 56 palette colours.</summary>
        public static int ColorIndex(int bgr)
        {
            int best = 1, dist = int.MaxValue;
            for (int i = 1; i <= 56; i++)
            {
                // The 56 colours are ClosedXML's default indexed palette. Excel matches against
                // the workbook's own palette, which a workbook can change, so a book with a
                // customised palette can give other indexes here than in Excel.
                int p = Bgr(XLColor.FromIndex(i + 7).Color);
                int dr = (p & 0xFF) - (bgr & 0xFF), dg = ((p >> 8) & 0xFF) - ((bgr >> 8) & 0xFF), db = ((p >> 16) & 0xFF) - ((bgr >> 16) & 0xFF);
                int d = dr * dr + dg * dg + db * db;
                if (d < dist) { dist = d; best = i; }
            }
            return best;
        }

        public static XLColor FromIndex(int colorIndex) => XLColor.FromIndex(colorIndex + 7);

        /// <summary>One value if all are equal, else null (Excel's answer for a mixed range).</summary>
        public static object Common<T>(System.Collections.Generic.IEnumerable<T> values)
        {
            object first = null;
            bool any = false;
            foreach (var v in values)
            {
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return null;
            }
            return first;
        }
    }
}
