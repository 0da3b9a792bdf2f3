/*
 * Serves single cells of a FastRange by reading whole rectangles of up to 65536 cells from Excel
 * in one call and caching up to five of them. GetCell checks the block that answered last, then
 * the other cached blocks, and only then builds a new Block anchored at the requested point.
 * GetRow and GetColumn go through GetCell, so neighbouring reads share blocks.
 */
using System.Collections.Generic;
using System.Drawing;
using Lormevia.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor
{
	class BlockReader
	{
		public FastRange Range { get; }
		public CellContentOptions ReadOptions { get; }
		/// <summary>
		/// Set these before reading; they only shape blocks built afterwards. Vertical blocks take
		/// as many rows as remain, and the width comes from what is left of the cell budget.
		/// </summary>
		public bool PreferVerticalBlocks { get; set; }
		public bool BottomUp { get; set; }

		/// <summary>
		/// Newest block first. Found blocks are never moved forward, so when the list is full the
		/// block inserted earliest is the one dropped.
		/// </summary>
		List<Block> _blocks = new List<Block>();
		const int MaxBlocks = 5;
		const int MaxBlockSize = 65536;

		class Block
		{
			readonly System.Array _formulas;
			readonly System.Array _formulasR1C1;
			readonly System.Array _values;
			readonly CellContentOptions _readOptions;
			readonly FastRange _range;

			public Rectangle Rectangle { get; }

			public Block(Point cell, FastRange range, CellContentOptions readOptions, bool preferVertical, bool bottomUp)
			{
				_readOptions = readOptions;
				_range = range;
				Size size = new Size();
				// Bottom-up sizes count from the range's top or left edge to the requested cell
				// inclusive, then the corner is shifted so the block ends at that cell. For
				// example, with Top=0, Left=0, cell (3,99) and vertical blocks: height 100, width
				// 655, which is clipped to 4, so the corner moves to (0,0).
				if (bottomUp)
				{
					if (preferVertical)
					{
						size.Height = System.Math.Min(cell.Y + 1 - range.Rectangle.Top, MaxBlockSize);
						size.Width = MaxBlockSize / size.Height;

						if (cell.X + 1 - size.Width < range.Rectangle.Left)
							size.Width = cell.X + 1 - range.Rectangle.Left;
					}
					else
					{
						size.Width = System.Math.Min(cell.X + 1 - range.Rectangle.Left, MaxBlockSize);
						size.Height = MaxBlockSize / size.Width;

						if (cell.Y + 1 - size.Height < range.Rectangle.Top)
							size.Height = cell.Y + 1 - range.Rectangle.Top;
					}

					cell.X -= size.Width - 1;
					cell.Y -= size.Height - 1;
				}
				else
				{
					if (preferVertical)
					{
						// Rectangle.Bottom is exclusive, so Bottom - Y counts the rows from the
						// cell to the end, inclusive. With 10 rows left, the width becomes 6553
						// before clipping to Right.
						size.Height = System.Math.Min(range.Rectangle.Bottom - cell.Y, MaxBlockSize);
						size.Width = MaxBlockSize / size.Height;

						if (cell.X + size.Width > range.Rectangle.Right)
							size.Width = range.Rectangle.Right - cell.X;
					}
					else
					{
						size.Width = System.Math.Min(range.Rectangle.Right - cell.X, MaxBlockSize);
						size.Height = MaxBlockSize / size.Width;

						if (cell.Y + size.Height > range.Rectangle.Bottom)
							size.Height = range.Rectangle.Bottom - cell.Y;
					}
				}

				Rectangle = new Rectangle(cell, size);

				// With no options, Excel is never touched, the arrays stay null and Cell returns
				// only offsets.
				if (readOptions == CellContentOptions.None)
					return;

				Excel.Range valueRange = range.Worksheet.Range[ExcelRange.RectangleAddress(Rectangle)];

				// Excel returns a plain scalar for a single cell. Wrapping it in a 1-based 1x1
				// array matches the multi-cell result, so Cell can index both the same way.
				if (size.Height == 1 && size.Width == 1)
				{
					if (readOptions.HasFlag(CellContentOptions.FormulasA1))
					{
						_formulas = System.Array.CreateInstance(typeof(string), new[] { 1, 1 }, new[] { 1, 1 });
						_formulas.SetValue((string)ExcelRange.GetFormula(valueRange, Excel.XlReferenceStyle.xlA1), 1, 1);
					}

					if (readOptions.HasFlag(CellContentOptions.FormulasR1C1))
					{
						_formulasR1C1 = System.Array.CreateInstance(typeof(string), new[] { 1, 1 }, new[] { 1, 1 });
						_formulasR1C1.SetValue((string)ExcelRange.GetFormula(valueRange, Excel.XlReferenceStyle.xlR1C1), 1, 1);
					}

					if (readOptions.HasFlag(CellContentOptions.Values))
					{
						_values = System.Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
						_values.SetValue(valueRange.Value, 1, 1);
					}
				}
				else
				{
					if (readOptions.HasFlag(CellContentOptions.FormulasA1))
						_formulas = (System.Array)ExcelRange.GetFormula(valueRange, Excel.XlReferenceStyle.xlA1);
					if (readOptions.HasFlag(CellContentOptions.FormulasR1C1))
						_formulasR1C1 = (System.Array)ExcelRange.GetFormula(valueRange, Excel.XlReferenceStyle.xlR1C1);
					if (readOptions.HasFlag(CellContentOptions.Values))
						_values = (System.Array)valueRange.Value;
				}
			}

			public FastRangeCell Cell(Point point)
			{
				// Offset is relative to the whole range. The array indices are 1-based, row first,
				// and relative to this block's corner.
				return new FastRangeCell(point.X - _range.Rectangle.X, point.Y - _range.Rectangle.Y)
				{
					FormulaA1 = _readOptions.HasFlag(CellContentOptions.FormulasA1) ? (string)(_formulas.GetValue(point.Y - Rectangle.Y + 1, point.X - Rectangle.X + 1)) : null,
					FormulaR1C1 = _readOptions.HasFlag(CellContentOptions.FormulasR1C1) ? (string)(_formulasR1C1.GetValue(point.Y - Rectangle.Y + 1, point.X - Rectangle.X + 1)) : null,
					Value = _readOptions.HasFlag(CellContentOptions.Values) ? _values.GetValue(point.Y - Rectangle.Y + 1, point.X - Rectangle.X + 1) : null
				};
			}
		}

		Block _last;

		public BlockReader(FastRange range, CellContentOptions readOptions)
		{
			Range = range;
			ReadOptions = readOptions;
		}

		public FastRangeCell GetCell(Point point)
		{
			// Points outside the range fail here, before any block is consulted or built.
			if (!Range.Rectangle.Contains(point))
				throw new UnexpectedException("Requested cell is outside of the block reader range");

			if (_last != null)
			{
				if (!_last.Rectangle.Contains(point))
					_last = null;
			}

			if (_last == null)
			{
				for (int b = 0; b < _blocks.Count; b++)
				{
					if (_blocks[b].Rectangle.Contains(point))
					{
						_last = _blocks[b];
						break;
					}
				}
			}

			if (_last == null)
			{
				if (_blocks.Count == MaxBlocks)
					_blocks.RemoveAt(_blocks.Count - 1);

				// The new block covers the point by construction, because its rectangle starts or
				// ends at it.
				_last = new Block(point, Range, ReadOptions, PreferVerticalBlocks, BottomUp);
				_blocks.Insert(0, _last);
			}

			return _last.Cell(point);
		}

		public IEnumerable<FastRangeCell> GetColumn(int x)
		{
			// Lazy: each step calls GetCell, so a long column reuses the cached block instead of
			// reading one cell at a time.
			for (int y = Range.Rectangle.Y; y < Range.Rectangle.Bottom; y++)
				yield return GetCell(new Point(x, y));
		}

		public IEnumerable<FastRangeCell> GetRow(int y)
		{
			for (int x = Range.Rectangle.X; x < Range.Rectangle.Right; x++)
				yield return GetCell(new Point(x, y));
		}
	}
}
