/*
 * Drives the comparison of one left/right pair of ranges and builds the result tree beneath it.
 * CheckAlignment finds extra rows and columns on either side by matching row and column strings.
 * It records them as AlignmentDiff items under per-side GroupItems. Compare scans equally sized
 * ranges for differing regions and turns each into a BlockItem, which is compared in turn into
 * DiffItems. Both run inside Process, check the cancel and skip tokens, and report progress
 * through the shared ProgressInfo.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace IxnoLor.Features.Compare
{
	internal class TaskItem : TreeItem
	{
		/// <summary>
		/// Only Range jobs expose their Excel ranges; other job types return the default pair.
		/// </summary>
		public override Sided<Range> ExcelRange
		{
			get
			{
				if (Model.JobType == JobType.Range)
					return base.ExcelRange;
				return default;
			}
		}

		public override string DisplayCount
		{
			get
			{
				// For example, a task stopped with no diffs and error X shows "Skipped: X". A task
				// stopped after finding some shows "At least" before the count text.
				if (WasStopped && DiffCount == 0)
					return $"Skipped{(string.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage)}";
				if (Model.CheckingAlignment)
					return base.DisplayCount;

				string State = DiffCountString(DiffCount, "", "in", Children.Count, "block");
				if (WasStopped)
					State = $"At least {State}{(string.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage)}";
				return State;
			}
		}

		public Sided<int> SheetIndex { get; }
		public Sided<IParsingContext> ParsingContext { get; }

		public bool IsSynced { get; set; } = true;

		public TaskItem(JobItem job, Sided<FastRange> fastRange)
			: base(job)
		{
			// Both sides are required because the contexts, sheet indexes and labels all read
			// both.
			if (fastRange.Left == null || fastRange.Right == null)
				throw new NullReferenceException("Both left and right sides must be provided.");

			ParsingContext = fastRange.Select(fr => (IParsingContext)new ParsingContext(fr.Worksheet));
			SheetIndex = fastRange.Select(fr => fr.Worksheet.Index);
			FastRange = fastRange;
			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			bool sameBook = ParsingContext.Left.BookName == ParsingContext.Right.BookName;
			if (Model.JobType == JobType.Workbook)
			{
				Title = Parent.Title;
				Label = ParsingContext.Left.SheetName;
			}
			else if (Model.JobType == JobType.Worksheet)
			{
				// The bracketed book name is added only when the two books differ.
				Title = ParsingContext.Select(ctx => (sameBook ? "" : $"[{ctx.BookName}]") + ctx.SheetName);
				Label = $"{Title.Left} vs. {Title.Right}";
			}
			else if (Model.JobType == JobType.Range)
			{
				// Reference depth follows how far apart the sides are. Same sheet uses local
				// references, same book adds the sheet, and different books add the workbook.
				var location = sameBook ? (ParsingContext.Left.SheetName == ParsingContext.Right.SheetName ? ReferenceLocation.Local : ReferenceLocation.Worksheet) : ReferenceLocation.Workbook;
				Title = FastRange.Select(fr => fr?.ExcelRange.GetReference(location, Model.Options.ReferenceStyle).Formula ?? CVErr.ErrRef.AsString());
				Label = $"{Title.Left} vs. {Title.Right}";
			}
		}

		public override void SyncWithExcel()
		{
			// The base sync runs once and repeats only after IsSynced is set false again.
			if (IsSynced)
				return;
			IsSynced = true;
			base.SyncWithExcel();
		}

		public void EqualiseSizes()
		{
			// For example, 3x5 and 4x2 rectangles both become 4x5 and keep their top-left corners.
			// A side already at that size keeps its FastRange.
			Size maxSize = new Size(Math.Max(FastRange.Left.Rectangle.Width, FastRange.Right.Rectangle.Width), Math.Max(FastRange.Left.Rectangle.Height, FastRange.Right.Rectangle.Height));
			FastRange = FastRange.Select(fr => fr.Rectangle.Size == maxSize ? fr : new FastRange(new Rectangle(fr.Rectangle.Location, maxSize), fr));
		}

		public void CheckAlignment(CancellationToken stop, CancellationToken cancel, IProgress<ProgressInfo> progress, ProgressInfo info)
		{
			Process(stop, info, skip =>
			{
				info.TaskName = Label;
				progress.Report(info);

				int oldInfoDiffCount = info.ItemsFound;
				DiffCount = 0;

				// Columns are aligned first, then rows. A skip request ends the loop after the
				// current mode.
				foreach (Alignment mode in new[] { Alignment.Columns, Alignment.Rows })
				{
					var groups = default(Sided<GroupItem>);
					// The Left group collects extra elements in the left title, and the Right
					// group those in the right. Each group is tied only to its own worksheet.
					foreach (Side s in Sides.Both)
						groups[s] = new GroupItem(this)
						{
							Label = $"Extra {(mode == Alignment.Rows ? "rows" : "columns")} in {Title[s]}",
							Sheet = new Sided<object>(s == Side.Left ? FastRange.Left.Worksheet : null, s == Side.Right ? FastRange.Right.Worksheet : null),
							Tag = mode
						};

					var rcStrings = FastRange.Select((r, s) => (IMatchString)new RowColumnString(mode, r, ParsingContext[s]));

					// If the alignment needs more than MaxAlignmentDistance, the task is abandoned
					// through OperationCanceledException.
					var matches = StringMatch.GetLCSIndices(rcStrings, out int diffValue, Model.Options.MaxAlignmentDistance, skip);
					if (diffValue > Model.Options.MaxAlignmentDistance)
						throw new OperationCanceledException();

					// This is the sheet origin on the current axis. It is added to match indices
					// to turn them into sheet positions.
					var basisDifference = FastRange.Select(r => mode == Alignment.Rows ? r.Rectangle.Y : r.Rectangle.X);
					// d accumulates the gaps already recorded. prevD and prevMatchIndex describe
					// the last gap added, for the cancelling check below.
					int d = 0, prevD = 0, prevMatchIndex = -1;

					for (int matchIndex = matches.Count - 1; matchIndex >= 0; --matchIndex)
					{
						// delta is this match's index offset minus the recorded gaps. For example,
						// left 5, right 3 and d 0 give 2 extra elements on the left. A gap is
						// never started at an empty left element.
						int delta = matches[matchIndex].Left - matches[matchIndex].Right + d;
						if (delta != 0 && !((RowColumnString)rcStrings.Left).IsEmpty(matches[matchIndex].Left))
						{
							// The run extends over following matches with the same offset whose
							// left element is empty, and the gap is measured from the last of
							// them.
							int runEnd = matchIndex;
							while (runEnd < matches.Count - 1 && matches[runEnd + 1].Left - matches[runEnd + 1].Right == delta - d && ((RowColumnString)rcStrings.Left).IsEmpty(matches[runEnd + 1].Left))
								++runEnd;
							int left = matches[runEnd].Left, right = matches[runEnd].Right;
							// While the element before the gap still matches the other side, the
							// gap start moves back and delta shrinks by one. Repeated identical
							// rows can absorb part of a gap this way.
							while (delta > 0 && left > 0 && rcStrings.Left.ElementsMatch(left - 1, rcStrings.Right, right))
							{
								--left;
								--delta;
							}
							while (delta < 0 && right > 0 && rcStrings.Left.ElementsMatch(left, rcStrings.Right, right - 1))
							{
								--right;
								++delta;
							}
							// Any remainder is folded into d, so later matches are measured past
							// this gap.
							if (delta != 0)
							{
								d -= delta;
								var scanStart = matchIndex + Math.Abs(prevD);
								// Checks whether this gap exactly reverses the previous one. It
								// also checks that each consecutive pair of matched elements
								// between them is equal on both sides. If so, the two gaps are
								// treated as cancelling.
								while (delta + prevD == 0 && scanStart < prevMatchIndex && ((RowColumnString)rcStrings.Left).ElementsMatch(matches[scanStart + 1].Left, rcStrings.Left, matches[scanStart].Left) && ((RowColumnString)rcStrings.Right).ElementsMatch(matches[scanStart + 1].Right, rcStrings.Right, matches[scanStart].Right))
									++scanStart;
								if (delta + prevD == 0 && scanStart == prevMatchIndex)
								{
									// The previous gap's AlignmentDiff is removed and its size is
									// taken back off both counts. No new item is added.
									var lastItem = (prevD > 0 ? groups.Left : groups.Right);
									lastItem.Children.RemoveAt(lastItem.Children.Count - 1);
									DiffCount -= Math.Abs(prevD);
									lastItem.DiffCount -= Math.Abs(prevD);
								}
								else
								{
									prevD = delta;
									prevMatchIndex = matchIndex;

									Sided<int> size;
									GroupItem par;
									// A positive delta means extra elements on the left and a
									// negative one on the right. Size holds the count on that side
									// only.
									if (delta > 0)
									{
										size = new Sided<int>(delta, 0);
										par = groups.Left;
									}
									else
									{
										delta = -delta;
										size = new Sided<int>(0, delta);
										par = groups.Right;
									}
									Sided<int> point = new Sided<int>(left + basisDifference.Left, right + basisDifference.Right);
									var x = new AlignmentDiff(par, this, mode, point, size);

									DiffCount += delta;
									par.Children.Add(x);
									par.DiffCount += delta;
								}
							}
						}
						cancel.ThrowIfCancellationRequested();
						if (skip.IsCancellationRequested)
							break;
					}

					// Empty groups are left out of the tree.
					foreach (Side s in Sides.Both)
						if (groups[s].Children.Count > 0)
							_children.Add(groups[s]);

					++info.Value;
					info.ItemsFound = oldInfoDiffCount + DiffCount;
					progress.Report(info);
					if (skip.IsCancellationRequested)
						break;
				}
			});
		}

		public void Compare(Sided<BlockReader> reader, CancellationToken stop, CancellationToken cancel, IProgress<ProgressInfo> progress, ProgressInfo info)
		{
			// Equal sizes are needed because each right cell is reached by a fixed offset from its
			// left cell.
			if (FastRange.Left.Rectangle.Size != FastRange.Right.Rectangle.Size)
				throw new UnexpectedException("Comparison ranges must be of the same size");
			Process(stop, info, skip =>
			{
				var offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X, FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);
				// Missing readers are created for this task's ranges, and the same readers are
				// passed on to BlockItem.Compare.
				foreach (var s in Sides.Both)
					if (reader[s] == null)
						reader[s] = new BlockReader(FastRange[s], Model.ReadOptions);

				DiffCount = 0;

				var valueExists = new Sided<bool>(true, true);
				info.TaskName = Label;
				progress.Report(info);

				Func<Point, bool?> formulaDifferent;
				if (Model.Options.Mode == CompareMode.Values)
				{
					// In Values mode a cell gives null when both sides are empty. Otherwise it
					// differs unless the two values are equal within ValueTolerance.
					formulaDifferent = p =>
					{
						var values = new Sided<object>(reader.Left.GetCell(p).Value, reader.Right.GetCell(p + offset).Value);
						if (values.Left == null && values.Right == null)
							return null;
						else
						{
							SetValue(values, valueExists);
							return !(ExcelValue.Equals(values.Left, values.Right, Model.Options.ValueTolerance));
						}
					};
				}
				else
				{
					formulaDifferent = p =>
					{
						var formula = new Sided<string>(reader.Left.GetCell(p).Formula(Model.Options.ComparisonStyle), reader.Right.GetCell(p + offset).Formula(Model.Options.ComparisonStyle));
						// With IgnoreInputs, only cells where at least one side holds a formula
						// are tested. Without it, only cells with some content are tested.
						if (Model.Options.IgnoreInputs)
						{
							if (!formula.Left.StartsWith("=") && !formula.Right.StartsWith("="))
								return null;
						}
						else if (formula.Left == "" && formula.Right == "")
							return null;

						SetFormula(formula, new Sided<string>(reader.Left.GetCell(p).FormulaA1, reader.Right.GetCell(p + offset).FormulaA1));

						// Inputs become null, so two inputs count as equal while an input against
						// a formula still differs.
						if (Model.Options.IgnoreInputs)
						{
							if (!formula.Left.StartsWith("="))
								formula.Left = null;
							if (!formula.Right.StartsWith("="))
								formula.Right = null;
						}
						return formula.Left != formula.Right;
					};
				}

				long processedPreviously = info.Value;

				// The run test always returns true, so regions are shaped by the difference test
				// alone. Each region becomes a BlockItem that is compared at once.
				Scanner.ProcessArea(FastRange.Left.Rectangle,
					formulaDifferent,
					(p1, p2) => true,
					r =>
					{
						cancel.ThrowIfCancellationRequested();
						var x = new BlockItem(this, new Sided<FastRange> { Left = new FastRange(r, FastRange.Left), Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right) });
						int oldInfoDiffCount = info.ItemsFound;
						x.Compare(reader, stop, cancel, progress, info);
						DiffCount += x.DiffCount;
						info.ItemsFound = oldInfoDiffCount + x.DiffCount;
						progress.Report(info);
						_children.Add(x);
					},
					rowsProcessed =>
					{
						cancel.ThrowIfCancellationRequested();
						// Every 10 rows the progress value advances by rows times width. For
						// example, 20 rows of an 8-wide range add 160 to the starting value.
						if (rowsProcessed % 10 == 0)
						{
							info.Value = processedPreviously + (long)rowsProcessed * (long)FastRange.Left.Rectangle.Width;
							progress.Report(info);
						}
						return skip.IsCancellationRequested;
					});
				// Once scanning ends, the full area is credited, including after a skip.
				info.Value = processedPreviously + FastRange.Left.Area;
				progress.Report(info);

				// A Range task is hidden when its single block covers the whole range, or when it
				// found nothing and the spec is a single cell.
				IsHidden = Model.JobType == JobType.Range && (Children.Count == 1 && Children[0].FastRange == FastRange || Children.Count == 0 && Model.Spec.IsSingleCell);
				((List<TreeItem>)Children).Sort(Compare);
			});
		}
	}
}
