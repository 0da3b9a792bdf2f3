/*
 * Holds a rectangular block of cell contents as a 1-based two-dimensional object array, the same
 * shape Excel uses for multi-cell Value, Value2 and formula properties. Because of that shape, the
 * whole block moves between a sheet and code in one COM call. ReadFromSheet fills the block from a
 * range of exactly the same size. WriteToSheet sizes a target range from a top-left cell and
 * assigns the whole array at once.
 */
using System;
using System.Drawing;
using Microsoft.Office.Interop.Excel;
using Rectangle = System.Drawing.Rectangle;

namespace Lormevia.Common
{
	public class ExcelArray : ICloneable, IEquatable<ExcelArray>
	{
		private Array _data;

		public Size Size { get; private set; }

		public int Height => Size.Height;

		public int Width => Size.Width;

		/// <summary>
		/// Takes height before width, while Size stores width first: ExcelArray(3, 5) gives Size
		/// (5, 3), which is 3 rows by 5 columns.
		/// </summary>
		public ExcelArray(int height, int width)
			: this(new Size(width, height))
		{
		}

		public ExcelArray(Size size)
		{
			Size = size;
			_data = Array.CreateInstance(typeof(object), new int[2] { Height, Width }, new int[2] { 1, 1 });
		}

		private ExcelArray(ExcelArray copyFrom)
		{
			_data = (Array)copyFrom._data.Clone();
			Size = copyFrom.Size;
		}

