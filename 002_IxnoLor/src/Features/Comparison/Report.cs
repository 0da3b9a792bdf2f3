/*
 * Builds an Excel workbook that reports a comparison model: a bold summary block at A1, a headings
 * row with frozen panes, then one row per difference, written to the sheet in one bulk array. Task
 * rows with differences come first, followed by tasks with no differences and sheets inside
 * groups. After the autofilter is applied, a long-running action reads the written cells back and
 * colours the unmatched characters of each left/right pair red. The data pass stores each
 * DiffItem's row in ReportRow, and the highlight pass relies on that, so the data must be filled
 * first.
 */
using Lormevia.Common;

using System;
using System.Linq;
using System.Threading;

using System.Drawing;

using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;

namespace IxnoLor.Features.Comparison
{
	static class Report
	{
		/// <summary>
		/// Holds 1-based column indices for the report. Without task columns every index shifts
		/// left by two, and Task and TaskDiffs stay 0, so they are only written when tasks are
		/// included.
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
                if(includeTasks)
                {
					Task = 1;
					TaskDiffs = 2;
					Block = 3;
					BlockDiffs = 4;
					Diff = 5;
					DiffLeft = 6;
					DiffRight = 7;

					COUNT = 7;
				}
                else
                {
					Block = 1;
					BlockDiffs = 2;
					Diff = 3;
					DiffLeft = 4;
					DiffRight = 5;

					COUNT = 5;
				}
			}

		}

		public static void Generate(Model model)
		{
			// A task reserves its DiffCount rows, but at least 1 so a task with no differences
			// still gets a row; any other child reserves one row per child. For example, tasks
			// with 3 and 0 differences plus a group of 2 sheets give 3 + 1 + 2 = 6.
			int maxDiffRows = model.Job.Children.Sum(i => i is TaskItem ti ? Math.Max(1, ti.DiffCount) : i.Children.Count);
			if(maxDiffRows > 1_000_000)
				throw new MessageException("Too many differences to export.");

			using(new ExcelState(StateFlags.NoScreenUpdating | StateFlags.NoEvents | StateFlags.WaitCursor | StateFlags.ManualCalculation | StateFlags.NoAlerts))
			{
				WinAPI.SetForegroundWindow(App.Window.Handle); // Just to verify that we don't go off when it's coming back from deactivate

				var wb = ExcelBook.NewSingleSheetWorkbook();
				Excel.Worksheet wks = wb.Worksheets[1];

				wks.Name = "Comparison";

				var r = wks.Range["A1"];
				r.Value2 = $"IxnoLor - {(model.Options.Mode == CompareMode.Formulas ? "Formula" : "Value")} Comparison Report";
				r.Font.Bold = true;

				r = r.Offset[1];
				r.Value2 = "Comparing:";
				r.Font.Bold = true;

				string title = model.Root.Label;
				// The left-vs-right titles are added only for non-workbook jobs whose root is a
				// JobItem.
				if(model.JobType != JobType.Workbook && model.Root is JobItem rj)
					title += $": {rj.Title.Left} vs. {rj.Title.Right}";
				r.Offset[0, 1].Value2 = title;
				r = r.Offset[1];

                if(model.Options.Mode == CompareMode.Formulas)
                {
					r.Value2 = "Mode:";
					r.Font.Bold = true;
					r.Offset[0, 1].Value2 = model.Options.IgnoreInputs ? "Formulas only, inputs and labels ignored" : "Formulas and inputs";
					r = r.Offset[1];
				}

				// Each summary row moves r down one, so the headings land directly below whichever
				// optional rows were written.
				r.Value2 = "Differences:";
				r.Font.Bold = true;
				r.Offset[0, 1].Value2 = model.Root.DisplayCount;
				r = r.Offset[1];

				if(model.Options.Mode == CompareMode.Values)
                {
					r.Value2 = "Tolerance";
					r.Font.Bold = true;
					r.Offset[0, 1].Value2 = model.Options.ValueTolerance;
					r = r.Offset[1];
                }

				bool includeTasks = !model.Job.IsHidden;
				var col = new ReportColumn(includeTasks);

				ExcelArray headings = new ExcelArray(1, col.COUNT);
				if(includeTasks)
				{
					headings[1, col.Task] = model.JobType == JobType.Workbook ? "Sheet" : "Task";
					headings[1, col.TaskDiffs] = model.JobType == JobType.Workbook ? "Differences on Sheet" : "Differences in Task";
				}
				headings[1, col.Block] = "Block";
				headings[1, col.BlockDiffs] = "Differences in Block";
				headings[1, col.Diff] = "Difference";
				headings[1, col.DiffLeft] = model.Job.Title.Left;
				headings[1, col.DiffRight] = model.Job.Title.Right;

				Excel.Range topLeftData = headings.WriteToSheet(r, CellContentOptions.Values);
				topLeftData.Font.Bold = true;
				topLeftData.EntireColumn.ColumnWidth = 14.43;
				topLeftData.WrapText = true;
				// Bottom border
				topLeftData.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
				topLeftData.Borders[Excel.XlBordersIndex.xlEdgeBottom].Weight = Excel.XlBorderWeight.xlThin;
				topLeftData.Borders[Excel.XlBordersIndex.xlEdgeBottom].ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
				// Freeze after select
				r.Offset[1].Select();
				wb.Windows[1].FreezePanes = true;
				wks.Range["A1"].Select();

				// Data
				ExcelArray data = new ExcelArray(maxDiffRows, col.COUNT);
				// rowOffset is the next free 0-based row; the array is 1-based, hence 1 +
				// rowOffset.
				int rowOffset = 0;
				foreach(TaskItem ti in model.Job.Children.OfType<TaskItem>())
					if(ti.DiffCount > 0)
					{
						string taskDiffsText = ti.DisplayCount;
						// A task that has differences but no blocks still takes one row, left
						// blank when task columns are hidden.
						if(ti.Children.Count == 0)
						{
							if(includeTasks)
							{
								data[1 + rowOffset, col.Task] = ti.Label;
								data[1 + rowOffset, col.TaskDiffs] = taskDiffsText;
							}
							rowOffset++;
						}
						foreach(TreeItem block in ti.Children)
							foreach(DiffItem itm in block.Children.Cast<DiffItem>())
							{
								if(includeTasks)
								{
									data[1 + rowOffset, col.Task] = ti.Label;
									data[1 + rowOffset, col.TaskDiffs] = taskDiffsText;
								}

								data[1 + rowOffset, col.Block] = block.Label;
								// A stopped block shows its display text rather than the numeric
								// count.
								data[1 + rowOffset, col.BlockDiffs] = block.WasStopped ? block.DisplayCount : (object)block.DiffCount;
								// Row within the data table, reused by the highlight pass to find
								// this difference's cells.
								itm.ReportRow = 1 + rowOffset;
								data[1 + rowOffset, col.Diff] = itm.Label;
								if(model.Options.Mode == CompareMode.Formulas)
								{
									Sided<string> diff = itm.DisplayData.Select(f => f?.StartsWith("=") == true ? $"'{f}" : f ?? ""); // Force as text so it doesn't try to calculate, e.g. "==a1"
									data[1 + rowOffset, col.DiffLeft] = diff.Left;
									data[1 + rowOffset, col.DiffRight] = diff.Right;
								}
								else if(model.Options.Mode == CompareMode.Values)
								{
									data[1 + rowOffset, col.DiffLeft] = itm.Data.Left.Cell.Value;
									data[1 + rowOffset, col.DiffRight] = itm.Data.Right.Cell.Value;
								}
								rowOffset++;
							}
					}
				// Do empty ones after, so they're last.
				foreach(TreeItem ti in model.Job.Children)
					if(ti is TaskItem task && task.DiffCount == 0 && includeTasks)
					{
						data[1 + rowOffset, col.Task] = task.Label;
						var countText = task.DisplayCount;
						// A count of "0" is replaced with readable text; any other display text is
						// kept.
						data[1 + rowOffset, col.TaskDiffs] = countText == "0" ? "No differences" : countText;
						rowOffset++;
					}
					// Skipped sheets
					else if(ti is GroupItem)
                    {
                        foreach (SheetItem si in ti.Children.OfType<SheetItem>())
                        {
							data[1 + rowOffset, 1] = si.Label;
							// Grouped sheets with no differences are marked as skipped; otherwise
							// the parent's label is shown.
							data[1 + rowOffset, 2] = si.DiffCount == 0 ? "Skipped sheet" : si.Parent.Label;
							rowOffset++;
                        }
                    }

				// The data is written as formulas, which is why values starting with "=" were
				// prefixed with an apostrophe. The reader then reads the cells back as values.
				Excel.Range dataTable = data.WriteToSheet(r.Offset[1], CellContentOptions.FormulasA1);
				var reader = new BlockReader(new FastRange(dataTable), CellContentOptions.Values);

				// Do autofilter after writing of raw data, because it's faster!
				wks.AutoFilterMode = false;
				// The filter covers the headings row plus the reserved data rows, so unused
				// reserved rows are included.
				r.Resize[maxDiffRows + 1, data.Width].AutoFilter(1);

				// Highlight changes! We do here so that any non-highlighted results are displayed first, while highlighting happens right after.
				LongAction<LongActionInfo>.Run(new LongActionInfo("Highlighting differences in formulas..."), ps =>
				{
					int red = ColorHelpers.ToBgr(Color.Red);

					foreach(TaskItem ti in model.Job.Children.OfType<TaskItem>())
                        if(ti.DiffCount > 0)
						    foreach(TreeItem block in ti.Children)
							    foreach(DiffItem di in block.Children.Cast<DiffItem>())
							    {
								    // The table's sheet position plus the 1-based column and
								    // ReportRow, minus 1 each. For example, a table whose first
								    // data cell is row 8 puts ReportRow 1 on row 8.
								    var pt = new Sided<Point>() {
									    Left = new Point(reader.Range.Rectangle.X + col.DiffLeft - 1, reader.Range.Rectangle.Y + di.ReportRow - 1),
									    Right = new Point(reader.Range.Rectangle.X + col.DiffRight - 1, reader.Range.Rectangle.Y + di.ReportRow - 1)
								    };
								    Sided<object> val = pt.Select(p => reader.GetCell(p).Value ?? "");
								    // Only pairs where both cells read back as strings are
								    // highlighted. In value mode both strings must also be
								    // non-empty, while formula mode compares even empty text.
								    if(val.Left is string sl && val.Right is string sr)
								    {
									    if(model.Options.Mode == CompareMode.Formulas || sl != "" && sr != "")
									    {
										    Sided<IMatchString> source = new Sided<IMatchString>(new FormulaString(sl), new FormulaString(sr));
										    var unmatches = StringMatch.GetUnmatchedParts(source, out _, FormulaString.MaxMatchDistance, CancellationToken.None);
										    Sided<Excel.Range> target = pt.Select(p => (Excel.Range)wks.Cells[p.Y, p.X]);
										    foreach(Side side in Sides.Both)
											    foreach(var sci in unmatches[side])
												    target[side].Characters[sci.Start + 1, sci.Length].Font.Color = red;
									    }
								    }
								    // Cancellation is checked after every difference, so an abort
								    // leaves the earlier cells highlighted.
								    ps.Stop.ThrowIfCancellationRequested();
							    }

					return true;
				});

				dataTable.VerticalAlignment = Excel.XlVAlign.xlVAlignTop;
				if(model.Options.Mode == CompareMode.Formulas)
				{
					// In formula mode the two side-by-side columns are widened and wrapped so long
					// formulas stay readable.
					Excel.Range widenPage = topLeftData.Cells[1, col.DiffLeft].Resize[1, 2].EntireColumn;
					widenPage.ColumnWidth = 60;
					widenPage.WrapText = true;
				}
			}
		}
	}
}
