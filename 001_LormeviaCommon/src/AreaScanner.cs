using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lormevia.Common;

/// <summary>
/// This basically analyses a rectangle of 1x1 cells, with a then-or-else function evaluation
/// according to which, cells are aggregated into maximal rectangular-shaped blocks.
/// </summary>
public static class AreaScanner {
	/// <summary>
	/// A `then-or-else` function is applied to all the coordinates of area, row by row from the top, left-to-right.
	/// If current coordinates should be included, return true.
	/// If shouldn't, return false.
	/// If don't care, return null (in this case `extendFunction` will be called to determine if the cell
	/// should be added to last block being processed).
	/// If a cell should be included according to `includeFunction`, but it's coordinates
	/// don't belong to any currently being processed block, the cell will be added
	/// to a new block containing only it.
	/// Give back blocks, added one-by-one using `addAction`
	/// </summary>
	public static void Process(Rectangle area, Func<Point, bool?> includeFunction,
			Func<Point, Point, bool> extendFunction, Action<Rectangle> addAction,
			Func<int,bool>? stopRequested = null) {
		// Blocks carried over from earlier rows, keyed by their extent so far, with the last row
		// in which a cell actually returned true.
		var previousRowBlocks = new Dictionary<Rectangle, int>();
		// Previous blocks that continue into the current row, with the last row that confirms
		// them.
		var continuingBlocks = new List<(Rectangle Row, int LastY)>();
		var beingProcessedRowBlocks = new HashSet<Rectangle>();
		// Runs of cells in this row for which includeFunction returned null, used to let an open
		// block continue through them.
		var currentRowNullBlocks = new HashSet<Rectangle>();

		for (int y = area.Y; y < area.Bottom; y++) {
			// The row offset is passed, so a stop at zero means no row is scanned and nothing is
			// reported.
			if (stopRequested != null && stopRequested(y - area.Y)) {
				break;
			}
			int? nullRunStart = null;
			int? lastNonNullX = null;
			Rectangle workingRowBlock = Rectangle.Empty;
			for (int x = area.X; x < area.Right; x++) {
				var newPoint = new Point(x, y);
				bool? include = includeFunction(newPoint);
				// A null cell may still extend the current row run if extendFunction agrees; only
				// false always ends it.
				if (include != false && !workingRowBlock.IsEmpty && extendFunction(workingRowBlock.Location, newPoint)) {
					workingRowBlock.Width++;
				} else {
					if (!workingRowBlock.IsEmpty && lastNonNullX != null) {
						// The run is cut back so it ends at the last cell that was not null, and
						// trailing don't-care cells are dropped.
						if (workingRowBlock.Right - 1 > lastNonNullX) {
							workingRowBlock.Width = lastNonNullX.Value - workingRowBlock.X + 1;
						}
						beingProcessedRowBlocks.Add(workingRowBlock);
					}
					// A null cell starts a run only at the left edge of the area.
					workingRowBlock = (include == true || (include == null && x == area.X))
						? new Rectangle(newPoint, new Size(1, 1))
						: Rectangle.Empty;
				}
				if (include == null) {
					nullRunStart ??= x;
				} else {
					if (nullRunStart != null) {
						currentRowNullBlocks.Add(new Rectangle(nullRunStart.Value, y,
							x - nullRunStart.Value, 1));
						nullRunStart = null;
					}
					lastNonNullX = x;
				}
			}
			// A row where every cell returned null never sets this, so the whole row is skipped
			// and open blocks carry over unchanged.
			if (lastNonNullX != null) {
				if (!workingRowBlock.IsEmpty) {
					if (lastNonNullX != null && workingRowBlock.X > area.X) {
						workingRowBlock.Width = lastNonNullX.Value - workingRowBlock.X + 1;
					}
					beingProcessedRowBlocks.Add(workingRowBlock);
				}
				if (nullRunStart != null) {
					currentRowNullBlocks.Add(new Rectangle(nullRunStart.Value, y,
						area.Right - nullRunStart.Value, 1));
				}
				foreach (var pair in previousRowBlocks) {
					var previousRow = pair.Key;
					var lastY = pair.Value;
					var thisRowSection = new Rectangle(previousRow.X, y, previousRow.Width, 1);
					bool previousRowIsTrue = beingProcessedRowBlocks.Contains(thisRowSection);
					// A block continues only if this row has the same horizontal run, either as an
					// included run or inside a null run.
					if (previousRowIsTrue || currentRowNullBlocks.Any(e => e.Contains(thisRowSection))) {
						if (extendFunction(previousRow.Location, new Point(previousRow.X, y))) {
							// When the continuation comes only from null cells, the old last row
							// is kept, so a block never reports rows that only null cells confirm.
							continuingBlocks.Add((previousRow, previousRowIsTrue ? y : lastY));
							if (previousRowIsTrue) {
								beingProcessedRowBlocks.Remove(thisRowSection);
							}
						}
					}
				}
				// Continuing blocks are removed first, so the loop below reports only blocks that
				// have ended.
				foreach (var block in continuingBlocks) {
					previousRowBlocks.Remove(block.Row);
				}
				foreach (var pair in previousRowBlocks) {
					var rec = pair.Key;
					var lastY = pair.Value;
					// The reported height stops at the last confirmed row, for example a start at
					// 3 and a last row of 5 give a height of 3.
					addAction(new Rectangle(rec.X, rec.Y, rec.Width, lastY - rec.Y + 1));
				}
				previousRowBlocks.Clear();
				foreach (var (rec, lastY) in continuingBlocks) {
					previousRowBlocks.Add(new Rectangle(rec.X, rec.Y, rec.Width, y - rec.Y + 1), lastY);
				}
				continuingBlocks.Clear();
				foreach (var newBlock in beingProcessedRowBlocks) {
					previousRowBlocks.Add(newBlock, y);
				}
				beingProcessedRowBlocks.Clear();
				currentRowNullBlocks.Clear();
			}
		}
		// Blocks still open after the last row, or after a stop, are reported here.
		foreach (var pair in previousRowBlocks) {
			var rec = pair.Key;
			var lastY = pair.Value;
			addAction(new Rectangle(rec.X, rec.Y, rec.Width, lastY - rec.Y + 1));
		}
	}
}
