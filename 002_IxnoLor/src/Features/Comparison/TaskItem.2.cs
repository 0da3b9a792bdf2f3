/*
 * Drives one comparison task in one of two ways. The first is a cell-by-cell compare of two
 * equal-sized ranges, which groups differing cells into BlockItem children and compares each. The
 * second is an alignment check that finds inserted rows or columns and records them as
 * AlignmentDiff children. DiffCount sums the children's counts and feeds the progress reporter's
 * ItemsFound. Titles and labels come from the parsing contexts and depend on whether the job
 * covers workbooks, worksheets or ranges. EqualiseSizes gives both ranges one size, which Compare
 * requires.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using System.Linq;

namespace IxnoLor.Features.Comparison
{
	internal class TaskItem : TreeItem
	{
		public override Sided<Range> ExcelRange
		{
			get
			{
				// Only range jobs expose Excel ranges; other job types return the default.
				if (Model.JobType == JobType.Range)
				{
					return base.ExcelRange;
				}
				return default;
			}
		}
		public new Sided<FastRange> FastRange { get => base.FastRange; set { base.FastRange = value; } }
		public override string DisplayCount
		{
			get
			{
				// A stopped task with no differences shows as skipped, with the error message when
				// there is one. A stopped task with differences gets "At least" in front, as its
				// count may be incomplete.
				if (WasStopped && DiffCount == 0)
				{
					return "Skipped" + (string.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage);
				}
				// While alignment is being checked, the base count is shown instead of the block
				// summary.
				if (Model.CheckingAlignment)
				{
					return base.DisplayCount;
				}
				string result = DiffCountString(DiffCount, "", "in", Children.Count, "block");
				if (WasStopped)
				{
					result = "At least " + result + (string.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage);
				}
				return result;
			}
		}
		public override void UpdateLabels()
		{
			// Whether both sides share a book decides if worksheet titles carry a "[book]" prefix
			// and which address form range titles use.
			bool sameBook = ParsingContext.Left.BookName == ParsingContext.Right.BookName;
			if (Model.JobType == JobType.Workbook)
			{
				// For a workbook job the title comes from the parent and the label is the left
				// sheet's name.
				Title = Parent.Title;
				Label = ParsingContext.Left.SheetName;
			}
			else if (Model.JobType == JobType.Worksheet)
			{
				Title = ParsingContext.Select(ctx => (sameBook ? "" : "[" + ctx.BookName + "]") + ctx.SheetName);
				Label = Title.Left + " vs. " + Title.Right;
			}
			else if (Model.JobType == JobType.Range)
			{
				Func<Range, string> getLocation;
				// The address form depends on where the ranges are. On the same sheet the plain
				// address is used. In the same book on different sheets, a reference is built
				// against the left context. Across different books, GetAddress is called with
				// true.
				if (sameBook && ParsingContext.Left.SheetName == ParsingContext.Right.SheetName)
				{
					getLocation = r => r.GetAddress(Model.Options.FormulaStyle, false);
				}
				else if (sameBook)
				{
					getLocation = r => r.GetReference(Model.Options.FormulaStyle, ParsingContext.Left).Formula;
				}
				else
				{
					getLocation = r => r.GetAddress(Model.Options.FormulaStyle, true);
				}
				Title = FastRange.Select(fr => getLocation(fr.ExcelRange));
				Label = Title.Left + " vs. " + Title.Right;
			}
		}
		public override void SyncWithExcel()
		{
			// IsSynced is set before the base call, so the base sync runs once until the flag is
			// cleared.
			if (!IsSynced)
			{
				IsSynced = true;
				base.SyncWithExcel();
			}
		}
		/// <summary>
		/// Grows the width and height of the smaller range to the larger of each, keeping each
		/// top-left corner. A range already of that size is kept as it is. Example: 3 wide by 5
		/// high and 4 by 2 both become 4 by 5.
		/// </summary>
		public void EqualiseSizes()
		{
			Size maxSize = new Size(Math.Max(FastRange.Left.Rectangle.Width, FastRange.Right.Rectangle.Width),
				Math.Max(FastRange.Left.Rectangle.Height, FastRange.Right.Rectangle.Height));
			FastRange = FastRange.Select(fr => fr.Rectangle.Size == maxSize ? fr : new FastRange(new Rectangle(fr.Rectangle.Location, maxSize), fr));
		}
		/// <summary>
		/// Checks columns and then rows. For each direction, each side's range becomes a
		/// RowColumnString, and StringMatch.GetLCSIndices returns matched index pairs with an edit
		/// distance capped by MaxAlignmentDistance. A distance above the cap ends the check with
		/// OperationCanceledException. DiffCount counts the inserted rows and columns over both
		/// directions.
		/// </summary>
		public void CheckAlignment(ActionProgress<ProgressInfo> ps)
		{
			Process(ps, skip =>
			{
				ps.Info.TaskName = Label;
				ps.Report();
				// ItemsFound is reported relative to its value before this task, so finds from
				// earlier tasks are kept.
				int progressBase = ps.Info.ItemsFound;
				DiffCount = 0;
				foreach (Alignment mode in new Alignment[] { Alignment.Columns, Alignment.Rows })
				{
					Sided<RowColumnString> strings = FastRange.Select((r, s) => new RowColumnString(mode, r, ParsingContext[s]));
					List<Sided<int>> indices = StringMatch.GetLCSIndices(strings.Cast<IMatchString>(), out var distance, Model.Options.MaxAlignmentDistance, skip);
					if (distance > Model.Options.MaxAlignmentDistance)
					{
						throw new OperationCanceledException();
					}
					Sided<int> from = FastRange.Select(r => mode == Alignment.Rows ? r.Rectangle.Y : r.Rectangle.X);
					int totalOffset = 0;
					int lastOffset = 0;
					int lastIndex = -1;
					// Pairs are walked from last to first. totalOffset holds the shifts already
					// recorded further on: after a shift is recorded it equals minus that pair's
					// raw difference, so later pairs with the same raw difference give an offset
					// of zero.
					for (int i = indices.Count - 1; i >= 0; i--)
					{
						int offset = indices[i].Left - indices[i].Right + totalOffset;
						// An empty left element never starts a shift.
						if (offset != 0 && !strings.Left.IsEmpty(indices[i].Left))
						{
							int thisIndex = i;
							// Moves forward over following pairs that have the same raw difference
							// and an empty left element, so the shift starts at the last pair of
							// that run.
							while (thisIndex < indices.Count - 1
								&& indices[thisIndex + 1].Left - indices[thisIndex + 1].Right == offset - totalOffset
								&& strings.Left.IsEmpty(indices[thisIndex + 1].Left))
							{
								thisIndex++;
							}
							int itemLeftStart = indices[thisIndex].Left;
							int itemRightStart = indices[thisIndex].Right;
							// Slides the start back while neighbouring elements match across the
							// sides, using up the offset. A shift fully used up this way records
							// nothing.
							while (offset > 0 && itemLeftStart > 0 && strings.Left.ElementsMatch(itemLeftStart - 1, strings.Right, itemRightStart))
							{
								itemLeftStart--;
								offset--;
							}
							while (offset < 0 && itemRightStart > 0 && strings.Left.ElementsMatch(itemLeftStart, strings.Right, itemRightStart - 1))
							{
								itemRightStart--;
								offset++;
							}
							if (offset != 0)
							{
								totalOffset -= offset;
								int nextIndex = thisIndex + 1;
								// When this shift exactly reverses the last recorded one, and
								// every matched pair up to that one repeats its neighbour on both
								// sides, the two shifts cancel. The last child is then removed and
								// its count taken back.
								while (offset + lastOffset == 0 && nextIndex < lastIndex 
									&& strings.Left.ElementsMatch(indices[nextIndex + 1].Left, strings.Left, indices[nextIndex].Left)
									&& strings.Right.ElementsMatch(indices[nextIndex + 1].Right, strings.Right, indices[nextIndex].Right))
								{
									nextIndex++;
								}
								if (offset + lastOffset == 0 && nextIndex == lastIndex)
								{
									_children.RemoveAt(_children.Count - 1);
									DiffCount -= Math.Abs(lastOffset);
									lastIndex = -1;
								}
								else
								{
									lastOffset = offset;
									lastIndex = thisIndex;
									Sided<int> old;
									// The side with more elements gets the count. Offset 3 gives
									// old (3, 0); offset -2 gives old (0, 2) and adds 2 to
									// DiffCount.
									if (offset > 0)
									{
										old = new Sided<int>(offset, 0);
									}
									else
									{
										offset = -offset;
										old = new Sided<int>(0, offset);
									}

									// Adding each range's first row or column turns string
									// positions into sheet positions.
									Sided<int> at = new Sided<int>(itemLeftStart + from.Left, itemRightStart + from.Right);
									TreeItem item = new AlignmentDiff(this, this, mode, at, old);
									DiffCount += offset;
									_children.Add(item);
								}
							}
						}
						// Full cancellation throws, while skip only breaks this loop and then the
						// direction loop.
						ps.Cancel.ThrowIfCancellationRequested();
						if (skip.IsCancellationRequested)
						{
							break;
						}
					}
					ps.Info.Value++;
					ps.Info.ItemsFound = progressBase + DiffCount;
					ps.Report();
					if (skip.IsCancellationRequested)
					{
						break;
					}
				}
			});
		}
		public void Compare(Sided<BlockReader> reader, ActionProgress<ProgressInfo> ps)
		{
			// Cells are matched at a fixed offset, so both ranges must have one size.
			if (FastRange.Left.Rectangle.Size != FastRange.Right.Rectangle.Size)
			{
				throw new UnexpectedException("Comparison ranges must be of the same size");
			}
			Process(ps, skip =>
			{
				// Moves a left-side point to its right-side counterpart; e.g. left at B2 and right
				// at D5 gives (2, 3).
				Size offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X, FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);

				foreach (Side s in Sides.Both)
				{
					// A missing reader on either side is created from that side's range with the
					// model's read options.
					if (reader[s] == null)
					{
						reader[s] = new BlockReader(FastRange[s], Model.ReadOptions);
					}
				}
				DiffCount = 0;
				Sided<bool> valueExists = new Sided<bool>(true, true);
				ps.Info.TaskName = Label;
				ps.Report();

				Func<Point, bool?> comparer;
				if (Model.Options.Mode == CompareMode.Values)
				{
					// Returns null when both cells are empty, true when the values differ beyond
					// ValueTolerance, and false otherwise.
					comparer = (p =>
					{
						Sided<object> values = new Sided<object>(reader.Left.GetCell(p).Value,
							reader.Right.GetCell(p + offset).Value);
						if (values.Left == null && values.Right == null)
						{
							return null;
						}
						SetValue(values, valueExists);
						return !ExcelValue.Equals(values.Left, values.Right, Model.Options.ValueTolerance);
					});
				}
				else
				{
					comparer = (p =>
					{
						Sided<string> formulae = new Sided<string>(reader.Left.GetCell(p).Formula(Model.Options.ComparisonStyle),
							reader.Right.GetCell(p + offset).Formula(Model.Options.ComparisonStyle));
						// With IgnoreInputs, pairs where neither side is a formula return null;
						// without it, only pairs empty on both sides do.
						if (Model.Options.IgnoreInputs)
						{
							if (!formulae.Left.StartsWith("=") && !formulae.Right.StartsWith("="))
							{
								return null;
							}
						}
						else if (formulae.Left == "" && formulae.Right == "")
						{
							return null;
						}
						SetFormula(formulae, new Sided<string>(reader.Left.GetCell(p).FormulaA1, reader.Right.GetCell(p + offset).FormulaA1),
							new Sided<bool>(true, true));
						// A constant on one side becomes null, so a formula against a constant
						// counts as a difference whatever the constant's text.
						if (Model.Options.IgnoreInputs)
						{
							if (!formulae.Left.StartsWith("="))
							{
								formulae.Left = null;
							}
							if (!formulae.Right.StartsWith("="))
							{
								formulae.Right = null;
							}
						}
						return formulae.Left != formulae.Right;
					});
				}
						
				// Value carries on from earlier tasks.
				long processedPreviously = ps.Info.Value;
				// Each rectangle given to the block callback is in left-range coordinates. Its
				// right counterpart is the same rectangle moved by offset. The two become a
				// BlockItem that is compared at once, and its count is added here.
				AreaScanner.Process(FastRange.Left.Rectangle, comparer,
					(p1, p2) => true,
					r =>
					{
						ps.Cancel.ThrowIfCancellationRequested();
						BlockItem child = new BlockItem(this, new Sided<FastRange>
						{
							Left = new FastRange(r, FastRange.Left),
							Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right)
						});
						int progressBase = ps.Info.ItemsFound;
						child.Compare(reader, ps);
						DiffCount += child.DiffCount;
						ps.Info.ItemsFound = progressBase + child.DiffCount;
						ps.Report();
						_children.Add(child);
					},
					rowsProcessed =>
					{
						ps.Cancel.ThrowIfCancellationRequested();
						// Progress is reported every 16 rows as processed cells; e.g. 32 rows of a
						// 10-wide range adds 320. The return value lets skip stop the scan early.
						if (rowsProcessed % 16 == 0)
						{
							ps.Info.Value = processedPreviously + (long)rowsProcessed * FastRange.Left.Rectangle.Width;
							ps.Report();
						}
						return skip.IsCancellationRequested;
					}
					);

				// Set to the full area afterwards, so progress ends exact after a skip or a row
				// count not divisible by 16.
				ps.Info.Value = processedPreviously + FastRange.Left.Area;
				ps.Report();

				// A range job is hidden when its single child covers the whole range, or when it
				// has no children and the spec is a single cell.
				IsHidden = Model.JobType == JobType.Range && ((Children.Count == 1 && Children[0].FastRange == FastRange) ||
					(Children.Count == 0 && Model.Spec.IsSingleCell));
				Children.Sort(TreeItem.Compare);
			});
		}
	}
}
