using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    /// <summary>   A sheet extenders. </summary>
    public static class ExcelSheet
    {
        #region --------- Collection ----------------------------
        /// <summary>   A Worksheet extension method that smart used range. </summary>
        ///
        /// <param name="wks">  The wks to act on. </param>
        /// <param name="ct">   (Optional) The Cancellation token. </param>
        ///
        /// <returns>   A FastRange. </returns>
        
        public static FastRange SmartUsedRange(this Worksheet wks, 
            CancellationToken ct = default)
        {
            // The search runs over all cells of the sheet and can be stopped through ct.
            return new FastRange(wks.Cells).SmartUsedRange(ct);
        }
        
        /// <summary>   A Worksheet extension method that UN-SMART used rectangle. </summary>
        ///
        /// <param name="wks">  The wks to act on. </param>
        ///
        /// <returns>   A Rectangle. </returns>
        
        public static System.Drawing.Rectangle UsedRectangle(this Worksheet wks) => wks.UsedRange.GetRectangle();

        /// <summary>   A Worksheet extension method that gets a size. </summary>
        ///
        /// <param name="wks">  The wks to act on. </param>
        ///
        /// <returns>   The size. </returns>

        public static System.Drawing.Size GetSize(this Worksheet wks)
        {
            // Width is the column count and height is the row count of the whole sheet grid, not
            // of the used area.
            return new System.Drawing.Size(wks.Columns.Count, wks.Rows.Count);
        }

        /// <summary>   A Worksheet extension method that query if the wks is a valid. </summary>
        ///
        /// <param name="wks">  The wks to act on. </param>
        ///
        /// <returns>   True if valid, false if not. </returns>

        public static bool IsValid(this Worksheet wks)
        {
            try
            {
                // A released sheet may throw rather than return an empty name, so only the
                // disposed-object HResult is mapped to false; any other COM error still propagates
                // to the caller.
                return !string.IsNullOrEmpty(wks?.Name);
            }
            catch (COMException e) when (ErrorHandler.IsObjectDisposedHResult(e.HResult))
            {
                return false;
            }
        }

        /// <summary>   Query if '_sheet1' and '_sheet2' are the same. </summary>
        /// <param name="sheet1">   The first worksheet. </param>
        /// <param name="sheet2">   The second worksheet. </param>
        /// <returns>   True if the two reference the same worksheet, false if not. </returns>
        
        public static bool AreTheSame(dynamic sheet1, dynamic sheet2) =>
            sheet1 == sheet2 || sheet1 != null && sheet2 != null &&
            OleAPI.GetComObjectId(sheet1) == OleAPI.GetComObjectId(sheet2);

        /// <summary>   A Worksheet extension method that gets the worksheet's native unique identifier.</summary>
        ///
        /// <param name="wks">  the worksheet to act on. </param>
        ///
        /// <returns>   The id. </returns>        
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static nint GetId(this Worksheet wks) => OleAPI.GetComObjectId(wks);

        /// <summary>   A dynamic extension method that query if '_sheet is a valid.</summary>
        ///
        /// <param name="sheet">    The worksheet to act on. </param>
        ///
        /// <returns>   True if valid sheet, false if not. </returns>
        
        public static bool IsValidSheet(dynamic sheet)
        {
            if (!(sheet is Worksheet || sheet is Chart))
            {
                return false;
            }
            
            try
            {
                // Note: Some worksheet objects give exceptions here instead of just being empty.
                return !string.IsNullOrEmpty(sheet.Name);

            }
            catch (COMException e) when (ErrorHandler.IsObjectDisposedHResult(e.HResult))
            {
                return false;
            }
        }
        
        /// <summary>   Selects the sheet without an error if not. </summary>
        ///
        /// <param name="sheet">    The worksheet to act on. </param>
        ///
        /// <returns>   True if it succeeds, false if it fails. </returns>
        
        public static bool SafeSelect(dynamic sheet, bool replace = true)
        {
            // Only a Chart whose parent is a Workbook is accepted, because the next step casts
            // Parent to Workbook; for a Worksheet that cast is assumed to hold as well.
            if (!(sheet is Worksheet) && !(sheet is Chart && sheet.Parent is Workbook))
            {
                return false;
            }
            try
            {
                ((Workbook)sheet.Parent).Windows[1].Activate();
                sheet.Select(replace);
                return true;
            }
            catch
            {
                // Any failure, including a missing first window, is reported as false instead of
                // being thrown.
                return false;
            }
        }
        
        /// <summary>   A dynamic WorkSheet extension method that rectangle to range. </summary>
        ///
        /// <param name="worksheet">    The worksheet to act on. </param>
        /// <param name="rectangle">    The rectangle. </param>
        ///
        /// <returns>   A Range. </returns>

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Range RectangleToRange(this Worksheet worksheet, System.Drawing.Rectangle rectangle)
        {
            // Addresses are 1-based, so a rectangle at X=1, Y=1 with Width=2 and Height=3 stands
            // for a 2-column by 3-row block starting at the first cell; zero or negative origins
            // and sizes give null.
            if (rectangle.IsEmpty || rectangle.Width <= 0 || rectangle.Height <= 0
                                  // Note: apparently these numbers (x & y) never 0-based, they are 1-based.
                                    || rectangle.X < 1 || rectangle.Y < 1)
            {
                return null;
            }

            try
            {
                return worksheet.Range[rectangle.RectangleAddress(FormulaStyle.InvariantA1)];
            }
            catch
            {
                // Edge case, probably not likely to happen, but just in case.
                return null;
            }
        }

        /// <summary>   A Worksheet extension method that gets ListObjects from the given Worksheet. </summary>
        ///
        /// <param name="worksheet">    The worksheet to act on. </param>
        ///
        /// <returns>   List of objects. </returns>
        
        public static ListObjects GetListObjects(this Worksheet worksheet)
        {
            ListObjects list = null;

            try
            {
                // A sheet that cannot supply its tables yields null instead of an exception, and
                // callers have to handle that null.
                list = worksheet.ListObjects;
            }
            catch
            {
                // NADA
            }

            return list;
        }
        
        /// <summary>   A Worksheet extension method that query if '_worksheet' has filtered cells. </summary>
        ///
        /// <param name="worksheet">    The worksheet to act on. </param>
        ///
        /// <returns>   True if filtered cells, false if not. </returns>
        
        public static bool HasFilteredCells(this Worksheet worksheet)
        {
            try
            {
                return IsValid(worksheet) &&
                       (worksheet.FilterMode || // This capture all types
                        GetListObjects(worksheet) is {Count: > 0} listObjects &&
                        listObjects.Cast<ListObject>().Any(lo =>
                        {
                            // A table's AutoFilter can be null when the table has no filter, so
                            // the property pattern also treats null as not filtered.
                            return lo.AutoFilter is {FilterMode: true};
                        })
                       );
            }
            catch (COMException e) when (ErrorHandler.IsObjectDisposedHResult(e.HResult))
            {
                return false;
            }
        }
        #endregion
    }
}
