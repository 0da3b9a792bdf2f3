/*
 * Describes a block of worksheet cells by its Rectangle and by workbook and sheet ids, and
 * resolves the Excel COM range only when ExcelRange is read, caching it until UnlinkFromExcel
 * clears it. Set operations, splitting, block division and growing work only on the Rectangle and
 * sheet id. They create new FastRanges that reuse the parent's worksheet and ids without calling
 * Excel. Cells reads formulas and values in bands of at most 1000×1000 and yields one
 * FastRangeCell per cell, with offsets relative to this range's top-left. SmartUsedRange and
 * ShrinkToValues narrow very large ranges by probing Excel with End navigation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
	public class FastRange : IEquatable<FastRange>
	{
		#region Fields

		/// <summary>
		/// Cached COM range; null means unlinked, and it is filled lazily from Rectangle and
		/// Worksheet.
		/// </summary>
		private Excel.Range _excelRange;

		#endregion

		#region Properties

		public Rectangle Rectangle { get; }
		public Excel.Worksheet Worksheet { get; }
		public Excel.Workbook GetWorkbook() => (Excel.Workbook)Worksheet.Parent;

		/// <summary>
		/// Sheet and book ids are taken from ExcelSheet.GetId and ExcelBook.GetId; equality and
		/// every set operation compare SheetId, not the Worksheet object.
		/// </summary>
		public IntPtr SheetId { get; private set; }
		public IntPtr BookId { get; private set; }

		/// <summary>
		/// Reports only whether a COM range is cached; unlike ExcelRange it never triggers a
		/// lookup.
		/// </summary>
		public bool IsLinked => _excelRange != null;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public Excel.Range ExcelRange
		{
			get 
			{ 
				// After UnlinkFromExcel the next read resolves the range again from the stored
				// Rectangle, so a cached link can be dropped and rebuilt at any time.
				if (_excelRange == null)
					_excelRange = ExcelSheet.RectangleToRange(Worksheet, Rectangle);
				return _excelRange; 
			}
		}

		/// <summary>
		/// Turns a null result from RectangleToRange into a user-facing error.
		/// </summary>
		public Excel.Range ExcelRangeOrThrow => ExcelRange ?? throw new MessageException("Cells not accessible.");

		#endregion

		#region Constructors

		public void UnlinkFromExcel()
		{
			_excelRange = null;
		}

		public void LinkToExcel()
		{
			// The value is discarded; reading the property is what creates and caches the link.
			var r = ExcelRange;
		}

		/// <summary>
		/// Keeps the passed range as the cache, so a range built this way starts linked and needs
		/// no later lookup.
		/// </summary>
		public FastRange(Excel.Range range)
		{
			if (range == null)
				throw new ArgumentNullException(nameof(range));

			Worksheet = range.Worksheet;
			AssignIds();
			Rectangle = Lormevia.Common.ExcelRange.GetRectangle(range);

			_excelRange = range;
		}

		/// <summary>
		/// Starts unlinked; the COM range is only looked up on first ExcelRange access.
		/// </summary>
		public FastRange(Rectangle rectangle, Excel.Worksheet worksheet)
		{
			Rectangle = rectangle;
			Worksheet = worksheet;
			AssignIds();
		}

		/// <summary>
		/// The long cast prevents int overflow: a full sheet of 1048576 rows by 16384 columns has
		/// 17179869184 cells.
		/// </summary>
		public long Area => (long)Rectangle.Height * Rectangle.Width;

		/// <summary>
		/// Copies the ids instead of querying Excel, which is why every derived range in this class
		/// is built through this constructor.
		/// </summary>
		public FastRange(Rectangle rectangle, FastRange sameWorksheetRange)
		{
			Rectangle = rectangle;
			this.Worksheet = sameWorksheetRange.Worksheet;
			this.SheetId = sameWorksheetRange.SheetId;
			this.BookId = sameWorksheetRange.BookId;
		}

		private void AssignIds()
		{
			BookId = ExcelBook.GetId((Excel.Workbook)Worksheet.Parent);
			SheetId = ExcelSheet.GetId(Worksheet);
		}

		#endregion

		#region Set operations

		/// <summary>
		/// Ranges on different sheets never intersect or contain each other, even with overlapping
		/// rectangles.
		/// </summary>
		public bool IntersectsWith(FastRange frange)
			=> SheetId == frange.SheetId && Rectangle.IntersectsWith(frange.Rectangle);

		public bool Contains(FastRange other)
			=> SheetId == other.SheetId && Rectangle.Contains(other.Rectangle);

		/// <summary>
		/// Returns null for different sheets or no overlap, and returns this when the overlap is
		/// the whole range, so an existing cached link is kept.
		/// </summary>
		public FastRange Intersect(FastRange other)
		{
			if (SheetId != other.SheetId)
				return null;

			var r = other.Rectangle;
			r.Intersect(Rectangle);

			// Rectangle.Intersect leaves a zero width or height when rectangles only touch or do
			// not overlap.
			if (r.Width == 0 || r.Height == 0)
				return null;

			if (r == Rectangle)
				return this;

			return new FastRange(r, this);
		}

		/// <summary>
		/// ShorterSide halves the width when the range is taller than wide and has more than one
		/// column, or when it is a single row; otherwise it halves the height. Example: 10 rows × 4
		/// columns gives two 10×2 parts. Odd lengths put the extra cell in the second part (height
		/// 5 → 2 and 3). Returns null when the chosen side has length 1.
		/// </summary>
		public List<FastRange> SplitInTwo(SplitMode mode)
		{
			var rect = Rectangle;

			if (mode == SplitMode.ShorterSide)
				mode = rect.Height > rect.Width && rect.Width > 1 || rect.Height == 1
					? SplitMode.Vertically
					: SplitMode.Horizontally;

			if (mode == SplitMode.LongerSide)
				mode = rect.Width > rect.Height ? SplitMode.Vertically : SplitMode.Horizontally;

			if (mode == SplitMode.Horizontally && rect.Height > 1)
				return new List<FastRange>(2)
				{
					new FastRange(new Rectangle(x: rect.X, y: rect.Y, width: rect.Width, height: rect.Height / 2), this),
					new FastRange(new Rectangle(x: rect.X, y: rect.Y + rect.Height / 2, width: rect.Width, height: rect.Height - rect.Height / 2), this),
				};

			if (mode == SplitMode.Vertically && rect.Width > 1)
				return new List<FastRange>(2)
				{
					new FastRange(new Rectangle(x: rect.X, y: rect.Y, width: rect.Width / 2, height: rect.Height), this),
					new FastRange(new Rectangle(x: rect.X + rect.Width / 2, y: rect.Y, width: rect.Width - rect.Width / 2, height: rect.Height), this),
				};

			return null;
		}

		/// <summary>
		/// True only for an exact tiling, e.g. a 6-row by 4-column range with 3×2 blocks.
		/// </summary>
		public bool CanBeDividedIntoBlocks(Size size)
		{
			var area = Rectangle.Size;
			return size.Height <= area.Height && size.Width <= area.Width &&
				area.Height % size.Height == 0 && area.Width % size.Width == 0;
		}

		/// <summary>
		/// Tiles row by row from the top-left and trims the last row and column of blocks. Example:
		/// a 5×5 range with 2×2 blocks gives 9 blocks, the right column 1 wide and the bottom row 1
		/// high. A block at least as large as the range returns just this.
		/// </summary>
		public List<FastRange> DivideIntoBlocks(Size size)
		{
			var result = new List<FastRange>();
			var range = Rectangle;

			if (size.Height >= range.Height && size.Width >= range.Width)
			{
				result.Add(this);
				return result;
			}

			for (int row = 1; row <= range.Height; row += size.Height)
				for (int column = 1; column <= range.Width; column += size.Width)
				{
					var r = new Rectangle(range.X + column - 1, range.Y + row - 1, size.Width, size.Height);

					// Trim to range dimensions
					if (r.Right > range.Right)
						r.Width -= r.Right - range.Right;
					if (r.Bottom > range.Bottom)
						r.Height -= r.Bottom - range.Bottom;

					result.Add(new FastRange(r, this));
				}

			return result;
		}

		#endregion

		#region Equality

		/// <summary>
		/// Equality uses only Rectangle and SheetId; BookId and whether the range is linked are
		/// ignored, and GetHashCode matches that.
		/// </summary>
		public override bool Equals(object obj) => Equals(obj as FastRange);
		public bool Equals(FastRange other) => other != null && Rectangle == other.Rectangle && SheetId == other.SheetId;
		public static bool operator ==(FastRange a, FastRange b) => a is null ? b is null : a.Equals(b);
		public static bool operator !=(FastRange a, FastRange b) => !(a == b);
		public override int GetHashCode() => unchecked(22921 * 5167 + Rectangle.GetHashCode()) * 5167 + SheetId.GetHashCode();

		#endregion

		#region Operations

		/// <summary>
		/// When linked, checks that the cached COM range still spans the stored rectangle; when
		/// unlinked, only checks that the worksheet is still valid.
		/// </summary>
		public bool IsValid()
		{
			if (Rectangle.IsEmpty) return false;
			return _excelRange != null ? Rectangle == Lormevia.Common.ExcelRange.GetRectangle(_excelRange) : ExcelSheet.IsValid(Worksheet);
		}

		/// <summary>
		/// Drops the workbook name when the context is the same book but always keeps the sheet
		/// name; the ISheetContext overload below also drops the sheet name on the same sheet.
		/// </summary>
		public ExcelReference GetReference(FormulaStyle style, IBookContext context)
			=> ExcelReference.FromParts(style, Lormevia.Common.ExcelRange.RectangleAddress(Rectangle, style), context, BookId == context.BookId ? string.Empty : GetWorkbook().Name, Worksheet.Name);

		public ExcelReference GetReference(FormulaStyle style, ISheetContext context)
			=> ExcelReference.FromParts(style, Lormevia.Common.ExcelRange.RectangleAddress(Rectangle, style), context, BookId == context.BookId ? string.Empty : GetWorkbook().Name, SheetId == context.SheetId ? string.Empty : Worksheet.Name);

		/// <summary>
		/// Extends the range by one cell in the given direction; Left and Up move the origin.
		/// Example: X=3, Width=2 grown Left gives X=2, Width=3.
		/// </summary>
		public FastRange Grow(Direction direction)
			=> new FastRange(new Rectangle(
				x: this.Rectangle.X - (direction == Direction.Left ? 1 : 0),
				y: this.Rectangle.Y - (direction == Direction.Up ? 1 : 0),
				width: this.Rectangle.Width + ((direction == Direction.Right || direction == Direction.Left) ? 1 : 0),
				height: this.Rectangle.Height + ((direction == Direction.Down || direction == Direction.Up) ? 1 : 0)), this);

		/// <summary>
		/// A part equal to the whole range is returned as this, keeping its link.
		/// </summary>
		public IEnumerable<FastRange> GetNonOverlappingParts(Rectangle other) =>
			RectangleSplit.GetNonOverlappingParts(Rectangle, other)
				.Select(r => r == Rectangle ? this : new FastRange(r, this));

		/// <summary>
		/// An empty argument makes it query the sheet's used rectangle. With no overlap it returns
		/// the top-left cell instead of an empty range, so callers always get at least one cell.
		/// </summary>
		public FastRange GetUsedRange(Rectangle usedRect = default)
		{
			if (usedRect.IsEmpty)
				usedRect = ExcelSheet.UsedRectangle(Worksheet);

			var intersection = Rectangle.Intersect(usedRect, Rectangle);
			if (intersection == Rectangle) return this;

			if (intersection.Width == 0 || intersection.Height == 0)
				intersection = new Rectangle(Rectangle.Location, new Size(1, 1));

			return new FastRange(intersection, this);
		}

		/// <summary>
		/// Shrinks the range, assuming there is a single contiguous range of data within, starting at the upper left.
		/// </summary>
		public FastRange SmartUsedRange(System.Threading.CancellationToken ct = default)
		{
			var usedRng = GetUsedRange();
			// Used ranges up to one million cells are returned without probing Excel further.
			if (usedRng.Area <= 1000000)
				return usedRng;

			return usedRng.ShrinkToValues(ct);
		}

		/// <summary>
		/// Probes the bottom row (its first and last 100 columns) with End(xlUp) to find the
		/// tallest data, and the right column (its first and last 1000 rows) with End(xlToLeft) to
		/// find the widest. Columns and rows between the two pads are not probed. The result keeps
		/// the top-left corner.
		/// </summary>
		private FastRange ShrinkToValues(System.Threading.CancellationToken ct)
		{
			const int columnPad = 100;
			const int rowPad = 1000;

			// Starts at 1×1 and only grows through Math.Max, so the result is never empty.
			var newSize = new Size(1, 1);

			void
			probeLine(Rectangle padRec, Excel.XlDirection direction)
			{
				var padRng = new FastRange(padRec, this);
				// A non-empty cell on the edge line means data reaches the edge, so its own
				// position counts and scanning of that line stops; for an empty cell, End jumps to
				// the last data in that direction.
				foreach (var c in padRng.Cells(CellContentOptions.Values, false))
				{
					Point result;
					if (c.Value is null)
					{
						var r = padRng.SingleCell(c).ExcelRange.End[direction];
						result = new Point(r.Column, r.Row);
					}
					else
						result = padRec.Location + c.Offset;

					// End returns sheet coordinates, so they are converted to a size from the
					// range origin: with Rectangle.Y=1 and End landing on row 250, Height becomes
					// 250.
					if (direction == Excel.XlDirection.xlUp)
						newSize.Height = Math.Max(newSize.Height, result.Y - Rectangle.Y + 1);
					else
						newSize.Width = Math.Max(newSize.Width, result.X - Rectangle.X + 1);

					if (c.Value != null) break;
					ct.ThrowIfCancellationRequested();
				}
			};

			// first pass: up
			var right = Math.Min(Rectangle.X + columnPad - 1, Rectangle.Right - 1);
			// right is the last column of the first pad: with X=1 and Right=16385, the bottom row
			// is probed in columns 1 to 100.
			probeLine(new Rectangle(Rectangle.X, Rectangle.Bottom - 1, right - Rectangle.X + 1, 1), Excel.XlDirection.xlUp);
			// The second pad runs only if columns remain beyond the first pad and full height was
			// not reached; left is clamped to right+1 so the pads never overlap.
			if (right < Rectangle.Right - 1 && newSize.Height < Rectangle.Height)
			{
				var left = Math.Max(Rectangle.Right - columnPad, right + 1);
				if (left < Rectangle.Right)
					probeLine(new Rectangle(left, Rectangle.Bottom - 1, Rectangle.Right - left, 1), Excel.XlDirection.xlUp);
			}

			// second pass: to the left
			var bottom = Math.Min(Rectangle.Y + rowPad - 1, Rectangle.Bottom - 1);
			// The same two-pad probe along the right column, with 1000-row pads and the width as
			// target.
			probeLine(new Rectangle(Rectangle.Right - 1, Rectangle.Y, 1, bottom - Rectangle.Y + 1), Excel.XlDirection.xlToLeft);
			if (bottom < Rectangle.Bottom - 1 && newSize.Width < Rectangle.Width)
			{
				var top = Math.Max(Rectangle.Bottom - rowPad, bottom + 1);
				if (top < Rectangle.Bottom)
					probeLine(new Rectangle(Rectangle.Right - 1, top, 1, Rectangle.Bottom - top), Excel.XlDirection.xlToLeft);
			}

			return newSize == Rectangle.Size ? this : new FastRange(new Rectangle(Rectangle.Location, newSize), this);
		}

		/// <summary>
		/// A single cell counts as blank when invalid or when its A1 formula is an empty string.
		/// Larger ranges count as blank when SpecialCells finds neither formulas nor constants;
		/// Excel throws when no cells match, and any exception here is read as none found.
		/// </summary>
		public bool IsBlank()
		{
			if (Area == 1)
			{
				if (!IsValid()) return true;
				return ExcelRange?.GetFormulaA1(false) is string s && s.Length == 0;
			}

			foreach (var xlType in new[] { Excel.XlCellType.xlCellTypeFormulas, Excel.XlCellType.xlCellTypeConstants })
				try
				{
					ExcelRange?.SpecialCells(xlType, Type.Missing);
					return false;
				}
				catch
				{ }

			return true;
		}

		public IEnumerable<FastRangeCell> Cells(CellContentOptions options, bool restrictToUsedRange)
		{
			Rectangle rect;
			if (!restrictToUsedRange)
				rect = Rectangle;
			else
				rect = Rectangle.Intersect(ExcelSheet.UsedRectangle(Worksheet), Rectangle);

			// Offset of the area read from this range's origin; zero when nothing overlaps.
			var origin = rect.IsEmpty ? Size.Empty : new Size(rect.X - Rectangle.X, rect.Y - Rectangle.Y);

			FormulaStyle formulaA1 = new FormulaStyle(Excel.XlReferenceStyle.xlA1, options.HasFlag(CellContentOptions.LocalFormulas));
			FormulaStyle formulaR1C1 = new FormulaStyle(Excel.XlReferenceStyle.xlR1C1, options.HasFlag(CellContentOptions.LocalFormulas));

			const int maxSide = 1000;

			ISheetContext readContext = null;

			// Band counts round up: a height of 2500 gives bands 0, 1 and 2, the last with height
			// 1000 - (3000 - 2500) = 500.
			for (var rowBand = 0; rowBand <= (rect.Height - 1) / maxSide; rowBand++)
				for (var columnBand = 0; columnBand <= (rect.Width - 1) / maxSide; columnBand++)
				{
					// Section coordinates are offsets from this range's origin, so yielded cells
					// carry range-relative offsets.
					var section = new Rectangle(origin.Width + columnBand * maxSide, origin.Height + rowBand * maxSide,
									maxSide - Math.Max((columnBand + 1) * maxSide - rect.Width, 0), maxSide - Math.Max((rowBand + 1) * maxSide - rect.Height, 0));
					// One-cell sections take the else branch because Excel returns a scalar, not
					// an array, for one cell.
					if (section.Height > 1 || section.Width > 1)
					{
						System.Array aFormula = null, vValues = null, rFormula = null;
						Lormevia.Common.PropStore.RangeSinglePropStore sValues = null;

						// With Nothing the cells carry only offsets and Excel is not read.
						if (options != CellContentOptions.Nothing)
						{
							var fr = new FastRange(new Rectangle(Rectangle.X + section.X, Rectangle.Y + section.Y, section.Width, section.Height), this);
							var range = fr.ExcelRange ?? throw new MessageException("Cells not accessible");

							if (options.HasFlag(CellContentOptions.FormulasA1))
								aFormula = (System.Array)range.GetFormula(formulaA1);

							if (options.HasFlag(CellContentOptions.FormulasR1C1))
								rFormula = (System.Array)range.GetFormula(formulaR1C1);

							if (options.HasFlag(CellContentOptions.Values) || options.HasFlag(CellContentOptions.ValuesWithTypedDates))
							{
								try
								{
									vValues = options.HasFlag(CellContentOptions.ValuesWithTypedDates)
										// .get_Value(Type.Missing) instead of .Value or .Value2
										// get_Value returns DateTime for dates
										// .Value and .Value2, which should be equivalent, return double
										// mind that PS does not understand get_Value with optional 
										// parameters such as .get_Value(Missing.Value)
										? range.get_Value(Type.Missing)
										: range.Value2;
								}
								catch (System.Runtime.InteropServices.COMException) when (options.HasFlag(CellContentOptions.ValuesWithTypedDates))
								{
									// there are two problems with reading ValuesWithTypedDates:
									// 1. There is a bug in Excel that makes it fail in this specific case
									// 2. There is no way to detect if this is the exact case reading will fail on:
									// All we can do is then to try reading the value the slow way
									if (readContext == null) 
										readContext = new SheetContext(this);
									// The read context is created once and reused for every
									// section that needs the slow path.
									sValues = new Lormevia.Common.PropStore.RangeSinglePropStore(readContext, new Lormevia.Common.PropStore.ValuesProp());
									if (!sValues.TryToStore(fr, default))
										throw new MessageException("Cannot read values from Excel range.");
								}
								catch (Exception ex)
								{
									// Any other failure, including a COMException when typed dates
									// were not requested, is wrapped in a MessageException.
									throw new MessageException("Cells not accessible: " + ex.Message, ex);
								}
							}
						}

						// Arrays from Excel are 1-based, hence the +1 on both indices; the
						// slow-path store takes zero-based offsets instead.
						for (int row = 0; row < section.Height; row++)
							for (int col = 0; col < section.Width; col++)
							{
								var item = new FastRangeCell(section.X + col, section.Y + row);

								if (options.HasFlag(CellContentOptions.FormulasA1))
									item.FormulaA1 = aFormula.GetValue(row + 1, col + 1) as string;

								if (options.HasFlag(CellContentOptions.FormulasR1C1))
									item.FormulaR1C1 = rFormula.GetValue(row + 1, col + 1) as string;

								if (sValues != null)
									item.Value = sValues.GetValue(new Size(col, row), out _);
								else if (options.HasFlag(CellContentOptions.Values) || options.HasFlag(CellContentOptions.ValuesWithTypedDates))
									item.Value = vValues.GetValue(row + 1, col + 1);

								yield return item;
							}
					}
					else
					{
						var fc = new FastRangeCell(section.X, section.Y);
						var range = this.SingleCell(fc).ExcelRange ?? throw new MessageException("Cell not accessible");

						if (options.HasFlag(CellContentOptions.FormulasA1))
							fc.FormulaA1 = (string)range.GetFormula(formulaA1);

						if (options.HasFlag(CellContentOptions.FormulasR1C1))
							fc.FormulaR1C1 = (string)range.GetFormula(formulaR1C1);

						if (options.HasFlag(CellContentOptions.Values) || options.HasFlag(CellContentOptions.ValuesWithTypedDates))
						{
							try
							{
								fc.Value = options.HasFlag(CellContentOptions.ValuesWithTypedDates)
									? range.SafeValue()
									: range.Value2;
							}
							catch (Exception ex)
							{
								throw new MessageException("Cell not accessible: " + ex.Message, ex);
							}
						}
						yield return fc;
					}
				}
		}

		/// <summary>
		/// Row-major index: width 5 and offset column 2, row 3 give 3*5+2 = 17, and IndexToCell(17)
		/// returns column 2, row 3.
		/// </summary>
		public long CellToIndex(FastRangeCell c)
		{
			return (long)c.Offset.Height * Rectangle.Width + c.Offset.Width;
		}

		public FastRangeCell IndexToCell(long i)
		{
			return new FastRangeCell((int)(i % Rectangle.Width), (int)(i / Rectangle.Width));
		}

		/// <summary>
		/// Takes a zero-based offset with no bounds check, unlike the row and column overload
		/// below, which is 1-based and throws outside the range.
		/// </summary>
		public FastRange SingleCell(FastRangeCell cell)
			=> new FastRange(new Rectangle(location: Rectangle.Location + cell.Offset, size: new Size(1, 1)), this);

		public FastRange SingleCell(long index)
			=> SingleCell(IndexToCell(index));

		public FastRange SingleCell(int row, int column)
		{
			if (row < 1 || row > Rectangle.Height || column < 1 || column > Rectangle.Width)
				throw new IndexOutOfRangeException();

			return new FastRange(new Rectangle(x: Rectangle.X + column - 1, y: Rectangle.Y + row - 1, width: 1, height: 1), this);
		}

		/// <summary>
		/// Orders by row, then column; a null on either side compares as equal.
		/// </summary>
		public static int ComparePositions(FastRange a, FastRange b)
		{
			if (a == null || b == null) return 0;
			return a.Rectangle.Y != b.Rectangle.Y ? a.Rectangle.Y.CompareTo(b.Rectangle.Y) : a.Rectangle.X.CompareTo(b.Rectangle.X);
		}

		#endregion
	}
}
