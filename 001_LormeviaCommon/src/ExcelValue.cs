/*
 * Converts cell values as Excel returns them through interop (null, double, decimal, bool,
 * DateTime, string, int error codes and arrays) into numbers, booleans, dates and text. It uses an
 * ExcelLocale for number parsing and for the words shown for TRUE, FALSE and errors. AsCVError is
 * the base of the error checks: only an int equal to one of its listed codes counts as an error,
 * and the other converters test for errors before general conversion. AsType reduces an array to
 * its first item with AsSingleValue, then dispatches to AsDouble, AsBoolean or the text and date
 * rules.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Globalization;

namespace Lormevia.Common
{
    public static class ExcelValue
    {
        /// <summary>
        /// A double or string is never an error here; only a boxed int whose code maps to a CVErr
        /// member is.
        /// </summary>
        public static bool IsError(this object? v)
        {
            return v is int && AsCVError(v) != CVErr.None;
        }

        /// <summary>
        /// True only for the Ref, Value and Name errors; other errors and non-error values give
        /// false.
        /// </summary>
        public static bool IsEvaluationError(object? v)
        {
            CVErr er = AsCVError(v);
            return er == CVErr.Ref || er == CVErr.Value || er == CVErr.Name;
        }

        public static object? AsType(object? v, ExcelValueType type, ExcelLocale locale)
        {
            if (v is Array)
            {
                v = AsSingleValue(v);
            }
            switch (type)
            {
                case ExcelValueType.Number:
                    return AsDouble(v, locale);
                case ExcelValueType.Boolean:
                    return AsBoolean(v, locale);
                case ExcelValueType.Reference:
                    // Reference, linked data source and function types cannot be produced from a
                    // value and throw.
                    throw new UnexpectedException("Cannot convert a value to an Excel references.");
                case ExcelValueType.LinkedDataSource:
                    throw new UnexpectedException("Cannot convert a value to a linked data source.");
                case ExcelValueType.Function:
                    throw new UnexpectedException("Cannot convert a value to a function.");
                case ExcelValueType.Text:
                    if (v is double d)
                    {
                        return d.ToString("G", locale.Culture);
                    }
                    if (v is bool b)
                    {
                        return locale.BoolValue(b);
                    }
                    if (IsError(v))
                    {
                        return AsCVError(v).AsString(locale);
                    }
                    return v?.ToString() ?? "";
                case ExcelValueType.Date:
                    // Other values go through AsDouble and become dates by their OLE Automation
                    // serial, e.g. 1.5 gives 1899-12-31 12:00; zero, negatives, values past the
                    // largest DateTime and anything AsDouble rejects give null.
                    if (v is DateTime d2) return d2;
                    var d3 = AsDouble(v, locale);
                    if (d3 != null)
                    {
                        double dd = (double) d3;
                        if (dd > 0 && DateTime.MaxValue.ToOADate() > dd) return DateTime.FromOADate(dd);
                    }
                    return null;
                default:
                    return v;
            }
        }

        /// <summary>
        /// Null counts as 0 while an error code gives null; true becomes 1 and false 0. A string is
        /// tried first as a number in the locale's culture with any number style, then as a date
        /// that becomes its serial; other text gives null.
        /// </summary>
        public static double? AsDouble(this object? v, ExcelLocale locale)
        {
            if (v == null)
            {
                return 0;
            }
            if (IsError(v))
            {
                return null;
            }
            if (v is int || v is double || v is decimal || v is bool)
            {
                return Convert.ToDouble(v);
            }
            else if (v is DateTime dt)
            {
                return dt.ToOADate();
            }
            else if (v is string s)
            {
                if (double.TryParse(s, NumberStyles.Any, locale.Culture, out double num))
                {
                    return num;
                }
                if (DateTime.TryParse(s, locale.Culture, DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowTrailingWhite, out DateTime dt2))
                {
                    return dt2.ToOADate();
                }
            }
            return null;
        }

        /// <summary>
        /// Values outside the int range give null; inside it the double is truncated toward zero,
        /// so 2.7 gives 2 and -2.7 gives -2.
        /// </summary>
        public static int? AsInt(object? v, ExcelLocale locale)
        {
            var d = AsDouble(v, locale);
            if (d == null || ((double) d) > int.MaxValue || ((double) d) < int.MinValue)
            {
                return null;
            }
            return (int) ((double) d!);
        }

        /// <summary>
        /// Null gives false, numbers and dates are true when non-zero, and strings must match the
        /// locale's true or false word ignoring case; errors and other types give null.
        /// </summary>
        public static bool? AsBoolean(this object? value, ExcelLocale locale)
        {
            if (value == null)
            {
                return false;
            }
            if (value is bool b)
            {
                return b;
            }
            else if (IsError(value))
            {
                return null;
            }
            else if (
                value is int ||
                value is double ||
                value is decimal
            )
            {
                return Convert.ToDouble(value) != 0;
            }
            else if (value is DateTime dt)
            {
                return dt.ToOADate() != 0;
            }
            else if (value is string s)
            {
                return StringAsBoolean(s, locale);
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive but otherwise exact: surrounding spaces make the match fail and give
        /// null.
        /// </summary>
        public static bool? StringAsBoolean(string? value, ExcelLocale locale)
        {
            if (value != null && string.Equals(value, locale.TrueValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (value != null && string.Equals(value, locale.FalseValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return null;
        }

        /// <summary>
        /// Unlike AsType's text rule, decimals get the culture's format and dates become their
        /// serial number, so 1900-01-01 gives "2".
        /// </summary>
        public static string AsString(object? v, ExcelLocale locale)
        {
            if (v == null)
            {
                return "";
            }
            if (v is double d)
            {
                return d.ToString("G", locale.Culture);
            }
            else if (v is decimal m)
            {
                return m.ToString("G", locale.Culture);
            }
            else if (v is bool b)
            {
                return locale.BoolValue(b);
            }
            else if (v is DateTime dt)
            {
                return dt.ToOADate().ToString("G", locale.Culture);
            }
            else if (IsError(v))
            {
                return AsCVError(v).AsString(locale);
            }
            return v.ToString() ?? "";
        }

        public static CVErr AsCVError(this object? v)
        {
            // Only boxed ints are checked; each listed code maps to one CVErr member, and any
            // other int or any non-int gives None.
            if (v is not int i)
            {
                return CVErr.None;
            }
            return i switch
            {
                (-2146826252) => CVErr.Num,
                (-2146826273) => CVErr.Value,
                (-2146826265) => CVErr.Ref,
                (-2146826281) => CVErr.Div0,
                (-2146826259) => CVErr.Name,
                (-2146826288) => CVErr.Null,
                (-2146826246) => CVErr.NA,
                (-2146826245) => CVErr.GettingData,
                (-2146826243) => CVErr.Spill,
                (-2146826242) => CVErr.Connect,
                (-2146826241) => CVErr.Blocked,
                (-2146826240) => CVErr.Unknown,
                (-2146826239) => CVErr.Field,
                (-2146826238) => CVErr.Calc,
                _ => CVErr.None,
            };
        }

        /// <summary>
        /// Builds literal text for use inside a formula: numbers use the culture's default format,
        /// booleans the locale's words, errors their locale text. Anything else becomes a quoted
        /// string with inner quotes doubled, so He said "hi" gives "He said ""hi""". Null gives 0
        /// or an empty string literal, depending on nullAsZero.
        /// </summary>
        public static string AsFormulaString(object? v, bool nullAsZero, ExcelLocale locale)
        {
            if (v == null)
            {
                return nullAsZero ? "0" : "\"\"";
            }
            if (v is double d)
            {
                return d.ToString(locale.Culture);
            }
            else if (v is decimal m)
            {
                return m.ToString(locale.Culture);
            }
            else if (v is bool b)
            {
                return b ? locale.TrueValue : locale.FalseValue;
            }
            else if (v is DateTime dt)
            {
                return dt.ToOADate().ToString(locale.Culture);
            }
            else if (IsError(v))
            {
                return AsCVError(v).AsString(locale);
            }
            else if (v is int n)
            {
                return n.ToString(locale.Culture);
            }
            return $"\"{v.ToString()?.Replace("\"", "\"\"") ?? ""}\"";
        }

        /// <summary>
        /// A multi-dimensional array is enumerated in row order, so the first item is the one at
        /// the lowest indexes; an empty array gives null and a non-array is returned as is.
        /// </summary>
        public static object? AsSingleValue(object? v)
        {
            if (v is not Array o)
            {
                return v;
            }
            var items = o.GetEnumerator();
            if (items.MoveNext())
            {
                v = items.Current;
            }
            else
            {
                v = null;
            }
            return v;
        }

        public static string AsDisplayString(this object? v, FormulaStyle formulaStyle, ExcelLocale userLocale, ExcelValueDisplayFormat format)
        {
            if (v == null)
            {
                return "";
            }
            if (v is DateTime)
            {
                var dt = (DateTime) v;
                // Dates before 1900-03-01 follow Excel's serial numbering: the zero date
                // 1899-12-30 shows as "0" and anything earlier as the Num error text. Dates up to
                // 1900-02-27 move one day later, so 1899-12-31 shows as 1900-01-01, and dates from
                // 1900-02-28 show as 29 February 1900.
                if (dt < new DateTime(1900, 3, 1))
                {
                    var d0 = DateTime.FromOADate(0);
                    if (dt == d0)
                    {
                        return "0";
                    }
                    else if (dt < d0)
                    {
                        return CVErr.Num.AsString(formulaStyle.Locale);
                    }
                    else if (dt >= new DateTime(1900, 2, 28))
                    {
                        // Corrects leap year bug in Excel 1900
                        return new DateTime(2000, 2, 29).ToString((dt.Date == dt) ? "d" : "g", userLocale.Culture).Replace("20", "19");
                    }
                    else
                    {
                        dt = dt.AddDays(1);
                    }
                }
                return dt.ToString((dt.Date == dt) ? "d" : "g", userLocale.Culture);
            }
            else if (v is string s)
            {
                if (!format.HasFlag(ExcelValueDisplayFormat.QuoteStrings))
                {
                    return s;
                }
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            }
            else if (v is double d)
            {
                return RoundDecimal(d, userLocale.Culture, format);
            }
            else if (v is decimal m)
            {
                return RoundDecimal(Convert.ToDouble(m), userLocale.Culture, format);
            }
            else if (v is bool b)
            {
                // Booleans and error texts follow the formula locale, while dates and numbers use
                // the user's culture.
                return b ? formulaStyle.Locale.TrueValue : formulaStyle.Locale.FalseValue;
            }
            else
            {
                var er = AsCVError(v);
                if (er != CVErr.None)
                {
                    return er.AsString(formulaStyle.Locale);
                }
            }
            return v.ToString() ?? "";
        }

        /// <summary>
        /// Null equals only null, and a date compares by its serial number. With a positive
        /// tolerance, a number matches another number or date within that tolerance, e.g. 1.0 and
        /// 1.0000005 with 0.000001. Otherwise the boxed value's own Equals is used, so the int 1
        /// and the double 1.0 are not equal.
        /// </summary>
        public static bool Equals(object? v, object? other, double tolerance = 0)
        {
            if (v == null)
            {
                return other == null;
            }
            if (v is DateTime dt)
            {
                v = dt.ToOADate();
            }

            if (tolerance > 0 && v is double or decimal)
            {
                if (other is DateTime otherDate)
                {
                    other = otherDate.ToOADate();
                }
                else if (other is not double && other is not decimal)
                {
                    return false;
                }
                return Math.Abs(Convert.ToDouble(v) - Convert.ToDouble(other)) <= tolerance;
            }

            return v.Equals(other);
        }

        /// <summary>
        /// Magnitudes strictly between 1e-9 and 1e15 use a custom mask with at most nine rounded
        /// decimals; zero and values outside that range use the default format. In en-US, 1234.5
        /// gives "1,234.5" with ThousandsSeparator, "1,234.50" when FixedDecimals is added, and
        /// "1234.5" with neither.
        /// </summary>
        private static string RoundDecimal(double d, CultureInfo culture, ExcelValueDisplayFormat format)
        {
            double n = Math.Abs(d);
            if (n > 0.000000001 && n < 1000000000000000.0)
            {
                string mask = format.HasFlag(ExcelValueDisplayFormat.ThousandsSeparator) ? "#,##0" : "#0";
                if (format.HasFlag(ExcelValueDisplayFormat.FixedDecimals))
                {
                    mask += ".00";
                }
                else if (Math.Truncate(d) != d)
                {
                    mask += ".#########";
                }
                return d.ToString(mask, culture);
            }
            return d.ToString(culture);
        }
    }
}