		public ExcelArray Clone()
		{
			return new ExcelArray(this);
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		public bool Equals(ExcelArray? other)
		{
			if (other == null || Size != other.Size)
			{
				return false;
			}
			for (int i = 1; i <= Size.Height; i++)
			{
				for (int j = 1; j <= Size.Width; j++)
				{
					object? value = _data.GetValue(i, j);
					object? value2 = other._data.GetValue(i, j);
					// Null matches only null; any other cell is compared with the left value's
					// Equals, so an int 1 and a double 1.0 differ.
					if ((value == null) ? (value2 != null) : (!value.Equals(value2)))
					{
						return false;
					}
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			int hash = 843717018;
			// Only the bottom-right block of up to 9 by 9 cells is hashed, which bounds the cost:
			// for 20 rows, the loop covers rows 12 to 20.
			int row = Math.Max(1, Size.Height - 8);
			while (row <= Size.Height)
			{
				int column = Math.Max(1, Size.Width - 8);
				while (column <= Size.Width)
				{
					object? value = this[row, column];
					if (value != null)
					{
						// Because + binds tighter than ^, this is hash * 33 XOR the cell's hash;
						// null cells are skipped.
						hash = (hash << 5) + hash ^ value.GetHashCode();
					}
					column++;
				}
				row++;
			}
			return hash;
		}

		public object? this[RowColumn index]
		{
			get
			{
				return this[index.Row, index.Column];
			}
			set
			{
				this[index.Row, index.Column] = value;
			}
		}

		public object? this[int row, int column]
		{
			get
			{
				return _data.GetValue(row, column);
			}
			set
			{
				_data.SetValue(value, row, column);
			}
		}

		public void SetAll(object? value)
		{
			if (value == null)
			{
				Array.Clear(_data, 1, Height * Width);
				return;
			}
			for (int i = 1; i <= Size.Height; i++)
			{
				for (int j = 1; j <= Size.Width; j++)
				{
					this[i, j] = value;
				}
			}
		}

		public void ReadFromSheet(Range range, CellContentOptions readOptions)
		{
			if (readOptions == CellContentOptions.Nothing)
			{
				return;
			}

			Rectangle rectangle = range.GetRectangle();
			// The size is checked before reading because the returned array replaces _data; an
			// array of another shape would leave Size wrong.
			if (rectangle.Size != Size)
			{
				throw new UnexpectedException("Cannot read data of a wrong size to ExcelArray.");
			}

			object obj;
			try
			{
				obj = readOptions switch
				{
					CellContentOptions.Values => range.Value2,
					CellContentOptions.ValuesWithTypedDates => range.Value,
					CellContentOptions.FormulasA1 => range.GetFormula(FormulaStyle.InvariantA1),
					CellContentOptions.FormulasA1 | CellContentOptions.LocalFormulas => range.GetFormula(FormulaStyle.LocalA1),
					CellContentOptions.FormulasR1C1 => range.GetFormula(FormulaStyle.InvariantR1C1),
					CellContentOptions.FormulasR1C1 | CellContentOptions.LocalFormulas => range.GetFormula(FormulaStyle.LocalR1C1),
					_ => throw new UnexpectedException($"Unsupported readOptions: {readOptions}"),
				};
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				throw new MessageException("Cannot retrieve data from range.");
			}

			// A one-cell range returns a single value rather than an array, so that value is
			// stored in cell (1, 1).
			if (Height == 1 && Width == 1)
			{
				this[1, 1] = obj;
			}
			else if (obj is Array array)
			{
				_data = array;
			}
			else
			{
				throw new UnexpectedException($"Invalid data retrieved from Excel range: {obj}");
			}
		}

		public Range WriteToSheet(Range topLeftCell, CellContentOptions writeOptions)
		{
			try
			{
				// Only the top-left cell of topLeftCell counts; the range grows from it to Height
				// rows by Width columns. With Nothing, the range is returned unwritten.
				Range range = topLeftCell.Cells[1, 1].Resize[Height, Width];

				if (writeOptions != CellContentOptions.Nothing)
				{
					switch (writeOptions)
					{
						case CellContentOptions.Values:
							range.Value2 = _data;
							break;
						case CellContentOptions.ValuesWithTypedDates:
							range.Value = _data;
							break;
						case CellContentOptions.FormulasA1 | CellContentOptions.LocalFormulas:
							// With dynamic arrays on, the Formula2 properties are set through
							// dynamic so they bind at run time; otherwise the classic formula
							// properties are used.
							if (App.Excel.DynamicArrays)
							{
								((dynamic)range).Formula2Local = _data;
							}
							else
							{
								range.FormulaLocal = _data;
							}
							break;
						case CellContentOptions.FormulasA1:
							if (App.Excel.DynamicArrays)
							{
								((dynamic)range).Formula2 = _data;
							}
							else
							{
								range.Formula = _data;
							}
							break;
						case CellContentOptions.FormulasR1C1 | CellContentOptions.LocalFormulas:
							if (App.Excel.DynamicArrays)
							{
								((dynamic)range).Formula2R1C1Local = _data;
							}
							else
							{
								range.FormulaR1C1Local = _data;
							}
							break;
						case CellContentOptions.FormulasR1C1:
							if (App.Excel.DynamicArrays)
							{
								((dynamic)range).Formula2R1C1 = _data;
							}
							else
							{
								range.FormulaR1C1 = _data;
							}
							break;
						default:
							throw new UnexpectedException($"Unsupported writeOptions: {writeOptions}");
					}

					App.Excel.Undo.Clear();
				}

				return range;
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				bool isFormula = (writeOptions & (CellContentOptions.FormulasA1 | CellContentOptions.FormulasR1C1)) != 0;
				bool isSingleFormula = isFormula && Height == 1 && Width == 1;
				// For a single cell holding =A1 on a protected sheet, the text is "Cannot write
				// formula", a line break, "=A1", a blank line and "This may be due to sheet
				// protection." On an unprotected sheet it stops after the formula with no period,
				// and multi-cell values end "Cannot write data."
				string msg = $"Cannot write {(isSingleFormula ? $"formula\n{this[1, 1]}" : isFormula ? "formulas" : "data")}";
				if (topLeftCell.IsOnProtectedSheet())
				{
					msg += $"{(isSingleFormula ? "\n\nThis may be" : "")} due to sheet protection.";
				}
				else if (!isSingleFormula)
				{
					msg += ".";
				}
				throw new MessageException(msg, ex);
			}
		}
	}
}
