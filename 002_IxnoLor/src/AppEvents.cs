/*
 * Keeps temporary cell colors alive across a save and reopen of an Excel workbook. Before each
 * save, the current highlights are collected into a WorkbookData and written into the workbook. On
 * open, the stored records are loaded and the user is asked whether to restore the original
 * colors. Every record that resolves to a range is handed to Highlighter under one fresh owner
 * object and, on Yes, removed again. Blocks still colored afterwards are tracked per workbook in
 * RemainingHighlightOwners, and the stored data is then cleared.
 */
using Lormevia.Common;
using IxnoLor.CustomData;
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using XApp = Microsoft.Office.Interop.Excel.Application;
using XWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using XWorkbook = Microsoft.Office.Interop.Excel.Workbook;

namespace IxnoLor
{
	internal static class AppEvents
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Maps a workbook id from ExcelBook.GetId to the owner object of highlights left in that
		/// workbook. It is written only when blocks remain, and an entry is overwritten if the same
		/// id opens again.
		/// </summary>
		private static readonly Dictionary<IntPtr, object> RemainingHighlightOwners = new Dictionary<IntPtr, object>();

		/// <summary>
		/// Only COMException is caught here, so a failure to store color data is logged and the
		/// save still goes ahead because cancel is never set. Other exceptions reach
		/// ErrorHandler.EntryPoint.
		/// </summary>
		public static void ExcelApp_WorkbookBeforeSave(XWorkbook workbook, bool saveAsUI, ref bool cancel)
		{
			ErrorHandler.EntryPoint(() =>
			{
				try
				{
					if (!ExcelBook.IsValid(workbook)) return;
					var data = new WorkbookData();
					Highlighter.PopulateWorkbookData(workbook, data);
					data.SaveTo(workbook);

					if (log.IsDebugEnabled)
					{
						var totalBlocks = data.TotalHighlights();
						if (totalBlocks > 0)
							log.Debug(string.Format("Saved {0} temporary color block{1} on {2} sheet{3} into workbook '{4}'",
								totalBlocks, totalBlocks == 1 ? "" : "s",
								data.Sheets.Count, data.Sheets.Count == 1 ? "" : "s",
								workbook.Name));
					}
				}
				catch (COMException e)
				{
					log.Error("Could not save color data to workbook", e);
				}
			});
		}

