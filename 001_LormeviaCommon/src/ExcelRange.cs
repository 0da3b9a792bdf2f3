using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;

namespace Lormevia.Common
{
	/// <summary>
	/// Class <c>ExcelRange</c> contains utility functions for the Excel Range object.
	/// </summary>
	public static class ExcelRange
	{
		/// <summary>
		/// Select the range, whether in another workbook or sheet.
		/// </summary>
		public static bool SafeSelect(this Range range)
		{
			if (range is null)
				return false;

			try {
				((Workbook)range.Worksheet.Parent).Windows[1].Activate();
				range.Worksheet.Activate();
				range.Select();
				return true;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Check if the range is non-null and has a valid address.
		/// </summary>
		public static bool IsValid([NotNullWhen(true)] this Range? range)
		{
			return range is not null && !range.GetRectangle().IsEmpty;
		}

		/// <summary>
		/// Is the other range the same as this one
		/// </summary>
		public static bool IsSame(this Range? range, Range? other)
		{
			try {
				// External addresses include the book and sheet, so ranges with the same cells on
				// different sheets do not compare equal. Two nulls are never the same.
				string? r = range?.get_Address(ReferenceStyle: XlReferenceStyle.xlA1, External: true);
				string? o = other?.get_Address(ReferenceStyle: XlReferenceStyle.xlA1, External: true);
				return r is not null && r == o;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Convert the range object into canonical rectangle.
		/// </summary>
		public static Rectangle GetRectangle(this Range? range)
		{
			string? address = null;
			try {
				address = range?.get_Address(true, true, XlReferenceStyle.xlR1C1, false);
			}
			catch { }

			if (string.IsNullOrEmpty(address))
				return Rectangle.Empty;
			// Parses the R1C1 address into row1, col1, row2, col2. Example: "R2C3:R5C7" gives 2,
			// 3, 5, 7, and the result is Rectangle.FromLTRB(3, 2, 8, 6), i.e. X=3, Y=2, Width=5,
			// Height=4.
			Span<int> coors = stackalloc int[4];
			coors.Clear();
			int index = 0;
			// coor stays -1 until the first 'R' or 'C' is seen, so a digit before either letter
			// would index out of the span; addresses from get_Address(xlR1C1) always start with a
			// letter.
			int coor = -1;
			int number = -1;
			do {
				char ch = address[index++];

				int digit = ch - '0';
				if (digit < 10 && digit >= 0) {
					// A leading zero resets the accumulator rather than multiplying it, which is
					// harmless because R1C1 numbers have no leading zeros.
					number = number > 0 ? number * 10 + digit : digit;
					// When the last character is a digit, the loop falls through so the pending
					// number is stored before the end-of-string break.
					if (index < address.Length)
						continue;
				}
				if (number >= 0)
					coors[coor] = number;
				number = -1;
				// Only the first area of a multi-area address is parsed; the loop stops at the
				// first comma.
				if (index == address.Length || ch == ',')
					break;
				// The first 'R' fills the start row, any later one fills the end row; 'C' does the
				// same for columns.
				if (ch == 'R')
					coor = coor < 0 ? 0 : 2;
				if (ch == 'C')
					coor = coor < 1 ? 1 : 3;
			} while (true);

			// A single cell such as "R4C2" has no second corner, so the end equals the start.
			if (coors[2] == 0)
				coors[2] = coors[0];
			if (coors[3] == 0)
				coors[3] = coors[1];
			// A whole-column address such as "C3:C5" has no row numbers. The height is derived
			// from the cell count: 3 columns with CountLarge 3145728 gives 3145728 / 3 = 1048576
			// rows.
			if (coors[0] == 0) {
				coors[0] = 1;
				coors[2] = (int)((long)range!.CountLarge / (coors[3] - coors[1] + 1));
			}
			else if (coors[1] == 0) {
				coors[1] = 1;
				coors[3] = (int)((long)range!.CountLarge / (coors[2] - coors[0] + 1));
			}
			// Rectangle.FromLTRB takes exclusive right and bottom edges, hence the +1; X is the
			// column and Y is the row, both 1-based.
			return Rectangle.FromLTRB(coors[1], coors[0], coors[3] + 1, coors[2] + 1);
		}

		/// <summary>
		/// Get the address of the range in the given style.
		/// </summary>
		public static string GetAddress(this Range? range, FormulaStyle style, bool external = false)
		{
			if (range != null) {
				try {
					return style.IsLocal ?
						range.get_AddressLocal(style.IsR1C1, style.IsR1C1, style.RefStyle, external) :
						range.get_Address(style.IsR1C1, style.IsR1C1, style.RefStyle, external);
				}
				catch { }
			}
			// On a null range or a failed address lookup, this returns the localized #REF! text
			// instead of throwing.
			return CVErrHelpers.AsString(CVErr.Ref, style.Locale);
		}

		/// <summary>
		/// Get an external reference object representing the range in the external style.
		/// </summary>
		public static ExcelReference GetExternalReference(this Range? range, in FormulaStyle style) =>
			new (range.GetAddress(style, true), style, (IBookContext?)null);

		/// <summary>
		/// Get a shortest unique reference object representing the range in the given style.
		/// </summary>
		public static ExcelReference GetReference(this Range? range, in FormulaStyle style, IBookContext context)
		{
			string address = range.GetAddress(style, true);
			var reference = new ExcelReference(address, style, context);

			// Drops the book qualifier when the range is in the context book, so the reference is
			// as short as possible.
			if (reference.Book == context.BookName)
				reference = reference.ChangeLocation(context, "");

			return reference;
		}

		/// <summary>
		/// Get a shortest unique reference object representing the range in the given style.
		/// </summary>
		public static ExcelReference GetReference(this Range? range, in FormulaStyle style, ISheetContext context)
		{
			string address = range.GetAddress(style, true);
			var reference = new ExcelReference(address, style, context);

			if (reference.Book == context.BookName)
				reference = reference.ChangeLocation(context, "", reference.Sheet == context.SheetName ? "" : null);

			return reference;
		}

		/// <summary>
		/// Get the value of the cell, falling back to the raw value if that fails.
		/// </summary>
		public static object? SafeValue(this Range range)
		{
			try {
				return range?.Value;
			}
			catch (COMException) {
				return range?.Value2;
			}
		}

		/// <summary>
		/// Get the ListObject for the range, or null if it's not in one.
		/// </summary>
		public static ListObject? GetListObject(this Range? range)
		{
			try {
				return range?.ListObject;
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Check if the range is on a protected sheet.
		/// </summary>
		public static bool IsOnProtectedSheet(this Range range)
		{
			try {
				return range.Worksheet.ProtectContents;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Get the value of the cell, and an indication of whether it's the label of a rich data type.
		/// </summary>
		public static object? GetValueOrDataSourceLabel(this Range? range, out bool isDataSourceLabel)
		{
			var value = range.SafeValue();
			isDataSourceLabel = false;

			// A rich data type cell reports #VALUE! as its value. Its displayed text is used as
			// the label instead.
			if (App.Excel.Is2016Plus && ExcelValue.AsCVError(value) == CVErr.Value) {
				try {
					object hasRichDataType = ((dynamic)range!).HasRichDataType;
					if (hasRichDataType is bool isRich && isRich) {
						value = range!.Text;
						isDataSourceLabel = true;
					}
				}
				catch { }

				if (isDataSourceLabel) {
					// If the displayed text is itself an error string, the cell is really in
					// error, so the error code is returned and the label flag is cleared.
					var error = CVErrHelpers.FromString(value as string, App.Excel.UserLocale);
					if (error != default) {
						value = (int)error;
						isDataSourceLabel = false;
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Get the formula from the global A1 or R1C1 style.
		/// </summary>
		public static object? GetFormulaA1(this Range? range, bool isLocal = false) =>
			range.GetFormula(new(XlReferenceStyle.xlA1, isLocal));

		/// <summary>
		/// Get the formula from the global A1 or R1C1 style.
		/// </summary>
		public static object? GetFormulaR1C1(this Range? range, bool isLocal = false) =>
			range.GetFormula(new(XlReferenceStyle.xlR1C1, isLocal));

		/// <summary>
		/// Get the formula from the given style, throwing a user-friendly exception if that fails.
		/// </summary>
		public static object? GetFormula(this Range? range, in FormulaStyle style)
		{
			try {
				// With dynamic arrays, the Formula2 properties are used so formulas are read and
				// written without implicit-intersection conversion.
				if (App.Excel.DynamicArrays) {
					if (style.IsLocal)
						return style.IsA1 ? ((dynamic)range!).Formula2Local : ((dynamic)range!).Formula2R1C1Local;
					else
						return style.IsA1 ? ((dynamic)range!).Formula2 : ((dynamic)range!).Formula2R1C1;
				}
				else {
					if (style.IsLocal)
						return style.IsA1 ? range!.FormulaLocal : range!.FormulaR1C1Local;
					else
						return style.IsA1 ? range!.Formula : range!.FormulaR1C1;
				}
			}
			catch (COMException e) {
				// The protection check runs only after the failure, so that case gets a specific
				// message.
				if (range!.IsOnProtectedSheet())
					throw new MessageSheetProtected("Cannot retrieve formulas due to sheet protection.");

				throw new MessageException($"Cannot retrieve {(style.IsLocal ? "local language " : "")}cell formula at {range.GetAddress(style, false)} in the {(style.IsA1 ? "A1" : "R1C1")} style.", e);
			}
		}

		/// <summary>
		/// Set the formula from the string for the given range, without using the undo stack.
		/// </summary>
		public static void SetFormulaA1(this Range? range, string? formula, bool isLocal = false, FormulaType type = FormulaType.Regular) =>
			range.SetFormula(formula, new FormulaStyle(XlReferenceStyle.xlA1, isLocal), type);

		/// <summary>
		/// Set the formula from the string for the given range, without using the undo stack.
		/// </summary>
		public static void SetFormulaR1C1(this Range? range, string? formula, bool isLocal = false, FormulaType type = FormulaType.Regular) =>
			range.SetFormula(formula, new FormulaStyle(XlReferenceStyle.xlR1C1, isLocal), type);

		/// <summary>
		/// Set the formula from the string for the given range, without using the undo stack.
		/// </summary>
		public static void SetFormula(this Range? range, string? formula, in FormulaStyle style)
		{
			try {
				// An empty or null formula clears the contents instead of being assigned.
				if (String.IsNullOrEmpty(formula))
					range!.ClearContents();
				else if (App.Excel.DynamicArrays) {
					if (style.IsA1) {
						if (style.IsLocal)
							((dynamic)range!).Formula2Local = formula;
						else
							((dynamic)range!).Formula2 = formula;
					}
					else {
						if (style.IsLocal)
							((dynamic)range!).Formula2R1C1Local = formula;
						else
							((dynamic)range!).Formula2R1C1 = formula;
					}
				}
				else {
					if (style.IsA1) {
						if (style.IsLocal)
							range!.FormulaLocal = formula;
						else
							range!.Formula = formula;
					}
					else {
						if (style.IsLocal)
							range!.FormulaR1C1Local = formula;
						else
							range!.FormulaR1C1 = formula;
					}
				}
			}
			catch (COMException) {
				throw new MessageException("Cannot change cell formula. This may be due to sheet protection.");
			}

			// The undo stack is cleared after a programmatic change, as these methods' contract
			// says.
			App.Excel.Undo.Clear();
		}

		/// <summary>
		/// Set the formula of the given type from the string for the given range, without using the undo stack.
		/// </summary>
		public static void SetFormula(this Range? range, string? formula, in FormulaStyle style, FormulaType type)
		{
			switch (type) {
				case FormulaType.LegacyArray:
					range.SetArrayFormula(formula, style);
					break;
				case FormulaType.DataTable:
					throw new UnexpectedException("Cannot set a data table formula");
				default:
					range.SetFormula(formula, style);
					break;
			}
		}

		/// <summary>
		/// Iteratively perform a union of all the ranges in the list
		/// </summary>
		public static Range UnionRanges(this IList<Range?> list, CancellationToken cancel)
		{
			if (list.Count == 0)
				throw new UnexpectedException("List of ranges must contain at least one range");

			// Union is passed up to 10 ranges at a time, with Missing filling the unused slots.
			// Each pass shrinks the list about tenfold until one range remains.
			var range = new object[10];
			while (list.Count > 1) {
				var list2 = new List<Range?>();
				for (int i = 0; i < list.Count; i += 10) {
					for (int j = 0; j < 10; j++) {
						if (i + j < list.Count)
							range[j] = list[i + j]!;
						else
							range[j] = Missing.Value;
					}
					// A lone leftover range is carried to the next pass unchanged, because Union
					// needs at least two ranges.
					if (range[1] is Missing)
						list2.Add((Range)range[0]);
					else
						list2.Add(App.ExcelApp.Union(range[0] as Range, range[1] as Range, range[2], range[3], range[4], range[5], range[6], range[7], range[8], range[9]));

					cancel.ThrowIfCancellationRequested();
				}
				list = list2;
			}
			return list![0]!;
		}

		/// <summary>
		/// In a union, reorder the areas so the required first area (which may be empty) is first.
		/// </summary>
		public static Range ReorderAreas(this Range union, Range firstArea)
		{
			var newList = new List<Range>();
			var done = false;

			// Only the first area that intersects firstArea is moved to the front; the others keep
			// their order. If none intersects, the order is unchanged.
			foreach (Range? subRange in union.Areas) {
				if (!done && App.ExcelApp.Intersect(subRange, firstArea) != null) {
					newList.Insert(0, subRange!);
					done = true;
				}
				else
					newList.Add(subRange!);
			}

			return UnionRanges(newList!, CancellationToken.None);
		}

		/// <summary>
		/// Set the array formula, without using the undo stack, but changing either the style or language to
		/// do so if necessary. Throw a friendly exception on failure.
		/// </summary>
		public static void SetArrayFormulaA1(this Range? range, string? formula, bool local=false) => 
			range.SetArrayFormula(formula, new FormulaStyle(XlReferenceStyle.xlA1, local));

		/// <summary>
		/// Set the array formula, without using the undo stack, but changing either the style or language to
		/// do so if necessary. Throw a friendly exception on failure.
		/// </summary>
		public static void SetArrayFormulaR1C1(this Range? range, string? formula, bool local=false) =>
			range.SetArrayFormula(formula, new FormulaStyle(XlReferenceStyle.xlR1C1, local));

		/// <summary>
		/// Set the array formula, without using the undo stack, but changing either the style or language to
		/// do so if necessary. Throw a friendly exception on failure.
		/// </summary>
		public static void SetArrayFormula(this Range? range, string? formula, FormulaStyle style)
		{
			string? aFormula;

			// FormulaArray accepts only an English A1 formula. R1C1 or localized text is first
			// written as a normal formula, then read back from the top-left cell in invariant A1.
			if (style.IsR1C1 || style.IsLocal && style.Locale.DifferentFormulas(App.Excel.InvariantLocale)) {
				range.SetFormula(formula, style);
				App.Excel.Undo.Clear();

				Range? topLeft = range!.CountLarge == 1 ? range : range!.Cells[1, 1];
				var invariantStyle = FormulaStyle.InvariantA1;
				aFormula = (string?)topLeft.GetFormula(invariantStyle);
			}
			else
				aFormula = formula;

			try {
				range!.FormulaArray = aFormula;
				App.Excel.Undo.Clear();
			}
			catch  (COMException e) {
				// For this error code, the formula is re-entered as an array formula through the
				// UI instead, by editing with F2 and confirming with Ctrl+Shift+Enter. This needs
				// the range to be selected and Excel to be in the foreground; ExcelState restores
				// the selection afterwards.
				if (e.HResult == -2146827284) {
					using (new ExcelState(
						StateFlags.RememberSelection |
						StateFlags.ExcelToForegroundWindow)) {
						range.SafeSelect();
						FormulaStyle invariantStyle = FormulaStyle.InvariantA1;
						range!.SetFormula(aFormula, invariantStyle);
						App.ExcelApp.SendKeys("{F2}+^{ENTER}");
						System.Windows.Forms.Application.DoEvents();
					}
				}
				else
					throw new MessageException("Cannot change array formula. This may be due to sheet protection.");
			}
		}

		/// <summary>
		/// Convert a column number to a name.
		/// </summary>
		public static string ColumnNumberToName(int column)
		{
			var sb = new StringBuilder();
			while (column > 0) {
				// Bijective base 26 with no zero digit. Example: 28 gives (27 / 26 = 1, remainder
				// 1) "B", then (0 / 26, remainder 0) "A", so "AB".
				column = Math.DivRem(column - 1, 26, out int digit);
				sb.Insert(0, (char)('A' + digit));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Get the spreadsheet address for the given rectangle in the given style.
		/// </summary>
		public static string RectangleAddress(this Rectangle rec, FormulaStyle style)
		{
			// Empty or non-positive rectangles return #REF! text.
			if (rec.Height == 0 || rec.Width == 0 || rec.X < 1 || rec.Y < 1)
				return CVErrHelpers.AsString(CVErr.Ref, style.Locale);

			var builder = new StringBuilder();

			for (Point p = rec.Location; ; ) {
				if (style.IsA1) {
					builder.Append(ColumnNumberToName(p.X));
					builder.Append(p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
				}
				else {
					builder.Append(style.Locale.RowLetter);
					builder.Append(p.Y.ToString(style.Locale.Culture));
					builder.Append(style.Locale.ColumnLetter);
					builder.Append(p.X.ToString(style.Locale.Culture));
				}

				// The loop writes the top-left corner, then the bottom-right after a colon; a
				// single cell is written once.
				if (p != rec.Location || (rec.Width == 1 && rec.Height == 1))
					break;

				p = new Point(rec.Right - 1, rec.Bottom - 1);
				builder.Append(':');
			}

			return builder.ToString();
		}

		/// <summary>
		/// Get the address for the given sheet, whether in the current book or not
		/// </summary>
		public static string DisplayAddress(Rectangle rectangle, string sheetName, string? bookName = null)
		{
			FormulaStyle style = new FormulaStyle(App.ExcelApp.ReferenceStyle, true);
			return ExcelReference.FromParts(style, RectangleAddress(rectangle, style), null, bookName, sheetName).Formula;
		}

		/// <summary>
		/// Get a formula to refer to the row or range of rows of the spreadsheet in the given style.
		/// </summary>
		public static string EntireRowAddress(FormulaStyle style, int row1, int row2=0)
		{
			// row2 of 0 means a single row. Reversed bounds are swapped. A1 always needs the "n:n"
			// form, while R1C1 allows just "R2".
			if (row2 == 0) {
				row2 = row1;
			}
			else if  (row2 < row1) {
				int t = row2;
				row2 = row1;
				row1 = t;
			}

			var sb = new StringBuilder();

			if (style.IsR1C1)
				sb.Append(style.Locale.RowLetter);
			sb.Append(row1.ToString(style.Locale.Culture));

			if (style.IsA1 || row2 > row1) {
				sb.Append(':');
				if (style.IsR1C1)
					sb.Append(style.Locale.RowLetter);
				sb.Append(row2.ToString(style.Locale.Culture));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Get a formula to refer to the range of columns of the spreadsheet in the given style.
		/// </summary>
		public static string EntireColumnAddress(FormulaStyle style, int col1, int col2 = 0)
		{
			// Same rules as EntireRowAddress: A1 always writes "C:C", while R1C1 allows just "C3".
			if (col2 == 0) {
				col2 = col1;
			}
			else if (col2 < col1) {
				int t = col2;
				col2 = col1;
				col1 = t;
			}

			var sb = new StringBuilder();

			if (style.IsR1C1) {
				sb.Append(style.Locale.ColumnLetter);
				sb.Append(col1.ToString(style.Locale.Culture));
			}
			else
				sb.Append(ExcelRange.ColumnNumberToName(col1));


			if (style.IsA1 || col2 > col1) {
				sb.Append(':');
				if (style.IsR1C1) {
					sb.Append(style.Locale.ColumnLetter);
					sb.Append(col2.ToString(style.Locale.Culture));
				}
				else
					sb.Append(ExcelRange.ColumnNumberToName(col2));
			}
			return sb.ToString();
		}
	}
}
