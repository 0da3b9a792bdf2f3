using System;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Dependents
{
	#region Collector

	internal partial class Collector
	{
		#region SheetData

		private partial class SheetData : SheetContext
		{
			private readonly SparseMatrix _matrix;

			/// <summary>
			/// True while trace arrows shown on this sheet have not been removed.
			/// </summary>
			public bool IsDirty { get; set; }

			public SheetData(FastRange anyRangeOnSheet)
				: base(anyRangeOnSheet)
			{
				// The matrix covers only the used rectangle and is allocated in 64×64 chunks, so
				// large sheets with few visited cells stay small.
				_matrix = new SparseMatrix(UsedRectangle, true, new Size(64, 64));
			}

			// Mark range as visited
			public void MarkRange(FastRange range, ActionProgress<ProgressInfo> ps)
			{
				// Cells outside the used area are never marked, so clipping first keeps the loops
				// inside the matrix.
				range = range.GetUsedRange(UsedRectangle); // limit to the used area

				bool justIncreasedReferences = false;

				for (int row = range.Rectangle.Y; row < range.Rectangle.Bottom; ++row)
				{
					for (int col = range.Rectangle.X; col < range.Rectangle.Right; ++col)
					{
						var p = new Point(col, row);
						if (_matrix[p] == 0)
						{
							_matrix[p] = 1;
							justIncreasedReferences = true;
						}
					}

					ps.Stop.ThrowIfCancellationRequested(); // Give the user a chance to throw us out before we melt the system
				}

				// ReferencesFound grows by one per range that added any new cell, not per cell,
				// and ranges already fully visited don't count.
				if (justIncreasedReferences)
				{
					++ps.Info.ReferencesFound;
					ps.Report();
				}
			}

			public void CollectRanges(FastRangeStore ranges, ActionProgress<ProgressInfo> ps, bool distinguishFormulas)
			{
				if (_matrix.UsedArea.IsEmpty)
					return;

				var sheetRange = new FastRange(_matrix.UsedArea, Worksheet);
				var reader = new BlockReader(sheetRange, CellContentOptions.FormulasR1C1);

				// Collect contigious ranges
				var prevP1 = Point.Empty;
				var f1 = default(string);
				var f2 = default(string);

				AreaScanner.Process(sheetRange.Rectangle,
					p => _matrix[p] != 0,
					// Save R1C1 formulas in var's rather than talking to Excel again.
					(p1, p2) =>
					{
						// Without formula distinction any two visited cells can merge, so blocks
						// are purely contiguous marked areas.
						if (!distinguishFormulas)
							return true;

						try
						{
							if (p1 != prevP1)
							{
								f1 = reader.GetCell(p1).FormulaR1C1;
								prevP1 = p1;
							}
							f2 = reader.GetCell(p2).FormulaR1C1;
						}
						catch (MessageSheetProtected)
						{ return true; }

						// Cells merge when neither holds a formula (constants don't split blocks)
						// or when their R1C1 formulas match.
						return (!f1.StartsWith("=") && !f2.StartsWith("=")) || (f1 == f2);
					},
					r => ranges.Add(new FastRange(r, sheetRange)),
					rows => ps.Cancel.IsCancellationRequested);

				ps.Cancel.ThrowIfCancellationRequested();
			}
		}

		#endregion SheetData
	}

	#endregion Collector
}
