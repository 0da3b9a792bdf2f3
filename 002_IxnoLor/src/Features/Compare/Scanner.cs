/*
 * Groups the cells of a rectangular area into rectangular blocks by sweeping it row by row. Each
 * row is cut into horizontal runs of included cells. Neither-cells may carry a run along but are
 * trimmed from its right end. Each row's runs are then matched against blocks still open from the
 * rows above. An open block that meets an equal run, or lies wholly inside neither-cells, grows
 * downward; any other is passed to addAction, trimmed to its last row that held a run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxnoLor.Features.Compare
{
	static class Scanner
	{
		/// <summary>
		/// <paramref name="testFunction"/> returning <see langword="true"/> in included, <see langword="false"/> is excluded, <see langword="null"/> is neither.
		/// <paramref name="extendFunction"/> takes the start and current row points, returns whether the run can be extended.
		/// <paramref name="addAction"/> takes the rectangle of a block that meets the rules.
		/// </summary>
		public static void ProcessArea(
			Rectangle area,
			Func<Point, bool?> testFunction,
			Func<Point, Point, bool> extendFunction,
			Action<Rectangle> addAction,
			Func<int, bool> stopRequested = null
		)
		{
			// Maps each open block, keyed by its rectangle so far, to the last row where a run
			// matched it exactly. Rows passed through on neither-cells are cut off again when the
			// block is emitted.
			Dictionary<Rectangle, int> blocks = new Dictionary<Rectangle, int>();
			List<(Rectangle areaBlock, int y)> matchedBlocks = new List<(Rectangle areaBlock, int y)>();
			HashSet<Rectangle> locatedBlocks = new HashSet<Rectangle>();
			HashSet<Rectangle> remainingBlocks = new HashSet<Rectangle>();

			// process each row in input range
			for (int y = area.Y; y < area.Bottom; y++) {
				// Receives the zero-based row offset. After a stop, the open blocks are still
				// emitted by the final loop.
				if (stopRequested?.Invoke(y - area.Y) == true) {
					break;
				}

				int? firstRunCol = null;
				int? lastRunCol = null;
				Rectangle thisRun = Rectangle.Empty;

				// process each column in this row
				for (int x = area.X; x < area.Right; x++) {
					Point cell = new Point(x, y);
					bool? test = testFunction(cell);

					// extend the current run or start a new one
					if (test != false && !thisRun.IsEmpty && extendFunction(thisRun.Location, cell)) {
						thisRun.Width++;
					} else {
						// When a run closes, its width is cut back to the last non-null column.
						// For example, with extend always true and the row T, T, null, F from
						// column 0, the run reaches width 3 and is clipped to columns 0..1 at the
						// F. The null at column 2 is then recorded as a remaining stretch.
						if (!thisRun.IsEmpty && lastRunCol.HasValue) {
							int rightClipCol = thisRun.Right - 1;
							if (rightClipCol > lastRunCol.Value) {
								thisRun.Width = lastRunCol.Value - thisRun.X + 1;
							}

							locatedBlocks.Add(thisRun);
						}

						// A new run starts on an included cell, or on a neither-cell only at the
						// area's left edge.
						thisRun = test == true || !test.HasValue && x == area.X ? new Rectangle(cell, new Size(1, 1)) : Rectangle.Empty;
					}

					// firstRunCol marks where a stretch of neither-cells begins. The next non-null
					// cell closes the stretch and records it.
					if (test.HasValue) {
						if (firstRunCol.HasValue) {
							remainingBlocks.Add(new Rectangle(firstRunCol.Value, y, x - firstRunCol.Value, 1));
							firstRunCol = null;
						}

						lastRunCol = x;
					} else if (!firstRunCol.HasValue) {
						firstRunCol = x;
					}
				}

				// Rows made only of neither-cells skip all bookkeeping, so open blocks pass
				// through them unchanged.
				if (lastRunCol.HasValue) {
					if (!thisRun.IsEmpty) {
						// A run that starts at the area's left edge keeps its width unclipped
						// here.
						if (thisRun.X > area.X) {
							thisRun.Width = lastRunCol.Value - thisRun.X + 1;
						}

						locatedBlocks.Add(thisRun);
					}

					if (firstRunCol.HasValue) {
						remainingBlocks.Add(new Rectangle(firstRunCol.Value, y, area.Right - firstRunCol.Value, 1));
					}

					foreach (var entry in blocks) {
						Rectangle previousBlock = entry.Key;
						int lastRow = entry.Value;
						Rectangle thisRowSection = new Rectangle(previousBlock.X, y, previousBlock.Width, 1);
						// A block continues if its column span equals a run found in this row
						// (toEnd, which moves its last row to y) or lies inside one stretch of
						// neither-cells (which keeps the old last row). A consumed run is removed
						// so it does not also start a new block.
						bool toEnd = locatedBlocks.Contains(thisRowSection);
						if (toEnd || remainingBlocks.Any(e => e.Contains(thisRowSection))) {
							if (extendFunction(previousBlock.Location, new Point(previousBlock.X, y))) {
								matchedBlocks.Add((previousBlock, toEnd ? y : lastRow));

								if (toEnd) {
									locatedBlocks.Remove(thisRowSection);
								}
							}
						}
					}

					// Unmatched open blocks end here and are emitted with their height cut to
					// their last matching row.
					foreach ((Rectangle areaBlock, _) in matchedBlocks) {
						blocks.Remove(areaBlock);
					}
					foreach (var entry in blocks) {
						Rectangle areaBlock = entry.Key;
						int oldLastRow = entry.Value;
						addAction(new Rectangle(areaBlock.X, areaBlock.Y, areaBlock.Width, oldLastRow - areaBlock.Y + 1));
					}

					blocks.Clear();

					// Matched blocks are re-keyed with a height reaching through this row.
					foreach ((Rectangle areaBlock, int lastRow) in matchedBlocks) {
						blocks.Add(new Rectangle(areaBlock.X, areaBlock.Y, areaBlock.Width, y - areaBlock.Y + 1), lastRow);
					}

					matchedBlocks.Clear();

					// Runs not consumed by an open block start new blocks.
					foreach (Rectangle r in locatedBlocks) {
						blocks.Add(r, y);
					}

					locatedBlocks.Clear();
					remainingBlocks.Clear();
				}
			}

			// Blocks still open after the last processed row are emitted, trimmed to their last
			// matching row.
			foreach (var entry in blocks) {
				Rectangle previousBlock = entry.Key;
				int lastRow = entry.Value;
				addAction(new Rectangle(previousBlock.X, previousBlock.Y, previousBlock.Width, lastRow - previousBlock.Y + 1));
			}
		}
	}
}
