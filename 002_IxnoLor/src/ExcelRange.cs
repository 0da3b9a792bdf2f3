/*
 * Extension helpers over Excel interop ranges. They select and compare ranges, turn a range's
 * address into a 1-based cell rectangle and into ExcelReference objects, read and write plain,
 * dynamic and array formulas, merge lists of ranges in batches, and build A1 or R1C1 address
 * strings. Most COM calls are wrapped so that a failure becomes false, an empty rectangle, an
 * error-reference string or a MessageException instead of a raw COM error. The formula writers
 * clear App.Undo after a successful write. GetRectangle parses an address into numbers, and
 * RectangleAddress with ColumnNumberToName turns such numbers back into text.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using _Excel = Microsoft.Office.Interop.Excel;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
namespace IxnoLor
{
    static class ExcelRange
    {
        
        /// <summary>
        /// Returns false for a null range or for any exception during activation or selection. It
        /// returns true only once Select succeeds. The workbook and then the sheet are activated
        /// first because Excel rejects Select on a range whose sheet is not active.
        /// </summary>
        public static bool SafeSelect(this _Excel.Range range)
        {
            if (range == null) { return false; }
            try
            {
                // Attempt to activate the sheet first, or it will keep putting focus away from Excel.
                range.Worksheet.Parent.Activate();
                range.Worksheet.Activate();
                range.Select();
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// A range counts as valid only when GetRectangle yields a non-empty rectangle, so a range
        /// whose address cannot be read is reported as invalid.
        /// </summary>
        public static bool IsValid(this _Excel.Range range)
        {
            if (range != null)
            {
                var rec = range.GetRectangle();
                if (!rec.IsEmpty)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares external A1 addresses, which include the book and sheet, so the same cells on
        /// two different sheets are not the same. Two nulls, or any COM failure, give false.
        /// </summary>
        public static bool IsSame(this _Excel.Range range, _Excel.Range other)
        {
            try
            {
                string addr1 = range != null ? range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true] : null;
                string addr2 = other != null ? other.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true] : null;
                return addr1 != null && addr1 == addr2;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Returns X as the column, Y as the row, and Width and Height as cell counts, all 1-based.
        /// For example, "R2C3:R5C4" parses to [2,3,5,4], and FromLTRB(3,2,5,6) gives X=3, Y=2,
        /// Width=2, Height=4. A null range or an unreadable address returns Rectangle.Empty.
        /// </summary>
        public static Rectangle GetRectangle(this _Excel.Range range)
        {
            string r1c1 = null;
            try
            {
                r1c1 = range != null ? range.Address[true, true, XlReferenceStyle.xlR1C1, false] : null;
            }
            catch { }
            if (string.IsNullOrEmpty(r1c1))
            {
                return Rectangle.Empty;
            }
            // The slots hold the top row, left column, bottom row and right column. vIndex stays
            // -1 until the first 'R' or 'C' is seen.
            var values = new int[4];
            var x = 0;
            var vIndex = -1;
            var sbNum = new StringBuilder();
            for (; ; )
            {
                // Digits collect in sbNum, and the number is stored when a non-digit arrives or
                // the string ends.
                var c = r1c1[x++];
                if (char.IsDigit(c))
                {
                    sbNum.Append(c);
                    // At the last character the loop falls through so that the trailing number is
                    // still stored.
                    if (x < r1c1.Length)
                        continue;
                }
                if (sbNum.Length > 0)
                {
                    values[vIndex] = int.Parse(sbNum.ToString(),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture);
                    sbNum.Clear();
                }
                // Stopping at a comma measures only the first area of a multi-area address.
                if (x == r1c1.Length || c == ',') { break; }
                // The first 'R' fills slot 0 and a later one fills slot 2. A 'C' fills slot 1
                // unless a second 'R' has already moved the index to 2 or beyond, in which case it
                // fills slot 3. For "C3:C5" this gives [0,3,0,5].
                if (c == 'R') { vIndex = vIndex < 0 ? 0 : 2; }
                if (c == 'C') { vIndex = vIndex < 1 ? 1 : 3; }
            }
            // A single cell such as "R2C3" leaves the end slots at zero, so the start values are
            // copied into them.
            if (values[2] == 0) { values[2] = values[0]; }
            if (values[3] == 0) { values[3] = values[1]; }
            // Whole column/row? Calculate the range based on count.
            if (values[0] == 0)
            {
                // Whole columns carry no row numbers. Rows start at 1, and the bottom row is the
                // cell count divided by the column count; for "C3:C5" that is CountLarge / 3.
                values[0] = 1;
                values[2] = (int)((long)range.CountLarge / (values[3] - values[1] + 1));
            }
            else if (values[1] == 0)
            {
                // Whole rows carry no column numbers, so the same derivation runs along columns;
                // for "R2:R4" the right column is CountLarge / 3.
                values[1] = 1;
                values[3] = (int)((long)range.CountLarge / (values[2] - values[0] + 1));
            }
            // Switch to width and height instead of right and bottom
            return Rectangle.FromLTRB(values[1], values[0],
                values[3] + 1, values[2] + 1);
        }
        /// <summary>
        /// The address is read external and in the requested style. It is absolute only for R1C1
        /// and relative for A1. If the read fails, the error-reference text is parsed instead. When
        /// the book matches the context, the book argument passed to ChangeLocation is "". The
        /// sheet argument is "" only for a single sheet equal to the context sheet, and null
        /// otherwise.
        /// </summary>
        public static ExcelReference GetReference(this _Excel.Range range,
            IParsingContext context, XlReferenceStyle style)
        {
            bool useR1C1 = style == XlReferenceStyle.xlR1C1;
            string addr;
            try
            {
                addr = range.Address[useR1C1, useR1C1, style, true];
            }
            catch
            {
                addr = CVErrHelpers.AsString(CVErr.ErrRef);
            }
            var rv = new ExcelReference(addr, context);
            if (rv.Book == context.BookName)
            {
                rv = rv.ChangeLocation("",
                    rv.Sheet == context.SheetName && rv.Sheet2 == "" ? "" : null);
            }
            return rv;
        }
        /// <summary>
        /// Builds the reference without a parsing context. InterSheet passes "" for the book and
        /// null for the sheet, InterBook passes "" for both, and any other location keeps the
        /// address exactly as read.
        /// </summary>
        public static ExcelReference GetReference(this _Excel.Range range,
            ReferenceLocation location, XlReferenceStyle style)
        {
            bool useR1C1 = style == XlReferenceStyle.xlR1C1;
            string addr;
            try
            {
                addr = range.Address[useR1C1, useR1C1, style, true];
            }
            catch
            {
                addr = CVErrHelpers.AsString(CVErr.ErrRef);
            }
            var rv = new ExcelReference(addr, null);
            if (location == ReferenceLocation.InterSheet)
            {
                rv = rv.ChangeLocation("", null);
            }
            else if (location == ReferenceLocation.InterBook)
            {
                rv = rv.ChangeLocation("", "");
            }
            return rv;
        }

        public static object GetFormulaA1(this _Excel.Range range)
        {
            return range.GetFormula(XlReferenceStyle.xlA1);
        }
        public static object GetFormulaR1C1(this _Excel.Range range)
        {
            return range.GetFormula(XlReferenceStyle.xlR1C1);
        }
        /// <summary>
        /// When spilling is supported, Formula2 or Formula2R1C1 is read late-bound through dynamic.
        /// On a COM failure the method always throws MessageException, and it first probes
        /// ProtectContents only to word the message; a failing probe is ignored.
        /// </summary>
        public static object GetFormula(this _Excel.Range range, XlReferenceStyle refStyle)
        {
            try
            {
                if (App.IsSpillingSupported)
                {
                    // Use Formula2 so dynamic formulas are read as dynamic formulas
                    return refStyle == XlReferenceStyle.xlA1 ?
                        ((dynamic)range).Formula2 : ((dynamic)range).Formula2R1C1;
                }
                else
                {
                    return refStyle == XlReferenceStyle.xlA1 ?
                        range.Formula : range.FormulaR1C1;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                bool protectedSheet = false;
                try
                {
                    // Get the protected status on the sheet first
                    // COM interface might fail on the next time because the sheet is protected
                    protectedSheet = range.Worksheet.ProtectContents;
                }
                catch { }
                throw new MessageException("Cannot retrieve cell formula." + (protectedSheet ? " This may be due to sheet protection." : ""));
            }
        }
        public static void SetFormulaA1(this _Excel.Range range, string formula)
        {
            range.SetFormula(formula, XlReferenceStyle.xlA1);
        }
        public static void SetFormulaR1C1(this _Excel.Range range, string formula)
        {
            range.SetFormula(formula, XlReferenceStyle.xlR1C1);
        }
        /// <summary>
        /// Writes through Formula2 when spilling is supported and through Formula otherwise. A COM
        /// failure becomes a MessageException, so App.Undo.Clear runs only after a successful
        /// write.
        /// </summary>
        public static void SetFormula(this _Excel.Range range,
            string formula, XlReferenceStyle refStyle)
        {
            try
            {
                if (App.IsSpillingSupported)
                {
                    // Use Formula2 so "=A1#" (spilled range references) are formatted correctly
                    if (refStyle == XlReferenceStyle.xlA1)
                        ((dynamic)range).Formula2 = formula;
                    else
                        ((dynamic)range).Formula2R1C1 = formula;
                }
                else
                {
                    if (refStyle == XlReferenceStyle.xlA1)
                        range.Formula = formula;
                    else
                        range.FormulaR1C1 = formula;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                throw new MessageException("Cannot set the cell's formula. This may be due to sheet protection.");
            }
            App.Undo.Clear();
        }
        /// <summary>
        /// Merges the list in passes of up to ten ranges per Union call until one range remains.
        /// For example, 25 ranges become 3 (10, 10, 5) and then 1. An empty list returns null, and
        /// a single range is returned without calling Union. The caller's list is not modified.
        /// </summary>
        public static _Excel.Range UnionRanges(this IList<_Excel.Range> list, System.Threading.CancellationToken cancel)
        {
            // This buffer is reused for every batch, and its length sets both the batch size and
            // the stride of i.
            object[] otherareas = new object[10];
            while (list.Count > 1)
            {
                var newlist = new List<_Excel.Range>();
                for (int i = 0; i < list.Count; i += otherareas.Length)
                {
                    // What could fit into each union call is often too much.
                    // Every 10 ranges, run the union calculation so we can present more quickly.
                    for (int o = 0; o < otherareas.Length; o++)
                    {
                        if (i + o < list.Count)
                            otherareas[o] = list[i + o];
                        else
                            otherareas[o] = Type.Missing;
                    }
                    // Union needs at least two ranges, so a batch holding only one range is
                    // carried into the next pass unchanged.
                    if (otherareas[1] is System.Reflection.Missing)
                        newlist.Add(otherareas[0] as _Excel.Range);
                    else
                        newlist.Add(App.ExcelApp.Union(otherareas[0] as _Excel.Range,
                            otherareas[1] as _Excel.Range,
                            otherareas[2], otherareas[3], otherareas[4],
                            otherareas[5], otherareas[6], otherareas[7],
                            otherareas[8], otherareas[9],
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing));
                    // Cancellation is checked after every batch and surfaces as
                    // OperationCanceledException.
                    cancel.ThrowIfCancellationRequested();
                }
                list = newlist;
            }
            return list.Count == 0 ? null : list[0];
        }
        // Moves the area that intersects with firstArea (the previously selected cell, etc.) to the front
        public static _Excel.Range ReorderAreas(this _Excel.Range union,
            _Excel.Range firstArea)
        {
            var list = new List<_Excel.Range>();
            bool found = false;
            foreach (_Excel.Range area in union.Areas)
            {
                // Intersect returns null when there is no overlap. Only the first overlapping area
                // is moved to the front, and all the others keep their order.
                if (!found && App.ExcelApp.Intersect(area, firstArea) != null)
                {
                    list.Insert(0, area);
                    found = true;
                }
                else
                {
                    list.Add(area);
                }
            }
            // The reordered areas are rebuilt through UnionRanges with no cancellation.
            return UnionRanges(list, System.Threading.CancellationToken.None);
        }
        public static void SetArrayFormulaA1(this _Excel.Range range, string formula)
        {
            range.SetArrayFormula(formula, XlReferenceStyle.xlA1);
        }
        public static void SetArrayFormulaR1C1(this _Excel.Range range, string formula)
        {
            range.SetArrayFormula(formula, XlReferenceStyle.xlR1C1);
        }
        public static void SetArrayFormula(this _Excel.Range range,
            string formula, XlReferenceStyle refStyle)
        {
            try
            {
                // FormulaArray is written in A1 form, so R1C1 input is converted first, relative
                // to the range's top-left cell.
                range.FormulaArray = refStyle == XlReferenceStyle.xlA1 ? formula :
                    App.ExcelApp.ConvertFormula(formula,
                        XlReferenceStyle.xlR1C1, XlReferenceStyle.xlA1,
                        Type.Missing, range.Cells[1, 1]);
                App.Undo.Clear();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Any COM error other than this HResult is rethrown unchanged.
                if (ex.HResult == -2146827284)
                {
                    // Means we are trying to set an array formula to a merged cell, which is not allowed.
                    // The key here is to select the merged cell so we can use SendKeys,
                    // after which we reselect the original range and set the formula as array formula
                    // to trick Excel into applying our formula to the selected range.
                    using (new ExcelState(StateFlags.RememberSelection
                        | StateFlags.ExcelToForgroundWindow))
                    {
                        // The range is selected and the formula is written as a normal formula
                        // first, so the keystrokes below act on that cell.
                        range.SafeSelect();
                        range.SetFormula(formula, refStyle);
                        App.Undo.Clear();
                        // In SendKeys, "+" is Shift and "^" is Ctrl. F2 enters edit mode, and
                        // Ctrl+Shift+Enter re-commits the formula as an array formula. DoEvents
                        // lets the queued keys be processed before the ExcelState scope ends.
                        App.ExcelApp.SendKeys("{F2}+^{ENTER}");
                        System.Windows.Forms.Application.DoEvents();
                        return;
                    }
                }
                throw;
            }
        }
        /// <summary>
        /// Converts a number to letters in bijective base 26. For example, 28 gives DivRem(27,26) =
        /// 1 remainder 1, which is 'B', and then DivRem(0,26) = 0 remainder 0, which is 'A' placed
        /// in front, so the result is "AB". Zero or a negative number returns an empty string.
        /// </summary>
        public static string ColumnNumberToName(int column)
        {
            var sb = new StringBuilder();
            while (column > 0)
            {
                int remainder;
                column = Math.DivRem(column - 1, 26, out remainder);
                sb.Insert(0, (char)(65 + remainder)); // letter 'A' is 65
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the rectangle's top-left cell and, only when it spans more than one cell, ":"
        /// plus the bottom-right cell at (Right-1, Bottom-1), because Width and Height count cells.
        /// For example, X=3, Y=2, Width=2, Height=4 gives "C2:D5" in A1 and "R2C3:R5C4" in R1C1.
        /// </summary>
        public static string RectangleAddress(Rectangle rec, XlReferenceStyle style)
        {
            var sb = new StringBuilder();
            Point pt = rec.Location;
            for (; ; )
            {
                if (style == XlReferenceStyle.xlA1)
                {
                    sb.Append(ColumnNumberToName(pt.X));
                    sb.Append(pt.Y.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append('R');
                    sb.Append(pt.Y.ToString(CultureInfo.InvariantCulture));
                    sb.Append('C');
                    sb.Append(pt.X.ToString(CultureInfo.InvariantCulture));
                }
                // After the corner point is written, pt no longer equals Location, so the loop
                // runs at most twice.
                if (pt == rec.Location && (rec.Width > 1 || rec.Height > 1))
                {
                    pt = new Point(rec.Right - 1, rec.Bottom - 1);
                    sb.Append(':');
                    continue;
                }
                break;
            }
            return sb.ToString();
        }
        /// <summary>
        /// A row2 of 0 means a single row, and a reversed pair is swapped. A1 always writes a range
        /// such as "3:3" or "2:5". R1C1 writes "R3" for one row and "R2:R5" for several.
        /// </summary>
        public static string EntireRowAddress(XlReferenceStyle style, int row1, int row2 = 0)
        {
            if (row2 == 0)
            {
                row2 = row1;
            }
            else if (row2 < row1)
            {
                var n = row2;
                row2 = row1;
                row1 = n;
            }
            var sb = new StringBuilder();
            if (style == XlReferenceStyle.xlR1C1) { sb.Append('R'); }
            sb.Append(row1.ToString(CultureInfo.InvariantCulture));
            if (style == XlReferenceStyle.xlA1 || row2 > row1)
            {
                sb.Append(':');
                if (style == XlReferenceStyle.xlR1C1) { sb.Append('R'); }
                sb.Append(row2.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Mirrors EntireRowAddress for columns. A1 always writes a letter range such as "C:C" or
        /// "C:E". R1C1 writes "C3" for one column and "C3:C5" for several.
        /// </summary>
        public static string EntireColumnAddress(XlReferenceStyle style, int col1, int col2 = 0)
        {
            if (col2 == 0)
            {
                col2 = col1;
            }
            else if (col2 < col1)
            {
                var n = col2;
                col2 = col1;
                col1 = n;
            }
            var sb = new StringBuilder();
            if (style == XlReferenceStyle.xlR1C1)
            {
                sb.Append('C');
                sb.Append(col1.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                sb.Append(ColumnNumberToName(col1));
            }
            if (style == XlReferenceStyle.xlA1 || col2 > col1)
            {
                sb.Append(':');
                if (style == XlReferenceStyle.xlR1C1)
                {
                    sb.Append('C');
                    sb.Append(col2.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(ColumnNumberToName(col2));
                }
            }
            return sb.ToString();
        }
    }
}