		public static void ExcelApp_WorkbookOpen(XWorkbook workbook)
		{
			ErrorHandler.EntryPoint(() =>
			{
				var data = WorkbookData.LoadFrom(workbook);
				var totalBlocks = data.TotalHighlights();

				// A workbook with no stored blocks opens without any prompt.
				if (totalBlocks == 0) return;

				// Lists up to five quoted names, otherwise a generic phrase. For example, 1 gives
				// "worksheet 'A'", 2 gives "worksheets: 'A', 'B'" and 6 gives "various
				// worksheets".
				string sheets(int sheetCount, IEnumerable<string> sheetNames) =>
					sheetCount <= 5 ?
					"worksheet" + (sheetCount == 1 ? "" : "s:") + " " + string.Join(", ", sheetNames.Select(s => "'" + s + "'")) :
					"various worksheets";

				var sheetList = sheets(data.Sheets.Count, data.Sheets.Values.Select(s => s.Name));

				var message =
					$"This workbook contains temporary cell colors applied by IxnoLor " +
					$"(in {StringUtils.ToQuantityText("block", totalBlocks)} of cells on {sheetList}).";
				log.Debug(message);

				DialogResult answer;
				// Choosing No opens a warning. Cancel on that warning shows the question again,
				// while OK leaves the loop with answer No. Cancel on the first question ends the
				// loop with answer Cancel.
				do
				{
					answer = MessageBox.Show($"{message}\n\nDo you want to restore the workbook's original cell colors?",
						"IxnoLor",
						MessageBoxButtons.YesNoCancel,
						MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button1);
				}
				while (answer == DialogResult.No &&
					MessageBox.Show("You will not be able to restore this workbook's original cell colors" +
					" after it is saved one more time.",
					"IxnoLor",
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Exclamation,
					MessageBoxDefaultButton.Button2) == DialogResult.Cancel);

				string error = null;
				// Both Yes and Cancel re-apply the recorded blocks, but only Yes removes them
				// afterwards. With Cancel, every applied block stays colored and is recorded in
				// RemainingHighlightOwners.
				if (answer != DialogResult.No)
				{
					var owner = new object();
					var processingComplete = false;
					// Holds one triple of stores per HighlightProperty value, indexed by the
					// enum's integer value.
					var piles = new (FastRangeStore applied, FastRangeStore failedApply, FastRangeStore failedChecks)[EnumUtils.ArrayLength<HighlightProperty>()];
					for (int i = 0; i < piles.Length; i++) piles[i] = (new FastRangeStore(), new FastRangeStore(), new FastRangeStore());

					var failedToAccessWorksheet = LongAction<LongActionInfo>.Run(new LongActionInfo("Processing cell colors...")
					{
						Maximum = totalBlocks
					},
					ps =>
					{
						object highlitState = null;

						foreach (var sheetData in data.Sheets.Values)
						{
							if (sheetData.Count == 0) continue;

							var worksheet = ExcelBook.GetWorksheet(workbook, sheetData.Name);
							if (worksheet == null)
							{
								// Records for a sheet that can't be found are skipped, but
								// progress still advances by their count so it can reach Maximum.
								ps.Info.Value += sheetData.Count;
								ps.Report();
								continue;
							}

							foreach (var (property, rect, color, fontColor) in sheetData.Records())
							{
								var range = new FastRange(rect, worksheet);

								// Records whose range does not resolve are counted in progress but
								// never applied.
								if (range.ExcelRange != null)
								{
									Highlighter.ResurrectHighlight(owner, range, property, in color, in fontColor, ref highlitState);
									piles[(int)property].applied.Add(range);
								}

								// Progress is reported once every 16 blocks rather than on each
								// one.
								if ((++ps.Info.Value % 0x10) == 0) ps.Report();
								ps.Cancel.ThrowIfCancellationRequested();
							}

							ps.Report();
						}

						processingComplete = true;
						var appliedTotal = 0;
						for (var i = 0; i < piles.Length; i++)
						{
							// failedApply starts as a copy of applied. The removal loop takes out
							// each block it clears, so whatever is left is still colored.
							piles[i].failedApply.Add(piles[i].applied);
							appliedTotal += piles[i].applied.Count;
						}

						if (log.IsDebugEnabled)
							log.Debug(appliedTotal == totalBlocks ?
								"Processed all color blocks" :
								$"Processed {StringUtils.ToQuantityText("valid color block", appliedTotal)} out of {totalBlocks}");

						if (answer == DialogResult.Yes && appliedTotal > 0)
						{
							ps.Info.Message = "Restoring cell colors...";
							ps.Info.Maximum = appliedTotal;
							ps.Info.Value = 0;

							var removedTotal = 0;
							// Removal runs inside an ExcelState scope built from all StateFlags
							// except RememberSelection. The scope is disposed when the loops
							// finish or throw.
							using (new ExcelState(StateFlags.All & ~StateFlags.RememberSelection))
								for (int i = 0; i < piles.Length; i++)
									foreach (var range in piles[i].applied)
									{
										var result = Highlighter.RemoveHighlight(owner, range, (HighlightProperty)i, ps.Cancel);
										// A block counts as removed unless FailedToApply is set.
										// FailedColorChecks is tracked separately and can be set
										// on a block that was removed.
										if (!result.HasFlag(Highlighter.Result.FailedToApply))
										{
											piles[i].failedApply.Remove(range);
											removedTotal++;
										}
										if (result.HasFlag(Highlighter.Result.FailedColorChecks))
											piles[i].failedChecks.Add(range);

										if ((++ps.Info.Value % 0x10) == 0) ps.Report();
										ps.Cancel.ThrowIfCancellationRequested();
									}

							if (log.IsDebugEnabled)
								log.Debug("Removed " + StringUtils.ToQuantityText("color block", removedTotal));
						}

						return true;
					});

					var totalApplied = 0;
					var totalFailedApply = 0;
					var totalFailedChecks = 0;
					for (var i = 0; i < piles.Length; i++)
					{
						totalApplied += piles[i].applied.Count;
						totalFailedApply += piles[i].failedApply.Count;
						totalFailedChecks += piles[i].failedChecks.Count;
					}

					if (totalFailedApply > 0)
					{
						RemainingHighlightOwners[ExcelBook.GetId(workbook)] = owner;
						if (log.IsDebugEnabled)
							log.Debug(StringUtils.ToQuantityText("color block", totalFailedApply) +
								" remained in the workbook on " + StringUtils.ToQuantityText("sheet", piles.Sum(p => p.failedApply.SheetCount)));
					}

					// Stays false when cancellation or an error stops the first loop before every
					// record has been processed.
					if (!processingComplete)
					{
						error = "Some data has not been processed. You will not be able to restore" +
							" this workbook's original cell colors after it is saved again.";
					}
					else if (answer == DialogResult.Yes)
					{
						if (totalFailedApply > 0)
						{
							// "No" is used when every applied block remained, otherwise "Not all
							// the".
							error = ((totalFailedApply == totalApplied) ? "No" : "Not all the") +
								" temporary cell colors have been removed.\n\n" +
								StringUtils.ToQuantityText("colored block", totalFailedApply) +
								" of cells " + (totalFailedApply == 1 ? "has" : "have") +
								" been left on " +
								sheets(piles.Sum(p => p.failedApply.SheetCount), piles.SelectMany(p => p.failedApply.Worksheets.Select(s => s.Name))) + ".";

							// The value returned by LongAction.Run decides whether the
							// sheet-protection hint is added.
							if (failedToAccessWorksheet)
								error += "\n\nThis may be due to sheet protection." +
									" To resolve the problem, remove any protection, save the workbook and open it again.";
						}
						else if (totalFailedChecks > 0)
						{
							error = "Some temporary colors could not be removed completely" +
								" because the workbook has been modified since the colors were applied by IxnoLor.\n\n" +
								StringUtils.ToQuantityText("colored block", totalFailedChecks) +
								" of cells " + (totalFailedChecks == 1 ? "has" : "have") +
								" been left on " +
								sheets(piles.Sum(p => p.failedChecks.SheetCount), piles.SelectMany(p => p.failedChecks.Worksheets.Select(s => s.Name))) + ".";
						}
					}
				}

				// The stored records are cleared and written back on every path that reaches here,
				// including No. The next save then stores only the highlights present at that
				// time.
				data.Clear();
				data.SaveTo(workbook);

				if (!string.IsNullOrEmpty(error))
				{
					log.Error(error);
					MessageBox.Show(error, "IxnoLor", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			});
		}
	}
}
