/*
 * Converts the raw cell values Excel hands over (null, bool, int, double, decimal, DateTime,
 * string or arrays) into numbers, booleans, error codes, formula literals and display text. Boxed
 * ints are read as error codes when they match a CVErr value. IsError, AsCVError and the rounding
 * helper are shared by the converters. Dates go through OLE Automation serial numbers.
 */
using System;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;
using static IxnoLor.CVErrHelpers;

namespace IxnoLor
{
	// Original Excel VBA representation of a value within a cell
	static class ExcelValue
	{
		public static bool IsError(object v)
		{
			// Only a boxed int can be an error, and only when its value matches one of the known
			// CVErr codes.
			return v is int && AsCVError(v) != CVErr.None;
		}
		public static bool IsEvaluationError(object v)
		{
			var err = AsCVError(v);
			return err == CVErr.ErrRef || err == CVErr.ErrValue;
		}

		public static double? AsDouble(object v)
		{
			// An empty cell counts as 0. An error code or any other type, strings included, gives
			// null.
			if (v == null) return 0;
			if (v is int && IsError(v)) return null;
			if (v is Int32 || v is Double || v is Decimal || v is Boolean) return Convert.ToDouble(v);
			if (v is DateTime) return ((DateTime)v).ToOADate();

			// not a number?
			return null;
		}

		public static bool? AsBoolean(object _value)
		{
			if (_value == null) return false;
			// Error codes give null and are never read as nonzero numbers. For strings, only
			// "true" and "false" in any letter case convert.
			if (IsError(_value)) return null;
			switch (_value)
			{
				case bool b: return b;
				case Int32 _:
				case Double _:
				case Decimal _:
					return Convert.ToDouble(_value) != 0;
				case DateTime dv:
					return dv.ToOADate() != 0;
				case String s:
					if (s.Equals(Boolean.TrueString, StringComparison.OrdinalIgnoreCase)) return true;
					if (s.Equals(Boolean.FalseString, StringComparison.OrdinalIgnoreCase)) return false;
					break;
			}
			return null; // value can't be converted
		}

		public static CVErr AsCVError(object v)
		{
			switch (v)
			{
				case int i when i == (int)CVErr.ErrDiv0: return CVErr.ErrDiv0;
				case int i when i == (int)CVErr.ErrNA: return CVErr.ErrNA;
				case int i when i == (int)CVErr.ErrName: return CVErr.ErrName;
				case int i when i == (int)CVErr.ErrNull: return CVErr.ErrNull;
				case int i when i == (int)CVErr.ErrNum: return CVErr.ErrNum;
				case int i when i == (int)CVErr.ErrRef: return CVErr.ErrRef;
				case int i when i == (int)CVErr.ErrValue: return CVErr.ErrValue;
				case int i when i == (int)CVErr.ErrSpill: return CVErr.ErrSpill;
				case int i when i == (int)CVErr.ErrField: return CVErr.ErrField;
				default: return CVErr.None;
			}
		}

		public static string AsFormulaString(object v, bool emptyAsZero)
		{
			switch (v)
			{
				case null:
					// An empty cell becomes either 0 or the empty string literal. A string such as
					// He"llo becomes "He""llo" at the end, with inner quotes doubled.
					return emptyAsZero ? "0" : "\"\"";
				case double d1:
					return d1.ToString(CultureInfo.InvariantCulture);
				case decimal m:
					return m.ToString(CultureInfo.InvariantCulture);
				case bool b2:
					return b2.ToString(CultureInfo.InvariantCulture);
				case DateTime t:
					return t.ToOADate().ToString(CultureInfo.InvariantCulture);
			}

			// The error check comes before the plain int case, so ints that match an error code
			// print as error text.
			if (IsError(v))
				return AsCVError(v).AsString();
			if (v is int n)
				return n.ToString(CultureInfo.InvariantCulture);

			return "\"" + v.ToString().Replace("\"", "\"\"") + "\"";
		}

		// if value is array, return first member, othervise return value as is
		public static object AsSingleValue(object v)
		{
			if (!(v is Array arr)) return v;

			// The enumerator ignores lower bounds and dimensions, so a 1-based or 2-D array still
			// yields its first element. An empty array gives null.
			var e = arr.GetEnumerator();
			if (e.MoveNext()) return e.Current;
			return null;
		}

		public static string AsDisplayString(object v, bool stringInQuotes = false)
		{
			if (v == null) return "";
			switch (v)
			{
				case DateTime d:
					// Before 1 March 1900, Excel and OLE dates differ by one day because Excel
					// counts 29 February 1900. Serial 0 shows as "0". Earlier dates show as the
					// #NUM error. The OLE date for Excel's 29 February is formatted from 29
					// February 2000 with "20" changed to "19". Other dates are shifted forward a
					// day.
					if (d < new DateTime(1900, 03, 01)) // January 0 1900 and incorrect February 29 1900
					{
						var dt2 = DateTime.FromOADate(0);
						if (d == dt2)
							return "0";
						else if (d < dt2)
							return CVErr.ErrNum.AsString();
						else if (d >= new DateTime(1900, 2, 28))
						{
							var tmp = new DateTime(2000, 02, 29);
							return tmp.ToString(d.Date == d ? "d" : "g").Replace("20", "19");
						}
						d = d.AddDays(1);
					}
					return d.ToString(d.Date == d ? "d" : "g");
				case string s:
					return stringInQuotes ? "\"" + s + "\"" : s;
				case double d1:
					return RoundDecimal(d1);
				case decimal d2:
					return RoundDecimal(Convert.ToDouble(d2));
				default:
					return IsError(v) ? AsCVError(v).AsString() : v.ToString().Trim();
			}
		}

		public static bool Equals(object v, object other, double tolerance = 0)
		{
			if (v == null) return other == null;
			// Tolerance applies only when both values are double or decimal. Other values use
			// object.Equals, so a boxed int 1 never equals a double 1.0.
			if (tolerance > 0 && (v is Double || v is Decimal))
			{
				if (!(other is Double) && !(other is Decimal))
					return false;
				return Math.Abs(Convert.ToDouble(v) - Convert.ToDouble(other)) <= tolerance;
			}
			return v.Equals(other);
		}

		// adapted from https://stackoverflow.com/a/6037294
		private static string RoundDecimal(double d)
		{
			var sigDigits = 2;
			var treatAsZeroThreshold = 1e-9;
			// Values near zero or of magnitude 1e15 and above keep the default format.
			if (Math.Abs(d) <= treatAsZeroThreshold || Math.Abs(d) >= 1e15) return d.ToString(CultureInfo.CurrentCulture);

			string decimalPlaces;
			// From magnitude 10 up, fractions get exactly two decimals. Below 10, up to nine
			// significant decimals are shown: 0.123456789012 gives 0.123456789.
			if (Math.Abs(d) >= 10)
				decimalPlaces = Math.Truncate(d) == d ? "" : "." + new String('0', sigDigits);
			else
				decimalPlaces = "." + new String('#', Math.Max(9, sigDigits));

			// Grouping starts at 1,000 for fractions and at 10,000 for whole numbers. So 12345.678
			// gives 12,345.68 and 5000 stays 5000 (en-US).
			var numGroupThreshold = Math.Truncate(d) == d ? 1e4 : 1e3;
			var format = (Math.Abs(d) >= numGroupThreshold ? "#,##0" : "#0") + decimalPlaces;
			return d.ToString(format, CultureInfo.CurrentCulture);
		}
	}
}
