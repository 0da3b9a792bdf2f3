using System;
using System.Collections.Generic;
using Lormevia.Common;
using log4net;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas.Dependents
{
    internal partial class Collector
    {
        /// <summary>
        /// One logger shared by all collectors, named after this class.
        /// </summary>
        private static readonly ILog log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True traces precedents, false traces dependents; this flag picks both the Excel trace
        /// call and the NavigateArrow direction.
        /// </summary>
        private readonly bool _precedents;

        private readonly FastRangeStore _sources;
        private readonly Dictionary<IntPtr, SheetData> _sheets;
        private readonly HashSet<FastRange> _mergeAreas;

        public Collector(FastRangeStore sources, bool lookForPrecedents)
        {
            _sources = sources;
            _sheets = new Dictionary<IntPtr, SheetData>();
            _precedents = lookForPrecedents;
            _mergeAreas = new HashSet<FastRange>();
        }

        /// <summary>
        /// Executes the search algo
        /// It reads sources stored in <see cref="_sources"/> structure
        /// <para>
        /// Since each source can be a multi-cell range, each cell of the range should be handled separately
        /// i.e. the source range should be expanded into separate cells
        /// </para>
        /// </summary>
        /// <param name="ps">Progress information</param>
        public void Run(ActionProgress<ProgressInfo> ps)
        {
            ps.Info.CellsProcessed = 0;
            ps.Report();

            // Each sheet's arrows are cleared in the finally below even when a search throws or is
            // cancelled, so a failure never leaves trace arrows on the sheet.
            foreach (IntPtr sheetId in _sources.SheetIds)
            {
                SheetData admin = null;
                try
                {
                    foreach (FastRange range in _sources.RangesOnSheet(sheetId))
                    {
                        // The sheet data is looked up once per sheet and reused for every range on
                        // it.
                        if (admin == null && !_sheets.TryGetValue(range.SheetId, out admin))
                        {
                            admin = new SheetData(range);
                            _sheets.Add(admin.SheetId, admin);
                        }

                        if (_precedents)
                        {
                            // Only cells holding a formula can have precedents, so constants are
                            // counted but never traced.
                            foreach (FastRangeCell cell in
                                     range.Cells(CellContentOptions.FormulasA1, false))
                            {
                                // Cells without a leading '=' have nothing to trace; progress for
                                // them is reported only every 128 cells to keep the cost of
                                // reporting low.
                                if (string.IsNullOrEmpty(cell.FormulaA1) || cell.FormulaA1[0] != '=')
                                {
                                    ++ps.Info.CellsProcessed;
                                    // report every N cells
                                    if ((ps.Info.CellsProcessed % 128) == 0)
                                    {
                                        ps.Report();
                                    }
                                }
                                else
                                {
                                    Excel.Range cellExcel = range.SingleCell(cell).ExcelRangeOrThrow;
                                    Search(cellExcel, admin, ps);
                                    ++ps.Info.CellsProcessed;
                                    ps.Report();
                                }

                                // Cancellation is checked after every cell, traced or not.
                                ps.Stop.ThrowIfCancellationRequested();
                            }
                        }
                        else
                        {
                            // Any cell can have dependents, so every cell of the range is traced.
                            foreach (Excel.Range cell in range.ExcelRangeOrThrow)
                            {
                                Search(cell, admin, ps);
                                ++ps.Info.CellsProcessed;
                                ps.Report();
                                ps.Stop.ThrowIfCancellationRequested();
                            }
                        }
                    }
                }
                finally
                {
                    // IsDirty is still true only when a search showed arrows and failed to remove
                    // them.
                    if (admin?.IsDirty is true)
                    {
                        try
                        {
                            admin.Worksheet.ClearArrows();
                        }
                        catch (Exception e)
                        {
                            log.Error("Exception during ClearArrows", e);
                        }
                    }
                }
            }
        }

        private void Search(Excel.Range baseCell, SheetData baseSheet, ActionProgress<ProgressInfo> ps)
        {
            // A cell in a merged block maps to the whole block, so every cell of that block yields
            // the same area.
            var baseCellArea = new FastRange(baseCell.MergeArea);

            // check merge area:
            // a merged range is processed only once
            if (baseCellArea.Rectangle.Height > 1 ||
                baseCellArea.Rectangle.Width > 1)
            {
                // Later cells of an already traced merged block are skipped, so the block is
                // traced once.
                if (_mergeAreas.Contains(baseCellArea))
                    return;

                _mergeAreas.Add(baseCellArea);
            }

            bool baseCellSelected = false;
            // cache the last worksheet for cases when formula goes on the same sheet
            SheetData lastSheet = null;
            try
            {
                if (_precedents)
                {
                    // Showing the trace arrows first is required, as NavigateArrow only follows
                    // arrows already drawn.
                    baseCell.ShowPrecedents(Type.Missing);
                }
                else
                {
                    baseCell.ShowDependents(Type.Missing);
                }

                // Marked dirty at once so Run clears the arrows if the removal below fails.
                baseSheet.IsDirty = true;
            }
            catch
            {
                // Any failure here is reported as a message to the user; the original exception is
                // dropped.
                throw new MessageException(
                    $"Cannot trace {(_precedents ? "multi-cell precedents" : "dependents")}. " +
                    "This may be due to sheet protection.");
            }

            try
            {
                // Arrows and links are both 1-based; each arrow is walked link by link until a
                // link fails, then the next arrow is tried.
                int arrowNumber = 0;
                while (true)
                {
                    ps.Stop.ThrowIfCancellationRequested();

                    int linkNumber = 1;
                    if (!FollowArrow(baseCell, baseCellArea, baseSheet, ref baseCellSelected, ref lastSheet,
                            ++arrowNumber, linkNumber, ps))
                    {
                        // If the first link of an arrow fails, there are no more arrows and the
                        // search ends.
                        return;
                    }

                    do
                    {
                        ps.Stop.ThrowIfCancellationRequested();
                    } while (FollowArrow(baseCell, baseCellArea, baseSheet, ref baseCellSelected, ref lastSheet,
                                 arrowNumber, ++linkNumber, ps));
                }
            }
            finally
            {
                // The base cell is selected again before removing arrows, as the removal calls act
                // on it.
                ExcelRange.SafeSelect(baseCell);
                if (_precedents)
                {
                    try
                    {
                        // ShowPrecedents(true) removes one level of precedent arrows from this
                        // cell.
                        baseCell.ShowPrecedents(true);
                        baseSheet.IsDirty = false;
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to remove precedent arrows", e);
                    }
                }
                else
                {
                    try
                    {
                        // Dependent arrows are cleared for the whole sheet; if that fails, only
                        // this cell's dependent arrows are removed.
                        baseSheet.Worksheet.ClearArrows();
                        baseSheet.IsDirty = false;
                    }
                    catch
                    {
                        try
                        {
                            baseCell.ShowDependents(true);
                            baseSheet.IsDirty = false;
                        }
                        catch (Exception e)
                        {
                            log.Error("Failed to remove arrows", e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Navigates arrows, starting at the specified base cell
        /// <para>
        /// When an arrow is followed and the cell on the other end meets requirements, we collect it
        /// and mark it on its sheet
        /// </para>
        /// </summary>
        /// <param name="baseCell">Where to start?</param>
        /// <param name="baseCellArea">Search source</param>
        /// <param name="baseSheet">Sheet of the base cell</param>
        /// <param name="baseCellSelected">Whether <paramref name="baseCell"/> is currently selected</param>
        /// <param name="lastSheet">Cache of last worksheet</param>
        /// <param name="arrowNumber">Which arrow to examine</param>
        /// <param name="linkNumber">Which link on the arrow to examine</param>
        /// <param name="ps">Progress settings</param>
        /// <returns>Whether successful</returns>
        private bool FollowArrow(Excel.Range baseCell, FastRange baseCellArea, SheetData baseSheet,
            ref bool baseCellSelected,
            ref SheetData lastSheet, int arrowNumber, int linkNumber,
            ActionProgress<ProgressInfo> ps)
        {
            // NavigateArrow may have switched to another workbook or sheet, so the base cell's
            // window and sheet are activated again before the next navigation.
            if (lastSheet == null || lastSheet.Workbook.Name != baseSheet.Workbook.Name)
            {
                baseSheet.Workbook.Windows[1].Activate();
            }

            if (lastSheet == null || lastSheet.SheetId != baseSheet.SheetId)
            {
                baseSheet.Worksheet.Activate();
            }

            // Being selected doesn't mean that we are on the same sheet
            // It remains selected when worksheet changes
            if (!baseCellSelected)
            {
                // Following an arrow moves the selection, so the base cell must be selected again
                // before each navigation.
                baseCell.Select();
                baseCellSelected = true;
            }

            Excel.Range result;
            try
            {
                result = baseCell.NavigateArrow(_precedents, arrowNumber, linkNumber);
            }
            catch
            {
                // A missing arrow or link throws, which here means "no more".
                return false;
            }

            if (result == null)
            {
                return false;
            }

            var resultArea = new FastRange(result);

            // if ref source and ref dest are the same (internal references) skip
            if (baseCellArea.IntersectsWith(resultArea))
            {
                // an internal reference only counts as success for the first link of the first arrow
                return arrowNumber == 1 && linkNumber == 1;
            }

            // lastSheet now points at the result's sheet, so the next call skips activation when
            // it matches the base sheet.
            if (!_sheets.TryGetValue(resultArea.SheetId, out lastSheet))
            {
                lastSheet = new SheetData(resultArea);
                _sheets.Add(lastSheet.SheetId, lastSheet);
            }

            // The result lies outside the sources, therefore mark it
            if (!_sources.IntersectsWith(resultArea))
            {
                lastSheet.MarkRange(resultArea, ps);
            }

            // the result overlaps the sources, mark only the parts outside them
            else if (resultArea.Area > 1)
            {
                foreach (FastRange part in _sources.GetNonIntersectingParts(resultArea))
                {
                    lastSheet.MarkRange(part, ps);
                }
            }

            // The navigation moved the selection onto the result.
            baseCellSelected = false;

            return true;
        }

        public FastRangeStore GetResults(ActionProgress<ProgressInfo> ps)
        {
            var found = new FastRangeStore();

            foreach (SheetData admin in _sheets.Values)
            {
                // The third argument is true only when collecting dependents.
                admin.CollectRanges(found, ps, !_precedents);
            }

            return found;
        }
    }
}
