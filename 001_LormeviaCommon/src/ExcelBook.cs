/*
 * Extension helpers for the Excel workbook COM object look up workbooks, sheets and styles by name
 * through late binding. When a lookup fails, they return null or false instead of throwing.
 * SafeActivate and NewSingleSheetWorkbook change Excel state, and NewSingleSheetWorkbook puts the
 * alerts setting back afterwards.
 */
using System.Runtime.CompilerServices;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
	public static class ExcelBook
	{
		public static Workbook? Get(string name)
		{
			dynamic? excel = App.ExcelApp;
			try
			{
				return excel.Workbooks[name];
			}
			catch
			{
				return null;
			}
		}

		public static bool IsValid(this Workbook? wkb)
		{
			try
			{
				return !string.IsNullOrEmpty(wkb?.Name);
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				// A disposed workbook reads as invalid; any other COM error is rethrown.
				if (ErrorHandler.IsObjectDisposedHResult(ex.HResult))
				{
					return false;
				}
				throw;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static System.IntPtr GetId(this Workbook wkb) => OleAPI.GetComObjectId(wkb);

		public static Worksheet? GetWorksheet(this Workbook? workbook, string name)
		{
			dynamic? wkb = workbook;
			try
			{
				return wkb?.Worksheets[name] as Worksheet;
			}
			catch
			{
				return null;
			}
		}

		public static object? GetSheet(this Workbook? workbook, string name)
		{
			dynamic? wkb = workbook;
			try
			{
				// Sheets also holds chart sheets, so the result is typed as object.
				return wkb?.Sheets[name];
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The workbook's cell style of that name, or null when it has none.
		/// </summary>
		public static Style? GetStyle(this Workbook? workbook, string name)
		{
			dynamic? wkb = workbook;
			try
			{
				return wkb?.Styles[name] as Style;
			}
			catch
			{
				return null;
			}
		}

		public static bool SafeActivate(this Workbook? workbook)
		{
			// A null workbook returns false without touching Excel.
			if (workbook == null)
				return false;

			dynamic? wkb = workbook;
			try
			{
				// Activating the workbook that is already active raises an exception.
				if (App.ExcelApp.ActiveWorkbook.Name != wkb!.Name)
				{
					wkb.Windows[1].Activate();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static Workbook NewSingleSheetWorkbook()
		{
			Application excel = App.ExcelApp;
			bool displayAlerts = excel.DisplayAlerts;
			dynamic wkb = excel.Workbooks.Add();
			try
			{
				// Alerts are switched off so that deleting sheets raises no confirmation prompt;
				// the finally block restores the previous setting even if a delete fails.
				App.ExcelApp.DisplayAlerts = false;
				// Remove sheets of the new workbook until one is left
				while (wkb.Worksheets.Count > 1)
					wkb.Worksheets[1].Delete();
			}
			finally
			{
				excel.DisplayAlerts = displayAlerts;
			}

			return wkb;
		}
	}
}
