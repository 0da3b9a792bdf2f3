/*
 * Builds a comparison of two Excel sides as a tree rooted at a job item and runs the user actions
 * that change the compared ranges. The constructor runs the comparison inside a progress action.
 * When alignment checking is on, it first looks for alignment differences and stops there if it
 * finds any. Batch edits go through UpdateMultipleItems, which calls a callback per item, keeps
 * the first COM or message error, gathers the undo entries into one undo step and refreshes the
 * changed tree items. CopyData chains the copy steps: missing sheets, then number formats and
 * formulas, then other cell formatting when enabled; it merges every undo entry it pushed into one
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using PropStore = Lormevia.Common.PropStore;
using log4net;
using Microsoft.Office.Interop.Excel;
using XlLookAt = Microsoft.Office.Interop.Excel.XlLookAt;
using XlSearchOrder = Microsoft.Office.Interop.Excel.XlSearchOrder;

namespace IxnoLor.Features.Comparison
{
    /// <summary>
    /// Building an instance runs the comparison, so the constructor either returns a model holding
    /// a finished job or throws.
    /// </summary>
    internal class Model : TreeModel<TreeItem>
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public JobItem Job { get; }

        /// <summary>
        /// Tree traversal of this model starts at the job item.
        /// </summary>
        public override TreeItem Root => Job;

        public Side ActiveSide { get; set; }
        public bool SidesSwapped { get; set; }

        public TreeItem CurrentItem { get; set; }
        public JobSpec Spec { get; }
        public Options Options { get; }
        public bool Invalidated { get; set; }   // sheet content changed after comparison - needs refresh
        public bool CheckingAlignment { get; private set; }  // after checking alignment, this will be cleared if no more fundamental diffs are found. Diffs in checking alignment follow different rules.
        /// <summary>
        /// Set once in the constructor from the formula style's locale.
        /// </summary>
        public string DifferentInputsLabel { get; }

        public JobType JobType => Spec.JobType;
        /// <summary>
        /// Values mode reads only cell values. Formulas mode also reads the A1 and R1C1 formulas, in
        /// the user's language when the formula style is local.
        /// </summary>
        public CellContentOptions ReadOptions => (Options.Mode != CompareMode.Values ? CellContentOptions.FormulasA1 | CellContentOptions.FormulasR1C1 | (Options.FormulaStyle.IsLocal ? CellContentOptions.LocalFormulas : default) : default)
            | CellContentOptions.Values;

        public Model(JobSpec spec, Options options)
        {
            // Precondition: the spec must be complete before any Excel work starts.
            if (!spec.IsComplete)
                throw new UnexpectedException("Incomplete job spec");
            // Spec and Options are assigned before JobItem is built with this model, so JobType
            // and ReadOptions already have values while it runs.
            Spec = spec;
            Options = options;
            DifferentInputsLabel = Translator.Translate("<data>", options.FormulaStyle.Locale);
            log.Info($"Comparison: Type:{spec.JobType}, CheckAlignment: {options.CheckAlignment}  Mode:{Options.Mode}, IgnoreInputs:{Options.IgnoreInputs}; VT:{Options.ValueTolerance}");
            
            // The ExcelState is disposed when the using block ends, whether the comparison
            // finishes, is cancelled or throws.
            using (new ExcelState(StateFlags.ScreenUpdating))
            {
                var ps = new ProgressInfo();
                // A null result from the long action is turned into OperationCanceledException, so
                // callers never receive a model without a job.
                Job = LongAction<ProgressInfo>.Run(ps, ps =>
                {
                    ps.Info.Status = ProgressStatus.Preparing;
                    ps.Report();
                    // The dynamic cast makes the JobItem constructor overload be chosen from the
                    // runtime type of the spec.
                    var job = new JobItem(this, (dynamic)spec, ps.Stop);
                    if (options.CheckAlignment)
                    {
                        // Set before the alignment pass. It stays true when the job is returned
                        // with alignment differences and is cleared only when the full comparison
                        // follows.
                        CheckingAlignment = true;
                        try
                        {
                            job.CheckAlignment(ps);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation not requested through ps.Cancel is absorbed here and
                            // the job keeps whatever alignment differences it found; a user
                            // cancellation is rethrown by the next line.
                            log.Debug("Checking alignment cancelled");
                            ps.Cancel.ThrowIfCancellationRequested();
                        }
                        log.Debug($"Alignment differences: {job.DiffCount}");
                        // For example, with 3 alignment differences the job is returned at once,
                        // without the full comparison and with CheckingAlignment still true.
                        if (job.DiffCount > 0)
                            return job;
                    }
                    CheckingAlignment = false;
                    job.Compare(ps);
                    log.Debug($"Differences: {job.DiffCount}");
                    return job;
                }) ?? throw new OperationCanceledException();
            }
        }

        // Actions

        public delegate void UpdateAction<T>(T item, HashSet<TreeItem> dirty, ref UndoSingleItem? undo, CancellationToken ct);

        /// <summary>
        /// Only COMException and MessageException count as item failures; processing goes on and
        /// the first such exception is kept for the final message. Any other exception leaves the
        /// loop, but the finally block still refreshes dirty items and pushes the gathered undo
        /// entries.
        /// </summary>
        public static void UpdateMultipleItems<T>(string progressMessage, IReadOnlyCollection<T> items, UpdateAction<T> updateItem, UndoStack? undoStack = null, string undoProgressMessage = null, string itemName = null, StateFlags? stateFlags = null)
        {
            // An empty collection shows no progress and no message.
            if (items.Count == 0)
                return;

            Exception exception = null;
            var updated = 0;

            LongAction<LongActionInfo>.Run(new LongActionInfo(), 3000, ps =>
            {
                ps.Info.Maximum = items.Count;
                ps.Info.Message = progressMessage;
                ps.Report();

                var dirty = new HashSet<TreeItem>();
                // Calculation and Alerts are the default Excel state flags when the caller gives
                // none.
                var sf = stateFlags ?? StateFlags.Calculation | StateFlags.Alerts;
                // No undo is recorded when no undo stack is passed.
                var undoMultipleItems = undoStack == null ? null : new UndoMultipleItems(undoProgressMessage, sf);
                using (new ExcelState(sf))
                {
                    try
                    {
                        foreach (var item in items)
                        {
                            ps.Cancel.ThrowIfCancellationRequested();
                            // The callback sets undo through the ref parameter. The finally block
                            // adds it even when the callback throws afterwards, so a partly
                            // applied change can still be undone.
                            UndoSingleItem? undo = null;
                            try
                            {
                                updateItem(item, dirty, ref undo, ps.Cancel);
                                updated++;
                            }
                            catch (Exception ex) when (ex is COMException || ex is MessageException)
                            {
                                if (exception == null)
                                    exception = ex;
                            }
                            finally
                            {
                                if (undo != null && undoMultipleItems != null)
                                    undoMultipleItems.AddItem(undo);
                            }

                            ps.Info.Value++;
                            ps.Report();
                        }
                    }
                    finally
                    {
                        // Dirty items are refreshed deepest first by IndexPath length. For
                        // example, a diff at path length 3 is refreshed before its block at length
                        // 2, so each parent is refreshed after its dirty descendants.
                        foreach (var d in dirty.OrderByDescending(d => d.IndexPath.Length))
                        {
                            // An alignment diff's position is updated before its data and labels
                            // are refreshed.
                            if (d is AlignmentDiff ad)
                                ad.UpdatePosition();
                            d.UpdateData();
                            d.UpdateLabels();
                        }

                        // This runs in finally, so edits made before a cancellation or unexpected
                        // error still reach the undo stack; empty groups are not pushed.
                        if (undoMultipleItems?.Count > 0)
                        {
                            undoStack.Push(undoMultipleItems);
                        }

                        // Message exceptions are only shown to the user; other kept exceptions are
                        // also logged.
                        if (exception != null && !(exception is MessageException))
                            log.Error("Exception in Comparison.Model.UpdateMultipleItems", exception);
                    }
                }

                return true;
            });

            // For example, itemName "formula" with 2 failures gives "Failed to process 2
            // formulas."; without itemName the word "item" is used.
            var failed = items.Count - updated;
            if (failed > 0)
                MessageBox.Show($"Failed to process {failed} {itemName ?? "item"}{(failed == 1 ? "" : "s")}.\n\n{exception?.Message}", App.NameAndVersion, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Align(IEnumerable<TreeItem> items, UndoStack undoStack)
        {
            // Overlapping selections, such as a sheet and one of its blocks, yield the same diff
            // twice; the hash set keeps each once, then the diffs are ordered by IndexPath.
            var diffs = items
                .SelectMany(i => i.DeepList().Where(i => i is AlignmentDiff && i.DiffCount > 0))
                .Cast<AlignmentDiff>()
                .ToHashSet()
                .OrderBy(d => d.IndexPath)
                .ToList();

            UpdateMultipleItems("Inserting alignment rows...", diffs, (AlignmentDiff diff, HashSet<TreeItem> dirty, ref UndoSingleItem? undo, CancellationToken ct) =>
            {
                diff.Align(dirty, out undo);
            }, undoStack, "Deleting inserted alignment rows...", "alignment difference");
        }

        public static void UpdateFormula(Side s, TreeItem item)  // update all side formulas
        {
            // Items with no range on side s are left as they are.
            if (item.FastRange[s] == null)
                return;
            var model = item.Model;
            // One reader over the item's whole range on side s serves every diff item found below
            // it. No undo stack is passed, so the update cannot be undone.
            var reader = new BlockReader(item.FastRange[s]!, model.ReadOptions); // excel options
            UpdateMultipleItems("Updating formulas...", item.VerticalSearch(i => i is DiffItem).Cast<DiffItem>().ToList(),
                (DiffItem diff, HashSet<TreeItem> dirty, ref UndoSingleItem? undo, CancellationToken ct) => diff.UpdateFormula(s, reader, dirty, data => data.Difference), null, null, "formula");
        }

        public void CopyData(Side targetSide, IEnumerable<TreeItem> selectedItems, UndoStack undoStack)
        {
            // The undo count is recorded first so the finally block can merge everything pushed
            // during this call. For example, going from 5 to 8 entries combines the last 3 into
            // one action.
            var undoCountBefore = undoStack.Count;
            var excelState = new ExcelState(StateFlags.Alerts);
            try
            {
                // Every copyable item below each selected item is collected once, whatever the
                // overlap between selections.
                var itemSet = selectedItems.SelectMany(i => i.VerticalSearch(c => IsCopyable(c, targetSide))).ToHashSet();

                var extraSheets = itemSet.OfType<SheetItem>().OrderBy(i => i.IndexPath).ToList();   // sheets with diffs and no counterpart; can only happen js job type Workbook
                itemSet.ExceptWith(extraSheets);

                if (extraSheets.Count > 0)
                    CopyExtraSheets(targetSide, extraSheets, undoStack);

                var items = itemSet.Where(i => !itemSet.Contains(i.Parent)).OrderBy(i => i.IndexPath).ToList();   // filter out child items as we only need to copy once per block

                // "Nothing to copy." is raised only when there were neither range items nor
                // missing sheets to copy.
                if (items.Count == 0)
                {
                    if (extraSheets.Count == 0)
                        throw new MessageException("Nothing to copy.");
                    return;
                }

                // One sheet context cache is shared by the formula and format steps.
                var sheetCache = new SheetContextCache();
                var copied = CopyFormulas(targetSide, items, sheetCache, undoStack);

                // Formatting is skipped when the option is off or no formulas were copied.
                if (!Options.CopyFormats || copied.Count == 0)
                    return;

                // Only items whose formulas were copied receive formatting.
                if (copied.Count < items.Count)
                    items.RemoveAll(item => !copied.Contains(item));  // remove failed items

                CopyFormats(targetSide, items, sheetCache, undoStack);
            }
            finally
            {
                excelState.Dispose();
                undoStack.CombineLastActions(undoStack.Count - undoCountBefore);
            }
        }

        bool IsCopyable(TreeItem i, Side targetSide)
        {
            // An item qualifies only when it has differences. Blocks and diff items always
            // qualify. A sheet qualifies only in a Workbook job, with a valid sheet on the source
            // side and none on the target side.
            if (i.DiffCount == 0)
                return false;
            if (i is BlockItem || i is DiffItem)
                return true;
            if (!(i is SheetItem sheetItem) || JobType != JobType.Workbook)
                return false;
            return ExcelSheet.IsValidSheet(sheetItem.ExcelSheetOrBook[Sides.Opposite(targetSide)]) && sheetItem.ExcelSheetOrBook[targetSide] == null;
        }

        void CopyExtraSheets(Side targetSide, IReadOnlyList<SheetItem> extraSheets, UndoStack undoStack)
        {
            // Each missing sheet is placed in the target at the position that matches the source
            // order. The first choice is before the next source sheet that already exists in the
            // target; the second is after the previous one; otherwise it goes after the last
            // target sheet. For example, with source order A, B, C and target A, C, sheet B is
            // copied before C.
            var sourceSide = Sides.Opposite(targetSide);
            var sourceBook = Spec.Workbook[sourceSide];
            var targetBook = Spec.Workbook[targetSide];
            // Target sheets are keyed by name so anchors can be looked up by the names of source
            // sheets.
            var existingSheets = targetBook.Sheets.Cast<dynamic>().ToDictionary(s => (string)s.Name, s => s);
            var sourceSheets = sourceBook.Sheets.Cast<dynamic>().Select(s => (string)s.Name).ToList();

            var undoSheet = new UndoMultipleItems("Deleting sheets...", StateFlags.ScreenUpdating | StateFlags.Alerts | StateFlags.Select);
            Exception exception = null;
            int failed = 0;
            using (new ExcelState(StateFlags.ScreenUpdating | StateFlags.Alerts | StateFlags.Select))
            {
                try
                {
                    foreach (var sheetItem in extraSheets)
                    {
                        try
                        {
                            dynamic sourceSheet = sheetItem.ExcelSheetOrBook[sourceSide] ?? throw new UnexpectedException("Missing source sheet.");
                            var name = sheetItem.Label;
                            // A name already used in the target fails this sheet only; the loop
                            // moves on to the next sheet.
                            if (existingSheets.ContainsKey(name))
                                throw new UnexpectedException($"Target workbook already contains a sheet with the name '{name}'");

                            var sourceIndex = sourceSheets.IndexOf(name);
                            if (sourceIndex < 0)
                                throw new UnexpectedException($"Sheet {name} not found in source workbook '{sourceBook.Name}'");

                            int i = sourceIndex + 1;
                            for (; i < sourceSheets.Count && !existingSheets.ContainsKey(sourceSheets[i]); i++)
                                ;

                            if (i < sourceSheets.Count)
                            {
                                // Named arguments pass Before or After to the dynamic Excel Copy
                                // call.
                                sourceSheet.Copy(Before: existingSheets[sourceSheets[i]]);
                            }
                            else
                            {
                                int k = sourceIndex - 1;
                                for (; k >= 0 && !existingSheets.ContainsKey(sourceSheets[k]); k--)
                                    ;
                                sourceSheet.Copy(After: k >= 0 ? existingSheets[sourceSheets[k]] : targetBook.Sheets[targetBook.Sheets.Count]);
                            }

                            // The new sheet is found again by name and added to the map, so later
                            // sheets in the same batch can use it as an anchor.
                            var copiedSheet = targetBook.GetSheet(name) ?? throw new UnexpectedException("Newly copied sheet not found.");
                            existingSheets.Add(name, copiedSheet);

                            // The sheet item points at the new target sheet, and the undo entry is
                            // recorded for it under the sheet-deleting undo message.
                            sheetItem.UpdateSheet(targetSide, copiedSheet);
                            undoSheet.AddItem(new UndoCopySheet(sheetItem, targetSide, copiedSheet));

                            // On worksheets, removes every partial, case-sensitive match of the
                            // bracketed source book name in the used range, so references to the
                            // source workbook lose their workbook part.
                            if (copiedSheet is Microsoft.Office.Interop.Excel.Worksheet ws)
                                ws.UsedRange.Replace($"[{sourceBook.Name}]", "", XlLookAt.xlPart, XlSearchOrder.xlByRows, true);
                        }
                        catch (Exception ex) when (ex is COMException || ex is MessageException)
                        {
                            if (exception == null)
                                exception = ex;
                            // Only COM and message errors are counted as failed sheets; the first
                            // one is kept for the message.
                            failed++;
                        }
                    }
                }
                finally
                {
                    // Undo for the sheets copied so far is pushed even if the loop is left by an
                    // unexpected error.
                    if (undoSheet.Count > 0)
                        undoStack.Push(undoSheet);
                }
            }

            if (exception != null)
            {
                // With one extra sheet the text is "The sheet could not be copied"; with 3 extra
                // sheets and 1 failure it is "1 sheet could not be copied".
                MessageBox.Show($"{(extraSheets.Count == 1 ? $"The sheet" : $"{failed} sheet{(failed == 1 ? "" : "s")}")} could not be copied.\n\n" + exception.Message, App.NameAndVersion, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // copy formulas; returns items that were copied
        HashSet<TreeItem> CopyFormulas(Side targetSide, IReadOnlyCollection<TreeItem> items, SheetContextCache sheetCache, UndoStack undoStack)
        {
            // Both sides must still have ranges of equal size. Otherwise the comparison is out of
            // date, and the copy is refused before any cell changes.
            if (items.Any(i => i.FastRange.Left == null || i.FastRange.Right == null || i.FastRange.Left!.Rectangle.Size != i.FastRange.Right.Rectangle.Size))
                throw new MessageException("Cannot copy data because the data has changed. Please refresh the comparison (Alt+R).");

            var copied = new HashSet<TreeItem>();
            // Tracks target ranges so that a second copy to the same range fails that item.
            var targets = new HashSet<FastRange>();

            // This step copies only number formats and formulas; formulas are written in the
            // comparison style, keeping the locality of the user's formula style.
            var formulaProps = new PropStore.RangeProp[]
            {
                new PropStore.NumberFormatProp(),
                new PropStore.FormulasProp(new FormulaStyle(Options.ComparisonStyle, Options.FormulaStyle.IsLocal))
            };

            UpdateMultipleItems("Copying data...", items, (TreeItem item, HashSet<TreeItem> dirty, ref UndoSingleItem? undo, CancellationToken ct) =>
            {
                var s = Sides.Opposite(targetSide);

                var src = item.FastRange[s]!;
                var target = item.FastRange[targetSide]!;

                if (!targets.Add(target))
                    throw new MessageException("Cannot copy formulas to the same range twice.");

                // Both sides are stored before anything is written. The target's current state
                // becomes the undo entry, and the source's state is applied to the target.
                var sourcePropStore = new PropStore.RangeStore(sheetCache.GetContext(src), formulaProps);
                var targetPropStore = new PropStore.RangeStore(sheetCache.GetContext(target), formulaProps);
                if (!sourcePropStore.TryToStore(src, ct))
                    throw new MessageException("Cannot access data in source cells.");
                if (!targetPropStore.TryToStore(target, ct))
                    throw new MessageException("Cannot access data in target cells.");

                // Undo is assigned before Apply, so the target can be restored even if Apply
                // throws partway.
                undo = new UndoCopyFormula(item, targetSide, targetPropStore);
                sourcePropStore.Apply(target, ct);

                copied.Add(item);

                // The target is read again after the copy, and every diff below the item has its
                // difference set to 0.
                var reader = new BlockReader(target, ReadOptions);   // Excel options
                foreach (var diff in item.VerticalSearch(i => i is DiffItem).Cast<DiffItem>())
                    diff.UpdateFormula(targetSide, reader, dirty, data => 0);  // no diff after the copy
            }, undoStack, "Restoring data...", "difference", StateFlags.Calculation | StateFlags.ScreenUpdating);

            return copied;
        }

        /// <param name="items">Items that have been successfully copied</param>
        void CopyFormats(Side targetSide, IReadOnlyCollection<TreeItem> items, SheetContextCache sheetCache, UndoStack undoStack)
        {
            // Copies six formatting properties per copied item, writing only those that differ.
            // Each item's errors are caught, the first is kept, and the loop continues; one undo
            // entry holds every overwritten target property.
            Exception exception = null;
            LongAction<LongActionInfo>.Run(new LongActionInfo("Copying cell formatting...") { Maximum = items.Count }, 3000, ps =>
            {
                var propDefs = new PropStore.RangeProp[]
                {
                    new PropStore.AlignmentProp(), new PropStore.FontProp(), new PropStore.BordersProp(), new PropStore.InteriorColorProp(), new PropStore.PatternProp(), new PropStore.CellProtectionProp()
                };

                var preserved = new List<PropStore.RangeSinglePropStore>();

                // Created only when the first property is actually written.
                ExcelState excelState = null;
                try
                {
                    foreach (var item in items)
                    {
                        ps.Cancel.ThrowIfCancellationRequested();
                        // Items reaching this step passed the range checks in CopyFormulas.
                        var src = item.FastRange[Sides.Opposite(targetSide)]!; // cannot be null at this point
                        var target = item.FastRange[targetSide]!;

                        var sourcePropStore = new PropStore.RangeStore(sheetCache.GetContext(src), propDefs);
                        var targetPropStore = new PropStore.RangeStore(sheetCache.GetContext(target), propDefs);
                        try
                        {
                            if (!sourcePropStore.TryToStore(src, ps.Cancel))
                                throw new MessageException("Cannot access cell formatting information of source cells.");
                            if (!targetPropStore.TryToStore(target, ps.Cancel))
                                throw new MessageException("Cannot access cell formatting information of target cells.");
                            for (int d = 0; d < propDefs.Length; d++)
                            {
                                var sourceProps = sourcePropStore.SinglePropStores[d];
                                var targetProps = targetPropStore.SinglePropStores[d];
                                // Skipped only when each side is one part with the same value; sides split
                                // differently can hold the same values in other cells.
                                if (!(sourceProps.Count == 1 && targetProps.Count == 1 && sourceProps.First().Equals(targetProps.First())))  // optimization
                                {
                                    // Screen updating is suspended only once a property is copied,
                                    // and is restored in finally.
                                    excelState ??= new ExcelState(StateFlags.ScreenUpdating);
                                    // Keeps the target's previous values only for properties that
                                    // are overwritten. These form the formatting undo entry.
                                    preserved.Add(targetProps);
                                    sourceProps.Apply(target);
                                }
                            }
                        }
                        catch (Exception ex) when (ex is COMException || ex is MessageException)
                        {
                            if (exception == null)
                                exception = ex;
                        }

                        // Progress advances for failed items too, so the bar reaches its maximum.
                        ps.Info.Value++;
                        ps.Report();
                    }
                }
                finally
                {
                    excelState?.Dispose();

                    // Pushed in finally, so formatting already applied stays undoable after
                    // cancellation.
                    if (preserved.Count > 0)
                    {
                        undoStack.Push(new RangeStoredPropsUndo
                        {
                            Stores = preserved,
                            ProgressMessage = "Restoring cell formatting...",
                            ItemName = "formatting",
                            StateFlags = StateFlags.ScreenUpdating
                        });
                    }
                }

                return true;
            });

            // Only the first formatting error is shown, with no count of failed items.
            if (exception != null)
                MessageBox.Show($"Some cell formatting could not be copied.\n\n" + exception.Message, App.NameAndVersion, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
