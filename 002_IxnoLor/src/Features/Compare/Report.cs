/*
 * Builds a new single-sheet workbook that reports the differences in a comparison model. The sheet
 * starts with a few summary lines, followed by a table with one row per difference, per task
 * without differences and per block inside a group. Generate counts the rows first so one array
 * can hold the table. It fills the array in model order, records each difference's report row on
 * its DiffItem, and writes the array in one call. A later cancellable pass reads the written
 * formula texts back and colours unmatched characters red, using those rows and columns, so it
 * must run after the data is written.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lormevia.Common;
using Point = System.Drawing.Point;

namespace IxnoLor.Features.Compare
{
	static class Report
	{
		public static void Generate(Model model)
		{
			// Sets the number of rows in the data array. Each task takes at least one row, even
			// with zero differences, so it can be listed as having none. Any other child takes one
			// row per child block.
			int diffCount = model.Job.Children.Sum(i => i is TaskItem t ? Math.Max(1, t.DiffCount) : i.Children.Count);
			if (diffCount > 1_000_000)
				throw new MessageException("Too many differences to export.");

			// For the duration of the using block, screen updating, events and automatic
			// calculation are off and a wait cursor shows, so the many cell writes below do not
			// redraw or recalculate each time.
			using (new ExcelState(StateFlags.NoScreenUpdating | StateFlags.NoEvents | StateFlags.WaitCursor | StateFlags.ManualCalculation)) {
				WinAPI.SetForegroundWindow(App.Window.Handle);

				Workbook destWb = ExcelBook.NewSingleSheetWorkbook();
				Worksheet destWks = destWb.Worksheets[1];
				destWks.Name = "Comparison";

				Range p = destWks["A1"];
				p.Value = "IxnoLor - " + (model.Options.Mode == CompareMode.Formulas ? "Formula" : "Value") + " Comparison Report";
				p.Font.Bold = true;

				// p walks down column A, one row per summary line. The optional Mode and Tolerance
				// lines advance p only when they are written, so the header table always sits
				// directly under the last summary line.
				p = p.Offset[1];
				p.Value = "Comparing:";
				p.Font.Bold = true;
				string comparing = model.Root.Label;
				if (model.JobType != JobType.Workbook) {
					if (model.Root is JobItem job)
						comparing = comparing + ": " + job.Title.Left + " vs. " + job.Title.Right;
				}
				p.Offset[0, 1].Value = comparing;

				p = p.Offset[1];
				if (model.Options.Mode == CompareMode.Formulas) {
					p.Value = "Mode:";
					p.Font.Bold = true;
					p.Offset[0, 1].Value = model.Options.IgnoreInputs ? "Formulas only, inputs and labels ignored" : "Formulas and inputs";
					p = p.Offset[1];
				}

				p.Value = "Differences:";
				p.Font.Bold = true;
				p.Offset[0, 1].Value = model.Root.DisplayCount;

				p = p.Offset[1];
				if (model.Options.Mode == CompareMode.Values) {
					p.Value = "Tolerance";
					p.Font.Bold = true;
					p.Offset[0, 1].Value = model.Options.ValueTolerance;
					p = p.Offset[1];
				}

				// When the job node is hidden, the two task columns are dropped and every other
				// column shifts two places left (see ReportColumn).
				bool addTask = !model.Job.IsHidden;
				var col = new ReportColumn(addTask);

				ExcelArray array = new ExcelArray(1, col.COUNT);
				if (addTask) {
					array[1, col.Task] = model.JobType == JobType.Workbook ? "Sheet" : "Task";
					array[1, col.TaskDiffs] = model.JobType == JobType.Workbook ? "Differences on Sheet" : "Differences in Task";
				}
				array[1, col.Block] = "Block";
				array[1, col.BlockDiffs] = "Differences in Block";
				array[1, col.Diff] = "Difference";
				array[1, col.DiffLeft] = model.Job.Title.Left;
				array[1, col.DiffRight] = model.Job.Title.Right;

				Range headerRange = array.WriteToSheet(p, CellContentOptions.Values);
				headerRange.Font.Bold = true;
				headerRange.EntireColumn.ColumnWidth = 14.43;
				headerRange.WrapText = true;
				headerRange.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
				headerRange.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThin;
				headerRange.Borders[XlBordersIndex.xlEdgeBottom].ColorIndex = XlColorIndex.xlColorIndexAutomatic;

				// Selecting the first data row before turning on FreezePanes freezes every row
				// above it, so the summary and headers stay visible while scrolling. A1 is
				// selected afterwards so the sheet opens at the top.
				p.Offset[1].Select();

				destWb.Windows[1].FreezePanes = true;
				destWks["A1"].Select();

				array = new ExcelArray(diffCount, col.COUNT);
				int i = 1;
				foreach (TreeItem child in model.Job.Children) {
					if (child is TaskItem task && task.DiffCount > 0) {
						string taskDiffs = task.DisplayCount;
						// Writes one row per difference in each block and repeats the task and
						// block labels on every row so the AutoFilter can filter on them. If the
						// task has no children, the check below still writes a single row holding
						// only the task columns.
						for (int taskChildIndex = 0; ;) {
							for (int diffIndex = 0; ;) {
								if (addTask) {
									array[i, col.Task] = task.Label;
									array[i, col.TaskDiffs] = taskDiffs;
								}
								if (taskChildIndex == task.Children.Count) {
									i++;
									break;
								}
								TreeItem block = task.Children[taskChildIndex];
								array[i, col.Block] = block.Label;
								// A block whose comparison was stopped shows its display text
								// instead of a number, which is why the value is boxed to object.
								array[i, col.BlockDiffs] = block.WasStopped ? (object) block.DisplayCount : block.DiffCount;
								DiffItem diff = block.Children[diffIndex] as DiffItem;
								// Stored so the highlighting pass can locate this difference's
								// cells without walking the array again.
								diff.ReportRow = i;
								array[i, col.Diff] = diff.Label;

								if (model.Options.Mode == CompareMode.Formulas) {
									// Formula text starting with = gets a leading apostrophe so
									// Excel stores it as text instead of evaluating it.
									Sided<string> sides = diff.Formula.Select(f => f.StartsWith("=") ? "'" + f : f);
									array[i, col.DiffLeft] = sides.Left;
									array[i, col.DiffRight] = sides.Right;
								} else if (model.Options.Mode == CompareMode.Values) {
									array[i, col.DiffLeft] = diff.Value.Left;
									array[i, col.DiffRight] = diff.Value.Right;
								}
								i++;
								diffIndex++;
								if (diffIndex >= block.Children.Count)
									break;
							}
							taskChildIndex++;
							if (taskChildIndex >= task.Children.Count)
								break;
						}
					}
				}
				// Appends rows after all difference rows. Tasks with zero differences get one row
				// when task columns are shown, and each block under a group item gets a row in the
				// first two columns.
				foreach (TreeItem child in model.Job.Children) {
					TaskItem ti = child as TaskItem;
					bool skip = ti != null && child.DiffCount == 0;
					if (skip && addTask) {
						array[i, col.Task] = ti.Label;
						string td = ti.DisplayCount;
						array[i, col.TaskDiffs] = td == "0" ? "No differences" : td;
						i++;
					} else if (child is GroupItem group) {
						foreach (TreeItem block in group.Children) {
							array[i, 1] = block.Label;
							array[i, 2] = block.DiffCount == 0 ? "Skipped chart sheet" : block.Parent.Label;
							i++;
						}
					}
				}

				// The reader wraps the written range. Its rectangle origin plus a 1-based column
				// or row index minus one gives a cell's sheet position, as used in the
				// highlighting pass.
				Range reportData = array.WriteToSheet(p.Offset[1], CellContentOptions.Values);
				BlockReader reader = new BlockReader(new FastRange(reportData), CellContentOptions.Values);

				destWks.AutoFilterMode = false;
				// The filter covers the header row plus diffCount data rows.
				p.Resize[diffCount + 1, array.Width].AutoFilter(1);

				var highlightAction = new LongAction<LongActionForm, ILongActionInfo>(
					() => new LongActionForm("Highlighting differences in formulas...", null),
					2000
				);
				highlightAction.Run<object>(
					(stop, cancel, progress) =>
					{
						int red = ColorHelpers.ToBgr(Color.Red);

						foreach (TreeItem child in model.Job.Children) {
							if (child is TaskItem task && task.DiffCount > 0) {
								foreach (TreeItem block in task.Children) {
									foreach (TreeItem item in block.Children) {
										DiffItem diff = item as DiffItem;
										Sided<Point> positions = new Sided<Point>() {
											Left = new Point(reader.Range.Rectangle.X + col.DiffLeft - 1, reader.Range.Rectangle.Y + diff.ReportRow - 1),
											Right = new Point(reader.Range.Rectangle.X + col.DiffRight - 1, reader.Range.Rectangle.Y + diff.ReportRow - 1),
										};
										// Excel keeps the leading apostrophe added above out of
										// the cell value, so the text read back matches the cell's
										// visible characters and the part offsets line up with
										// them.
										Sided<object> values = positions.Select(pos => reader.GetCell(pos).Value ?? "");
										// Only pairs where both sides read back as strings are
										// compared; empty cells become empty strings.
										if (values.Left is string leftFormula && values.Right is string rightFormula) {
											var highlightSides = StringMatch.GetUnmatchedParts(new Sided<IMatchString>(new FormulaString(leftFormula), new FormulaString(rightFormula)), out _, maxTime: 2000);
											var formulaSideRanges = positions.Select(pos => (Range) destWks.Cells[pos.Y, pos.X]);
											foreach (Side side in Sides.Both) {
												foreach (StringPart part in highlightSides[side]) {
													// Characters is 1-based, hence Start + 1.
													formulaSideRanges[side].Characters[part.Start + 1, part.Length].Font.Color = red;
												}
											}
										}
										// Checking after each difference lets cancelling the
										// progress form end the pass between items. Characters
										// already coloured stay red.
										stop.ThrowIfCancellationRequested();
									}
								}
							}
						}

						return null;
					}
				);

				reportData.VerticalAlignment = XlVAlign.xlVAlignTop;
				if (model.Options.Mode == CompareMode.Formulas) {
					// In formula mode, the two side-by-side formula columns are widened and
					// wrapped so long formulas stay readable.
					Range f = headerRange.Cells[1, col.DiffLeft].Resize[1, 2].EntireColumn;
					f.ColumnWidth = 60;
					f.WrapText = true;
				}
			}
		}

		/// <summary>
		/// Maps report fields to 1-based column indexes shared by the array and the sheet. With
		/// includeTasks false, Task and TaskDiffs stay 0; they are never written because addTask
		/// guards those writes.
		/// </summary>
		class ReportColumn
		{
			public int Task { get; }
			public int TaskDiffs { get; }
			public int Block { get; }
			public int BlockDiffs { get; }
			public int Diff { get; }
			public int DiffLeft { get; }
			public int DiffRight { get; }
			public int COUNT { get; }

			public ReportColumn(bool includeTasks)
			{
				if (includeTasks) {
					Task = 1; TaskDiffs = 2; Block = 3; BlockDiffs = 4; Diff = 5; DiffLeft = 6; DiffRight = 7; COUNT = 7;
				} else {
					Block = 1; BlockDiffs = 2; Diff = 3; DiffLeft = 4; DiffRight = 5; COUNT = 5;
				}
			}
		}
	}
}
