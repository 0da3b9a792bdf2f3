/*
 * Holds one cell of a range by its column and row offset, with its value and its formula kept
 * separately in A1 and R1C1 notation.
 */
using Microsoft.Office.Interop.Excel;
using System.Drawing;

namespace Lormevia.Common
{
    public struct FastRangeCell
    {
        /// <summary>
        /// Width is the column offset and Height the row offset, as the int constructor shows.
        /// </summary>
        private readonly Size _offset;
        public string? FormulaA1;
        public string? FormulaR1C1;
        public object? Value;

        public FastRangeCell(Size offset)
        {
            FormulaA1 = null;
            FormulaR1C1 = null;
            Value = null;
            _offset = offset;
        }

        public readonly Size Offset
        {
            get => _offset;
        }

        /// <summary>
        /// Any style other than xlA1 returns the R1C1 formula.
        /// </summary>
        public readonly string? Formula(XlReferenceStyle refStyle)
        {
            return refStyle == XlReferenceStyle.xlA1 ? FormulaA1 : FormulaR1C1;
        }

        public readonly string? Formula(bool isR1C1)
        {
            return isR1C1 ? FormulaR1C1 : FormulaA1;
        }

        /// <summary>
        /// Being a struct, changes made through a copy, such as a list indexer's result, do not
        /// reach the stored cell.
        /// </summary>
        public void SetFormula(bool isR1C1, string? value)
        {
            if (isR1C1)
            {
                FormulaR1C1 = value;
            }
            else
            {
                FormulaA1 = value;
            }
        }

        public FastRangeCell(int offsetCol, int offsetRow) : this(new Size(offsetCol, offsetRow))
        {
        }
    }
}
