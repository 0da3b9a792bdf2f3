/*
 * Wraps a worksheet and fetches its workbook, names, size and used rectangle from Excel only on
 * first access, then reuses the stored values. BookName goes through Book. A size or rectangle
 * that is itself empty is not kept and is fetched again on each access.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
	// caching of workbook/sheet objects and size for faster access
	internal class SheetContext : ISheetContext
	{
		public  Excel.Worksheet Sheet { get; }
		private string _bookName = null;
		private string _sheetName = null;
		private Excel.Workbook _book = null;
		private System.Drawing.Size _sheetSize = new System.Drawing.Size();
		private System.Drawing.Rectangle _usedRectangle = new System.Drawing.Rectangle();

		public SheetContext(Excel.Worksheet worksheet)
		{
			Sheet = worksheet;
		}

		public string BookName { get { if (_bookName == null) _bookName = Book.Name; return _bookName; } }
		public string SheetName { get { if (_sheetName == null) _sheetName = Sheet.Name; return _sheetName; } }
		/// <summary>
		/// Null when the sheet's parent is not a Workbook, in which case the lookup repeats on each
		/// call.
		/// </summary>
		public Excel.Workbook Book { get { if (_book == null) _book = Sheet.Parent as Excel.Workbook; return _book; } }
		public System.Drawing.Size SheetSize { get { if (_sheetSize.IsEmpty) _sheetSize = ExcelSheet.GetSize(Sheet); return _sheetSize; } }
		public System.Drawing.Rectangle UsedRectangle { get { if (_usedRectangle.IsEmpty) _usedRectangle = ExcelSheet.UsedRectangle(Sheet); return _usedRectangle; } }
	}
}
