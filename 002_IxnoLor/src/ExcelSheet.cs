using System;
using System.Drawing;
using System.Threading;
using mex = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    internal static class ExcelSheet
    {
        /// <summary>
        /// Returns a FastRange covering all visible non-empty cells of given worksheet.
        /// </summary>
        public static FastRange SmartUsedRange(this mex.Worksheet wks, CancellationToken ct = default)
            => new FastRange(wks.Cells).SmartUsedRange(ct);

        /// <summary>
        /// Returns UsedRange of the worksheet.
        /// </summary>
        /// <remarks>
        /// The value may not be valid if the worksheet has been just created.
        /// </remarks>
        public static Rectangle UsedRectangle(this mex.Worksheet wks)
            => ExcelRange.GetRectangle(wks.UsedRange);

        /// <summary>
        /// Returns number of columns and rows in the worksheet.
        /// </summary>
        public static Size GetSize(this mex.Worksheet wks)
            => new Size(wks.Columns.Count, wks.Rows.Count);

        /// <summary>
        /// Returns true if name can be fetched.
        /// </summary>
        public static bool IsValid(this mex.Worksheet wks) 
        {
            try { return !string.IsNullOrEmpty(wks?.Name); }
            catch(System.Runtime.InteropServices.COMException e) 
            {
                // This HRESULT is treated as the sheet having gone away and reported as invalid;
                // any other COM error is rethrown.
                if (e.HResult == unchecked((int)0x800401A8)) return false;
                throw;
            }
        }

        /// <summary>
        /// Activates the worksheet.
        /// </summary>
        public static bool SafeActivate(object sheet)
        {
            // Only worksheets and charts are accepted; anything else returns false without
            // touching Excel.
            if (!(sheet is mex.Worksheet) && !(sheet is mex.Chart))
                return false;

            // Any failure during activation is swallowed and reported as false.
            try
            {
                // Parent should be activated first, if the child is placed in an inactive book.
                ((dynamic)sheet).Parent.Activate();
                ((dynamic)sheet).Activate();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
