/*
 * Holds the result tree of one comparison and applies alignment fixes to the compared sheets. The
 * constructor runs the job behind a progress form. It either checks alignment or does the full
 * comparison, and keeps the resulting JobItem as the tree root. Align inserts rows for the chosen
 * alignment differences, refreshes the affected branches and hands an UndoAlign to the caller's
 * UndoHolder. The UndoAlign's Run deletes those rows again. Both passes touch Excel only with
 * screen updating, events and automatic calculation turned off. They collect per-item COM and
 * message failures and report them together as one MessageException at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Lormevia.Common;
using log4net;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;
using Application = Microsoft.Office.Interop.Excel.Application;
using Ex = Lormevia.Common.Ex;
using S = Lormevia.Common.S;
using Excel = Lormevia.Common.Excel;

namespace IxnoLor.Features.Compare
{
    /// <summary>
    /// Root is the same object as Job, so the tree starts at the JobItem built in the constructor.
    /// </summary>
    class Model : TreeModel<TreeItem>
    {
        public const string DifferentInputsLabel = @"<inputs>";

        public JobItem Job { get; }
        override public TreeItem Root { get { return Job; } }
        public Side ActiveSide { get; set; }
        public JobSpec Spec { get; }
        public Options Options { get; }
        public bool Invalidated { get; set; }
        /// <summary>
        /// Stays true after construction when the alignment check found differences and the content
        /// comparison was skipped.
        /// </summary>
        public bool CheckingAlignment { get; private set; }

        public JobType JobType { get { return Spec.JobType; } }
        public TreeItem FailedItem { get; private set; }
        
        public CellContentOptions ReadOptions
        {
            get
            {
                // Values mode reads cell values only; every other mode reads formulas in both A1
                // and R1C1 notation.
                return Options.Mode == CompareMode.Values
                    ? CellContentOptions.Values
                    : CellContentOptions.FormulasA1 | CellContentOptions.FormulasR1C1;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public Model(JobSpec spec, Options options)
        {
            // The spec must already have been completed, for example by CompleteWithActiveObject,
            // before a model can be built.
            if (!spec.IsComplete) throw new UnexpectedException("Incomplete job spec");
            Spec = spec;
            Options = options;
            log.Info($"Comparison: Type:{spec.JobType}, CheckAlignment: {options.CheckAlignment}  Mode:{Options.Mode}, IgnoreInputs:{Options.IgnoreInputs}; VT:{Options.ValueTolerance}");
            using (new ExcelState(StateFlags.WaitCursor))
            {
                var progress = new LongAction<ProgressForm, ProgressInfo>(() => new ProgressForm(), 2000);
                var job = progress.Run(
                    (stop, cancel, p) =>
                    {
                        var info = new ProgressInfo {Status = ProgressStatus.Preparing};
                        p.Report(info);
                        // The dynamic cast makes the JobItem constructor overload be chosen at run
                        // time from the spec's concrete type.
                        var item = new JobItem(this, (dynamic)spec, stop);
                        if (options.CheckAlignment)
                        {
                            CheckingAlignment = true;
                            try
                            {
                                item.CheckAlignment(stop, cancel, p, info);
                            }
                            catch (OperationCanceledException)
                            {
                                log.Debug("Checking alignment cancelled");
                                // A cancellation is rethrown only when the cancel token is set.
                                // Any other OperationCanceledException ends the alignment check
                                // early and keeps what it found.
                                if (cancel.IsCancellationRequested) throw;
                            }
                            log.Debug($"Alignment differences: {item.DiffCount}");
                            // If alignment differs, the model holds only alignment differences and
                            // the content comparison does not run.
                            if (item.DiffCount > 0) return item;
                        }
                        CheckingAlignment = false;
                        item.Compare(stop, cancel, p, info);
                        log.Debug($"Differences: {item.DiffCount}");
                        return item;
                    });
                // A run that did not finish, or that returned no job, is reported to the caller as
                // a cancellation, so no model with a null Job is ever created.
                if (progress.Status != ActionStatus.Done || job == null) throw new OperationCanceledException();
                Job = job;
            }
        }

        public void Align(IEnumerable<TreeItem> items, UndoHolder undoHolder)
        {
            Exception exception = null;
            // Cleared on each call so that it only ever points at the first failure of this run.
            FailedItem = null;
            var undo = new UndoAlign();
            var failed = 0;
            var progress = new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm(), 3000);
            progress.Run(
                (stop, cancel, p) =>
                {
                    // Gathers every alignment difference that still has differences under the
                    // given items. The hash set drops duplicates when a selected item and one of
                    // its descendants are both passed in.
                    var diffs =
                        items
                        .SelectMany(i => i.DeepList(true))
                        .Where(i => i is AlignmentDiff && i.DiffCount > 0)
                        .Cast<AlignmentDiff>()
                        .ToHashSet();
                    // With nothing to align, no undo is recorded and the caller's UndoHolder is
                    // left unchanged.
                    if (diffs.Count == 0) return true;
                    var info = new LongActionInfo {Maximum = diffs.Count, Message = "Inserting alignment rows..."};
                    p.Report(info);
                    // Differences are applied in order of sheet index, then BeforeLine, both taken
                    // on the side opposite ExtraSide.
                    var orderdDiffs =
                        diffs
                        .OrderBy(d => d.Task.SheetIndex[d.ExtraSide.Value.Opposite()])
                        .ThenBy(d => d.BeforeLine[d.ExtraSide.Value.Opposite()]);
                    var redraw = new HashSet<TreeItem>();
                    try
                    {
                        using (new ExcelState(StateFlags.NoScreenUpdating | StateFlags.NoEvents | StateFlags.ManualCalculation))
                        {
                            foreach (var diff in orderdDiffs)
                            {
                                AlignmentDiff.Undo localUndo = null;
                                try
                                {
                                    stop.ThrowIfCancellationRequested();
                                    diff.Align(out localUndo);
                                    info.Value++;
                                    p.Report(info);
                                }
                                catch (Exception ex) when (ex is COMException || ex is MessageException)
                                {
                                    ++failed;
                                    if (exception == null)
                                    {
                                        exception = ex;
                                        // Only the first failure is kept, both for the final
                                        // message and as FailedItem.
                                        FailedItem = diff;
                                    }
                                }
                                finally
                                {
                                    // Marks the nearest TaskItem or JobItem above the difference
                                    // for refresh, whether or not its alignment succeeded.
                                    redraw.Add(diff.ThisAndUp().First(i => i is TaskItem || i is JobItem));
                                    // An undo is recorded whenever Align produced one, even if the
                                    // step then failed.
                                    if (localUndo != null) undo.Actions.Add(localUndo);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs after Excel state is restored, even on abort. It updates every
                        // alignment difference under each marked branch, not just the ones that
                        // were aligned.
                        foreach (var item in redraw.SelectMany(t => t.DeepList(true)).Where(c=>c is AlignmentDiff).Cast<AlignmentDiff>()) item.Update();
                        foreach (var undoRun in undo.Actions) undoRun.GrabRange();
                        // The caller receives the undo even after partial failure, so the rows
                        // that were inserted can still be deleted.
                        undoHolder.Undo = undo;
                    }
                    return true;
                });
            // The summary exception is thrown only after the progress run has ended. For example,
            // 3 COM failures give "Failed to align 3 items. This may be due to sheet protection."
            // followed by the first error's text.
            if (failed <= 0) return;
            if (!(exception is MessageException)) log.Error("Alignment exception", exception);
            throw new MessageException($"Failed to align {failed} item{(failed == 1 ? "" : "s")}.{(exception is COMException ? " This may be due to sheet protection." : string.Empty)}\n\n{exception.Message}");
        }

        /// <summary>
        /// Undoes one Align call by running its recorded per-difference undos in order, using the
        /// same progress, Excel-state and failure handling as Align.
        /// </summary>
        private class UndoAlign : UndoAction
        {
            public List<AlignmentDiff.Undo> Actions = new List<AlignmentDiff.Undo>();
            /// <summary>
            /// Becomes false once a fully successful Run has cleared the list.
            /// </summary>
            override public bool CanRun { get { return Actions.Count > 0; } }
            override public void Run()
            {
                if (Actions.Count == 0) return;
                Exception exception = null;
                var failed = 0;
                var progress = new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm(), 3000);
                progress.Run(
                    (stop, cancel, p) =>
                    {
                        var info = new LongActionInfo
                        {
                            Maximum = Actions.Count,
                            Message = "Deleting inserted alignment rows..."
                        };
                        p.Report(info);
                        var redraw = new HashSet<TreeItem>();
                        try
                        {
                            using (new ExcelState(StateFlags.NoScreenUpdating | StateFlags.NoEvents | StateFlags.ManualCalculation))
                            {
                                foreach (var action in Actions)
                                {
                                    try
                                    {
                                        stop.ThrowIfCancellationRequested();
                                        action.Run();
                                        info.Value++;
                                        p.Report(info);
                                    }
                                    catch (Exception ex) when (ex is COMException || ex is MessageException)
                                    {
                                        ++failed;
                                        if (exception == null) exception = ex;
                                    }
                                    finally
                                    {
                                        // Actions whose Tag is not a TreeItem are still run but
                                        // trigger no tree refresh.
                                        var item = action.Tag as TreeItem;
                                        if (item != null) redraw.Add(item.ThisAndUp().First(i => i is TaskItem || i is JobItem));
                                    }
                                }
                            }
                        }
                        finally
                        {
                            foreach (var item in redraw.SelectMany(t => t.DeepList(true)).Where(c => c is AlignmentDiff).Cast<AlignmentDiff>()) item.Update();
                        }
                        return true;
                    });
                // On any failure the method throws before the list is cleared, so CanRun stays
                // true and every action is kept, including those that already succeeded.
                if (failed > 0)
                {
                    if (!(exception is MessageException)) log.Error("Alignment exception", exception);
                    throw new MessageException(
                            $"Failed to undo {failed} item{(failed == 1 ? "" : "s")}.{(exception is COMException ? " This may be due to sheet protection." : string.Empty)}\n\n{exception.Message}");
                }
                // Reached only when every action succeeded; emptying the list prevents the same
                // rows from being deleted twice.
                Actions.Clear();
            }
        }
    }
}
