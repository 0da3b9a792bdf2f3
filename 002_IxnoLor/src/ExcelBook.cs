/*
 * Helpers that look up open workbooks and their worksheets through App.ExcelApp, activate a
 * workbook, and create a workbook cut down to one sheet. Lookups and activation report failure as
 * null or false instead of throwing.
 */
using mex = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
    internal static class ExcelBook
    {
        public static mex.Workbook Get(string name)
        {
            try
            {
                return App.ExcelApp.Workbooks[name];
            }
            catch
            {
                return null;
            }
        }

        public static mex.Worksheet GetWorksheet(this mex.Workbook workbook, string name)
        {
            try
            {
                // A null workbook gives null, and so does a chart sheet with that name, because
                // the as cast fails.
                return workbook?.Worksheets[name] as mex.Worksheet;
            }
            catch
            {
                return null;
            }
        }

        public static bool SafeActivate(this mex.Workbook workbook)
        {
            if (workbook == null)
                return false;
            try
            {
                if (App.ExcelApp.ActiveWorkbook.Name != workbook.Name)
                    workbook.Activate();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static mex.Workbook NewSingleSheetWorkbook()
        {
            var app = App.ExcelApp;

            var prev = app.DisplayAlerts;
            var wbk = (mex.Workbook)(app.Workbooks.Add());
            try
            {
                // Alerts are off while deleting so Excel asks for no confirmation, and the finally
                // restores the previous setting even if a delete throws.
                app.DisplayAlerts = false;
                while (wbk.Worksheets.Count > 1)
                    wbk.Worksheets[1].Delete();
            }
            finally
            {
                app.DisplayAlerts = prev;
            }

            return wbk;
        }
    }
}
