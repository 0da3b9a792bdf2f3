/*
 * Finds the precedent or dependent cells of a selection by driving Excel's own tracer arrows.
 * Start clips the source ranges, checks their size and puts Excel into a quiet state. It unhides
 * sheets and then hands the sources to the nested Collector. The Collector walks each source cell,
 * shows its arrows, follows every arrow and link with NavigateArrow, and stores each related cell
 * that lies outside the sources. The stop token ends collecting but keeps the partial results,
 * marked incomplete, while the cancel token makes Start throw at its checkpoints. Collected ranges
 * are merged and handed to the Model, which Start returns.
 */
using Lormevia.Common;
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Formulas.Dependents
{
    static class Finder
    {
        #region Private fields

        /// <summary>
        /// Used only to record failures while removing arrows, which are logged rather than thrown
        /// so cleanup carries on.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion


        #region Public methods

        /// <summary>
        /// The method that performs the actual search by following trace arrows.
        /// </summary>
        public static Model Start(
            LaunchParams launchParams, 
            CancellationToken stopToken, 
            CancellationToken cancelToken, 
            IProgress<FinderProgressInfo> progress)
        {
            // Gather all the source ranges on all selected sheets
            var info = new FinderProgressInfo();
            info.Status = CollectionStatus.Preparing;
            // Reported before any Excel work so the form shows the preparing phase while sources
            // are clipped and sheets are unhidden.
            progress.Report(info);

            var model = new Model(launchParams);

            // If this is a range launch, we need to intersect the launch 
            // selection with the used range of the sheet.
            var sources = launchParams.Sources;
            // Only a selection launch is clipped; other launch types use their sources as given.
            if (launchParams is SelectionLaunch singleLaunch)
            {
                // Get used rect, indexes at 1
                var usedRect = ExcelSheet.UsedRectangle(singleLaunch.Selection.Worksheet);
                // Left and top are pinned to 1, so the selection is cut only at the used area's
                // right and bottom edges; a whole column A:A keeps rows from 1 down to the last
                // used row.
                usedRect = Rectangle.FromLTRB(1, 1, usedRect.Right, usedRect.Bottom);

                sources = new FastRangeStore(
                    sources.Select(s => s.GetUsedRange(usedRect)));
            }

            // Summed over every source; e.g. 100,000 rows by 30,000 columns is 3,000,000,000
            // cells, above int.MaxValue of 2,147,483,647, so the launch is refused before the cast
            // to int below.
            var totalArea = sources.Sum(s => s.Area);
            if (totalArea > int.MaxValue)
            {
                throw new MessageException("Selection is too large.");
            }

            info.TotalCells = (int)totalArea;
            info.ReferencesFound = 0;
            info.CellsProcessed = 0;

            // The collector watches the stop token, not the cancel token, so its cancellation
            // lands in the catch below and leaves the results found so far.
            var collector = new Collector(
                launchParams.LaunchType == LaunchType.Precedents,
                sources,
                stopToken,
                info,
                progress);

            // Screen updating and events are off for the run, which matters because each traced
            // cell is selected and following arrows switches sheets; the flags also ask for a wait
            // cursor and for the selection to be remembered.
            using (new ExcelState(
                StateFlags.NoScreenUpdating |
                StateFlags.NoEvents |
                StateFlags.WaitCursor |
                StateFlags.RememberSelection))
            {
                // The unhider lives through the whole collection so the sheets it opened stay
                // visible while arrows are followed, and it is disposed before results are
                // processed.
                using (var unhider = new SheetUnhider())
                {
                    // Unhide sheets using the cancellation token from the form
                    model.HiddenSheets = false;
                    foreach (Workbook wb in sources.Workbooks)
                    {
                        // One workbook whose sheets could not all be unhidden is enough to set the
                        // flag on the model.
                        if (!unhider.TryToUnhideAll(wb, cancelToken))
                        {
                            model.HiddenSheets = true;
                        }
                    }

                    // Collect all results
                    info.Status = CollectionStatus.LookingForCells;
                    progress.Report(info);

                    try
                    {
                        collector.Run();
                    }
                    catch (OperationCanceledException)
                    {
                        // A stop lands here; the results gathered so far are still merged and
                        // processed below.
                        model.Incomplete = true;
                    }
                }
            }

            // Checked only after both using blocks have been disposed, so a cancel from the form
            // throws once Excel's state has been handed back.
            cancelToken.ThrowIfCancellationRequested();

            // Convert results to final form
            info.Status = CollectionStatus.ProcessingResults;
            progress.Report(info);

            // Merging can take long, so it watches the cancel token as well.
            collector.Results.MergeRanges(cancelToken);

            cancelToken.ThrowIfCancellationRequested();

            model.Process(collector.Results);
            return model;
        }

        #endregion

        #region Nested type

        /// <summary>
        /// Carries one search run's state between Run, Search and FollowArrow: the current sheet
        /// and base cell, the merge areas seen, and the workbook and sheet taken to be active.
        /// These methods rely on that state, so they are meant to be reached only through Run.
        /// </summary>
        class Collector
        {
            #region Public properties

            public FastRangeStore Results { get; private set; }

            #endregion


            #region Private vars

            FastRangeStore _sources;
            bool _findPrecedents;

            /// <summary>
            /// Merge areas already searched, so only the first cell reached in a merged block is
            /// traced.
            /// </summary>
            HashSet<FastRange> _mergeAreas = new HashSet<FastRange>();
            /// <summary>
            /// Used rectangle per sheet id, read once for each sheet the arrows reach.
            /// </summary>
            Dictionary<int, Rectangle> _usedRanges = new Dictionary<int, Rectangle>();
            int _cellsProcessed = 0;

            CancellationToken _ct;

            FinderProgressInfo _info;
            IProgress<FinderProgressInfo> _progress;

            // State for base cell iteration
            Workbook _baseWorkbook;
            string _baseWorkbookName;
            FastRange _baseFastRange;
            /// <summary>
            /// Set once arrows were shown on the current sheet, so Run clears them in its finally.
            /// </summary>
            bool _dirtySheet;
            /// <summary>
            /// False until the base cell is selected; reset after each followed arrow because
            /// navigation moves the selection away.
            /// </summary>
            bool _baseCellSelected;

            // State for arrow iteration
            FastRange _baseCellArea;
            /// <summary>
            /// Workbook and sheet that Excel is taken to have active, so FollowArrow calls Activate
            /// only when they differ.
            /// </summary>
            string _lastSelectedWorkbookName;
            int _lastSelectedSheetId;

            #endregion


            #region Constructor

            public Collector(
                bool findPrecedents, 
                FastRangeStore sources, 
                CancellationToken ct, 
                FinderProgressInfo info, 
                IProgress<FinderProgressInfo> progress)
            {
                _findPrecedents = findPrecedents;
                _sources = sources;
                _ct = ct;
                _info = info;
                _progress = progress;
                Results = new FastRangeStore();
            }

            #endregion


            #region Private methods

            /// <summary>
            /// Copies the counters into the shared info object and reports it; Results.Count counts
            /// stored ranges, so a large block kept whole counts as one.
            /// </summary>
            void ReportProgress()
            {
                _info.CellsProcessed = _cellsProcessed;
                _info.ReferencesFound = Results.Count;
                _progress.Report(_info);
            }

            public void Run()
            {
                _cellsProcessed = 0;
                foreach (var sheetId in _sources.SheetIds)
                {
                    _dirtySheet = false;
                    // Every range under one sheet id is on the same worksheet, so the first one
                    // supplies it.
                    var worksheet = _sources.RangesOnSheet(sheetId)
                        .First()
                        .Worksheet;
                    _baseWorkbook = worksheet.Parent as Workbook;
                    _baseWorkbookName = _baseWorkbook.Name;

                    try
                    {
                        // Use ranges, we only want to look at cells that actually have data
                        foreach (var range in _sources.RangesOnSheet(sheetId))
                        {
                            _baseFastRange = range;

                            // If this is for precedents, get formulas
                            if (_findPrecedents)
                            {
                                // Get formulas
                                foreach (var cell in _baseFastRange.Cells(CellContentOptions.FormulasA1, false))
                                {
                                    // Check if we have a formula in A1 notation
                                    if (string.IsNullOrEmpty(cell.FormulaA1) || cell.FormulaA1[0] != '=')
                                    {
                                        // Skipped cells report only on every 1,000th count, e.g.
                                        // at 1,000 and 2,000, instead of once per cell.
                                        _cellsProcessed++;
                                        if (_cellsProcessed % 1000 == 0)
                                        {
                                            ReportProgress();
                                        }
                                    }
                                    else
                                    {
                                        ProcessCell(_baseFastRange.SingleCell(cell).ExcelRange);
                                    }

                                    // Checked per cell, so a stop takes effect between cells
                                    // rather than at the end of a range.
                                    _ct.ThrowIfCancellationRequested();
                                }
                            }
                            else
                            {
                                // Any cell can have dependents, so this mode traces every cell of
                                // the range through Excel.
                                foreach (Range excelCell in _baseFastRange.ExcelRange)
                                {
                                    ProcessCell(excelCell);

                                    _ct.ThrowIfCancellationRequested();
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Remove any arrows
                        if (_dirtySheet)
                        {
                            try
                            {
                                // Errors here are logged, not thrown, so they can't replace an
                                // exception already leaving the try block.
                                worksheet.ClearArrows();
                            }
                            catch (Exception e)
                            {
                                log.Error("Exception during ClearArrows", e);
                            }
                        }
                    }
                }
            }

            private void ProcessCell(Range baseCell)
            {
                Search(baseCell);

                // Every traced cell reports progress, unlike the cells Run skips.
                _cellsProcessed++;
                ReportProgress();

            }

            private void Search(Range baseCell)
            {

                // If this cell is part of a merged range, we should only search from the merge base
                _baseCellArea = new FastRange(baseCell.MergeArea);
                // E.g. for a merged block B2:C3 the first of its cells reached is searched and the
                // other three return here.
                if (_baseCellArea.Rectangle.Height > 1 || _baseCellArea.Rectangle.Width > 1)
                {
                    // Merged cell, only search on the "top left" cell
                    if (_mergeAreas.Contains(_baseCellArea))
                    {
                        return;
                    }
                    _mergeAreas.Add(_baseCellArea);
                }

                // Initialize the base cell
                _baseCellSelected = false;

                // Show arrows
                try
                {
                    if (_findPrecedents)
                    {
                        baseCell.ShowPrecedents();
                    }
                    else
                    {
                        baseCell.ShowDependents();
                    }
                    _dirtySheet = true;
                }
                catch
                {
                    // Any failure to show arrows becomes a message for the user, and because Run
                    // doesn't catch it the whole run ends.
                    throw new MessageException("Cannot trace dependencies. This may be due to sheet protection.");
                }

                try
                {
                    // Arrows are numbered from 1 and each arrow's links are tried from 1 upward. A
                    // false on link 1 ends the search for this cell; a false on a later link moves
                    // to the next arrow. E.g. arrow 1 with three links then no arrow 2 takes five
                    // calls, three of them true.
                    int arrowNumber = 0;
                    while (true)
                    {

                        _ct.ThrowIfCancellationRequested();

                        // Possibly starting a new "generation" of ranges
                        int linkNumber = 1;
                        if (!FollowArrow(baseCell, ++arrowNumber, linkNumber))
                        {
                            break;
                        }

                        do
                        {

                            _ct.ThrowIfCancellationRequested();

                        }
                        while (FollowArrow(baseCell, arrowNumber, ++linkNumber));
                    }
                }
                finally
                {
                    // Remove arrows
                    ExcelRange.SafeSelect(baseCell);

                    // Passing true removes one level of arrows for the base cell, the level shown
                    // above; the base cell is reselected first since navigation may have left
                    // another sheet active.
                    try
                    {
                        if (_findPrecedents)
                        {
                            baseCell.ShowPrecedents(true);
                        }
                        else
                        {
                            baseCell.ShowDependents(true);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to remove arrows", e);
                    }

                }
            }

            /// <summary>
            /// Perform actual navigation
            /// </summary>
            private bool FollowArrow(Range baseCell, int arrowNumber, int linkNumber)
            {

                // Check to see if the workbook selected has changed
                if (_lastSelectedWorkbookName != _baseWorkbookName)
                {
                    // Navigating an arrow can leave another workbook active, so the base workbook
                    // is brought back before the base cell is used.
                    _baseWorkbook.Activate();
                    _lastSelectedWorkbookName = _baseWorkbookName;
                }

                // Check to see if the sheet has changed
                if (_lastSelectedSheetId != _baseFastRange.SheetId)
                {
                    _baseFastRange.Worksheet.Activate();
                    _lastSelectedSheetId = _baseFastRange.SheetId;
                }

                // Check to see if the cell has been selected
                if (!_baseCellSelected)
                {
                    // NavigateArrow works from the selected cell, so the base cell is selected
                    // again after each followed arrow.
                    baseCell.Select();
                    _baseCellSelected = true;
                }

                // Navigate
                Range relatedCell = null;
                try
                {
                    // The first argument picks the direction, true meaning toward precedents;
                    // Excel throws when the arrow or link number doesn't exist, which is how
                    // Search's loops end.
                    relatedCell = (Range)baseCell.NavigateArrow(_findPrecedents, arrowNumber, linkNumber);
                }
                catch
                {
                    // No more arrows to follow.
                    return false;
                }

                if (relatedCell == null)
                {
                    return false;
                }

                FastRange relatedRange;
                if (_findPrecedents)
                {
                    // Precedents keep the whole range the arrow points at.
                    relatedRange = new FastRange(relatedCell);
                }
                else
                {
                    // Dependents keep only the top-left cell of what Excel returns, with X as
                    // column and Y as row.
                    relatedRange = new FastRange(new Rectangle(relatedCell.Column, relatedCell.Row, 1, 1), relatedCell.Worksheet);
                }

                // Check that this range isn't the base cell area
                if (_baseCellArea.IntersectsWith(relatedRange))
                {
                    // An arrow back into the base cell or its merge area counts as no result.
                    return false;
                }

                // Now we have a new range; add it to the collection
                _lastSelectedSheetId = relatedRange.SheetId;
                // NavigateArrow leaves the related sheet active, so the tracked sheet, and for a
                // sheet other than the base one its workbook, are updated; the next call then
                // reactivates the base workbook and sheet.
                if (_lastSelectedSheetId != _baseFastRange.SheetId)
                {
                    _lastSelectedWorkbookName = (relatedRange.Worksheet.Parent as Workbook).Name;
                }

                if (relatedRange.Rectangle.Height > 1 || relatedRange.Rectangle.Width > 1)
                {
                    InsertAllCells(relatedRange);
                }
                else
                {
                    InsertSingleRange(relatedRange);
                }

                // Reset baseCellSelected, as navigating away from sheet means that we lose it
                _baseCellSelected = false;

                return true;
            }

            private void InsertAllCells(FastRange range)
            {
                // We need to record all cells, we'll do this one by one
                if (!_usedRanges.ContainsKey(range.SheetId))
                {
                    // Cached per sheet so repeated blocks on one sheet read the used area once.
                    _usedRanges.Add(range.SheetId, ExcelSheet.UsedRectangle(range.Worksheet));
                }

                // Clipping to the used area keeps whole-column or whole-row precedents from
                // producing empty cells.
                range = range.GetUsedRange(_usedRanges[range.SheetId]);

                var cellCount = range.Area;
                // Blocks over 1,000,000 cells are kept as one range, and a block clipped down to
                // one cell needs no loop.
                if (cellCount > 1000000 || cellCount == 1)
                {
                    // Too many cells for the loop, just add the whole range
                    InsertSingleRange(range);
                    return;
                }

                // Cells are added row by row; e.g. a 2 by 2 block at X=3, Y=5 yields (3,5), (4,5),
                // (3,6) and (4,6).
                for (int row = 1; row <= range.Rectangle.Height; row++)
                {
                    for (int col = 1; col <= range.Rectangle.Width; col++)
                    {
                        var val = new FastRange(
                            new Rectangle(
                                range.Rectangle.X + col - 1, 
                                range.Rectangle.Y + row - 1,
                                1,
                                1),
                            range);

                        InsertSingleRange(val);
                    }

                    // Checked once per row so a long block can be stopped midway.
                    _ct.ThrowIfCancellationRequested();
                }
            }

            private void InsertSingleRange(FastRange range)
            {
                // Check to see if one of our source cells intersects this new
                // dependant cell, if so, ignore
                if (_sources.IntersectsWith(range))
                {
                    // A result touching any source is dropped, so the selection never lists its
                    // own cells.
                    return;
                }

                // Add the range to the collection
                Results.Add(range);
                ReportProgress();
            }

            #endregion
        }

        #endregion
    }
}
