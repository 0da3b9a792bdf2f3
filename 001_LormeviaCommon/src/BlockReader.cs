/*
 * Reads the cells of an Excel range through a small cache of rectangular blocks, so most cell
 * lookups do not need their own interop call. GetCell checks that the point lies inside the reader
 * range. It then reuses the last block it hit, or any cached block containing the point, and
 * otherwise builds a new Block around the point. A Block takes its shape from MaxBlockSize,
 * PreferVerticalBlocks and BottomUp, and fetches formulas and/or values for its whole rectangle
 * with one call per requested kind. GetRow and GetColumn walk the range lazily through GetCell.
 */
using Lormevia.Common.PropStore;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Lormevia.Common
{
	public class BlockReader
	{
		/// <summary>
		/// Holds one rectangle's contents as 1-based [row, column] arrays, or a prop store when
		/// typed values could not be read directly.
		/// </summary>
		private class Block
		{
			public Rectangle Rectangle { get; }

			private readonly Array?
				_formulas,
				_formulasR1C1,
				_values;

			private readonly CellContentOptions _readOptions;
			private readonly Point _readerLocation;
			private readonly RangeSinglePropStore?
				_valueStore;

			public Block(Point cell, BlockReader r)
			{
				_readOptions = r.ReadOptions;
				Rectangle readerRect = r.Range.Rectangle;
				_readerLocation = readerRect.Location;
				Point loc = cell;
				Size size = default;
				if (r.BottomUp)
				{
					if (r.PreferVerticalBlocks)
					{
						// The block grows up and left from the cell. Example: cell (4,9), range
						// from (0,0), budget 32768, gives height min(10, 32768) = 10 and width
						// 3276, clipped to 5, so the block covers columns 0-4 and rows 0-9.
						size.Height = Math.Min(loc.Y + 1 - readerRect.Top, r.MaxBlockSize);
						size.Width = r.MaxBlockSize / size.Height;
						if (loc.X + 1 - size.Width < readerRect.Left) size.Width = loc.X + 1 - readerRect.Left;
					}
					else
					{
						size.Width = Math.Min(loc.X + 1 - readerRect.Left, r.MaxBlockSize);
						size.Height = r.MaxBlockSize / size.Width;
						if (loc.Y + 1 - size.Height < readerRect.Top) size.Height = loc.Y + 1 - readerRect.Top;
					}

					// Moves the origin so the block ends on the requested cell rather than
					// starting there.
					loc.X -= size.Width - 1;
					loc.Y -= size.Height - 1;
				}
				else
				{
					if (r.PreferVerticalBlocks)
					{
						// Height runs from the cell to the range bottom, capped by the budget.
						// Width takes what the budget leaves and is clipped at the right edge, so
						// width times height never exceeds MaxBlockSize.
						size.Height = Math.Min(readerRect.Bottom - loc.Y, r.MaxBlockSize);
						size.Width = r.MaxBlockSize / size.Height;
						if (loc.X + size.Width > readerRect.Right) size.Width = readerRect.Right - loc.X;
					}
					else
					{
						size.Width = Math.Min(readerRect.Right - loc.X, r.MaxBlockSize);
						size.Height = r.MaxBlockSize / size.Width;
						if (loc.Y + size.Height > readerRect.Bottom) size.Height = readerRect.Bottom - loc.Y;
					}
				}

				Rectangle = new Rectangle(loc, size);

				// With no content requested, the block is only a rectangle, and Cell returns
				// coordinates alone.
				if (r.ReadOptions == CellContentOptions.Nothing) return;
				var fastRange = new FastRange(Rectangle, r.Range);
				if (fastRange.ExcelRange == null)
				{
					throw new MessageException("Range no longer accessible");
				}
				// Excel returns a scalar rather than an array for a single cell, so the value is
				// wrapped in a 1x1 array with base 1. This gives it the same layout Cell indexes
				// for larger blocks.
				if (size.Height == 1 && size.Width == 1)
				{
					if (r.ReadOptions.HasFlag(CellContentOptions.FormulasA1))
					{
						_formulas = Array.CreateInstance(typeof(string), new int[] { 1, 1 }, new int[] { 1, 1 });
						_formulas.SetValue((string)fastRange.ExcelRange.GetFormula(new FormulaStyle(XlReferenceStyle.xlA1, r.ReadOptions.HasFlag(CellContentOptions.LocalFormulas))), 1, 1);
					}
					if (r.ReadOptions.HasFlag(CellContentOptions.FormulasR1C1))
					{
						_formulasR1C1 = Array.CreateInstance(typeof(string), new int[] { 1, 1 }, new int[] { 1, 1 });
						_formulasR1C1.SetValue((string)fastRange.ExcelRange.GetFormula(new FormulaStyle(XlReferenceStyle.xlR1C1, r.ReadOptions.HasFlag(CellContentOptions.LocalFormulas))), 1, 1);
					}
					if ((r.ReadOptions & (CellContentOptions.Values | CellContentOptions.ValuesWithTypedDates)) != 0)
					{
						_values = Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
						_values.SetValue(
							r.ReadOptions.HasFlag(CellContentOptions.ValuesWithTypedDates)
								? fastRange.ExcelRange.SafeValue()
								: fastRange.ExcelRange.Value2,
							1, 1);
					}
				}
				else
				{
					if (r.ReadOptions.HasFlag(CellContentOptions.FormulasA1)) _formulas = (Array)fastRange.ExcelRange.GetFormula(new FormulaStyle(XlReferenceStyle.xlA1, r.ReadOptions.HasFlag(CellContentOptions.LocalFormulas)));
					if (r.ReadOptions.HasFlag(CellContentOptions.FormulasR1C1)) _formulasR1C1 = (Array)fastRange.ExcelRange.GetFormula(new FormulaStyle(XlReferenceStyle.xlR1C1, r.ReadOptions.HasFlag(CellContentOptions.LocalFormulas)));
					if (r.ReadOptions.HasFlag(CellContentOptions.ValuesWithTypedDates))
					{
						try
						{
							_values = (Array)fastRange.ExcelRange.Value;
						}
						catch (COMException)
						{
							// Keep going, get the values as they are, ignore good for us dates
							_valueStore = new RangeSinglePropStore(new SheetContext(r.Range), new ValuesProp());
							// If the fallback cannot read the range either, the block is not
							// created and the error reaches the caller of GetCell.
							if (!_valueStore.TryToStore(fastRange, default))
							{
								throw new MessageException("Cannot read values from Excel range.");
							}
						}
					}
					else if (r.ReadOptions.HasFlag(CellContentOptions.Values))
					{
						_values = (Array)fastRange.ExcelRange.Value2;
					}
				}
			}

			public FastRangeCell Cell(Point point)
			{
				// The cell's coordinates are relative to the reader range, while array lookups use
				// the offset inside this block. The arrays are row-first and 1-based, hence
				// Height+1 and Width+1.
				var c = new FastRangeCell(point.X - _readerLocation.X, point.Y - _readerLocation.Y);
				Size blockOffset = new Size(point.X - Rectangle.X, point.Y - Rectangle.Y);

				if (_readOptions.HasFlag(CellContentOptions.FormulasA1))
				{
					c.FormulaA1 = _formulas!.GetValue(blockOffset.Height + 1, blockOffset.Width + 1) as string;
				}
				if (_readOptions.HasFlag(CellContentOptions.FormulasR1C1))
				{
					c.FormulaR1C1 = _formulasR1C1!.GetValue(blockOffset.Height + 1, blockOffset.Width + 1) as string;
				}
				if ((_readOptions & (CellContentOptions.Values | CellContentOptions.ValuesWithTypedDates)) != 0)
				{
					// When the typed read failed, values come from the prop store, which is
					// addressed by the offset inside the block.
					c.Value = _valueStore == null
						? _values!.GetValue(blockOffset.Height + 1, blockOffset.Width + 1)
						: _valueStore.GetValue(blockOffset, out _);
				}
				return c;
			}
		}

		public BlockReader(FastRange range, CellContentOptions readOptions)
		{
			Range = range;
			ReadOptions = readOptions;
			// Defaults are 5 cached blocks of at most 32768 cells each.
			MaxBlocks = 5;
			MaxBlockSize = 1024 * 32;
			_blocks = new List<Block>();
		}

		public FastRange Range { get; }

		private readonly List<Block> _blocks;
		private Block? _last;

		public CellContentOptions ReadOptions { get; }
		public int MaxBlocks { get; set; }
		public int MaxBlockSize { get; set; }
		public bool PreferVerticalBlocks { get; set; }
		public bool BottomUp { get; set; }

		public FastRangeCell GetCell(Point point)
		{
			/* We want to cache the last block request, and create new blocks around that request.
			 */

			// Verify this request is legal
			if (!Range.Rectangle.Contains(point)) throw new UnexpectedException("Requested cell is outside of the block reader range");

			if (_last != null)
			{
				// Dropping a stale hit sends the lookup to the full list search below.
				if (!_last.Rectangle.Contains(point)) _last = null;
			}

			if (_last == null)
			{
				for (var b = 0; b < _blocks.Count; b++)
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
				// New blocks go to the front and hits are not moved forward, so the last entry is
				// the oldest block created, and it is the one evicted.
				if (_blocks.Count == MaxBlocks) _blocks.RemoveAt(_blocks.Count - 1);
				_last = new Block(point, this);
				_blocks.Insert(0, _last);
			}
			return _last.Cell(point);
		}

		public IEnumerable<FastRangeCell> GetColumn(int x)
		{
			// Evaluated lazily, so an x outside the range throws only when enumeration reaches
			// GetCell.
			for (var y = Range.Rectangle.Y; y < Range.Rectangle.Bottom; y++)
				yield return GetCell(new Point(x, y));
		}

		public IEnumerable<FastRangeCell> GetRow(int y)
		{
			// Reads left to right, so the block chosen for the first cell usually serves the cells
			// that follow.
			for (var x = Range.Rectangle.X; x < Range.Rectangle.Right; x++)
				yield return GetCell(new Point(x, y));
		}
	}
}
