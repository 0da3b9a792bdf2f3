/*
 * Holds one cell's read result: its column and row offset from the range's top-left corner, plus
 * formulas and value, each null when not read.
 */
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
	public struct FastRangeCell
	{
		public Size Offset { get; private set; }
		public string FormulaA1;
		public string FormulaR1C1;
		public object Value;
		/// <summary>
		/// Any style other than xlA1 returns the R1C1 text.
		/// </summary>
		public string Formula(Excel.XlReferenceStyle refStyle)
		{
			return refStyle == Excel.XlReferenceStyle.xlA1 ? FormulaA1 : FormulaR1C1;
		}

		public FastRangeCell(int offsetCol, int offsetRow)
		{
			Offset = new Size(offsetCol, offsetRow);
			FormulaA1 = null;
			FormulaR1C1 = null;
			Value = null;
		}
	}
}
