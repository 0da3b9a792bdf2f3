/*
 * Builds and runs one comparison job as the root of a tree of items. Each of the three
 * constructors turns a workbook, worksheet or range spec into TaskItem children. Each task pairs a
 * left and a right FastRange. For workbooks the constructor also adds group items for sheets found
 * on only one side and for pairs that are not both worksheets. CheckAlignment and Compare then
 * walk the TaskItem children in order, reset and build up DiffCount, the count of sheets or blocks
 * with differences, and the stopped flag, and report through the shared progress object.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Comparison
{
    internal class JobItem : TreeItem
    {
        /// <summary>
        /// Left and right Excel ranges. Only the range constructor sets them; for other jobs the
        /// field keeps its default.
        /// </summary>
        private readonly Sided<Range> _excelRange;
        /// <summary>
        /// Formats a range for a range job's title. The range constructor picks it once, by whether
        /// the two sides share a workbook and a sheet.
        /// </summary>
        private readonly Func<Range, string> _getLocation;
        /// <summary>
        /// Number of tasks with differences found by the last CheckAlignment or Compare, shown as
        /// the sheet or block count.
        /// </summary>
        private int _blockCount;

        public override Sided<Range> ExcelRange => _excelRange;

        /// <summary>
        /// Sheets are paired by name, ignoring case, in the right workbook's sheet order. Tasks are
        /// added in that order, and group items come after them.
        /// </summary>
        public JobItem(Model model, WorkbookJobSpec spec, CancellationToken cancel)
            : base(model)
        {
            Title = new(spec.LeftWorkbook.Name, spec.RightWorkbook.Name);
            UpdateLabels();

            // Collects the names of left sheets that found a right partner, so the second loop can
            // pick out the sheets that exist only on the left.
            var extraNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var extraGroup = new Sided<GroupItem>()
            {
                Left = new(this, "EXTRA in " + Title.Left, new(spec.LeftWorkbook, null)),
                Right = new(this, "EXTRA in " + Title.Right, new(null, spec.RightWorkbook)),
            };
            // Pairs where either side is not a Worksheet, such as chart sheets, are gathered here
            // instead of being compared. The group starts hidden.
            var chartsGroup = new GroupItem(this, "CHARTS (skipped)", spec.Workbook) { IsHidden = true };

            foreach (dynamic w in spec.RightWorkbook.Sheets)
            {
                cancel.ThrowIfCancellationRequested();

                var lSheet = ExcelBook.GetSheet(spec.LeftWorkbook, (string)w.Name);
                if (lSheet == null)
                {
                    extraGroup.Right.AddChild(new Sided<object>(null, w));
                    continue;
                }
                // Stores the left sheet's own spelling of the name; lookups ignore case either
                // way.
                extraNames.Add(((dynamic)lSheet).Name);

                var leftWs = lSheet as Worksheet;
                var rightWs = w as Worksheet;
                if (leftWs == null || rightWs == null)
                {
                    chartsGroup.AddChild(new Sided<object>(lSheet, w));
                    continue;
                }

                var sheets = new Sided<FastRange>(
                    ExcelSheet.SmartUsedRange(leftWs, cancel),
                    ExcelSheet.SmartUsedRange(rightWs, cancel));
                // Both used ranges are stretched to a shared top-left corner so cell offsets line
                // up. For example, a left range at (2,3) and a right range at (1,5) give minLoc
                // (1,3). The left range becomes FromLTRB(1,3,its right,its bottom), and the right
                // range is widened the same way.
                var minLoc = new Point(
                    Math.Min(sheets.Left.Rectangle.X, sheets.Right.Rectangle.X),
                    Math.Min(sheets.Left.Rectangle.Y, sheets.Right.Rectangle.Y));
                sheets = sheets.Select(r => r.Rectangle.Location == minLoc
                    ? r
                    : new FastRange(Rectangle.FromLTRB(minLoc.X, minLoc.Y, r.Rectangle.Right, r.Rectangle.Bottom), r));

                // The current child count becomes the task's index.
                _children.Add(new TaskItem(this, _children.Count, sheets));
            }
            foreach (dynamic w in spec.LeftWorkbook.Sheets)
            {
                if (!extraNames.Contains(w.Name))
                {
                    extraGroup.Left.AddChild(new Sided<object>(w, null));
                }
            }
            // Groups go after all tasks, and only if they are non-empty. Each takes its index from
            // its position at that moment.
            foreach (var g in new[] { extraGroup.Left, extraGroup.Right, chartsGroup })
            {
                if (g.Children.Count > 0)
                {
                    g.UpdateIndex(_children.Count);
                    _children.Add(g);
                }
            }
        }

        /// <summary>
        /// The left used range is computed once and shared by every task, one task per right
        /// worksheet.
        /// </summary>
        public JobItem(Model model, WorksheetJobSpec spec, CancellationToken cancel)
            : base(model)
        {
            var leftSheet = ExcelSheet.SmartUsedRange(spec.LeftWorksheet, cancel);

            Label = "Worksheets";
            var title = new Sided<string>()
            {
                Left = leftSheet.Worksheet.Name,
                Right = string.Join(", ", (spec.RightWorksheets.Select(w => w.Name)))
            };
            // Only the first right sheet's workbook is compared with the left one. If they differ,
            // both titles get their workbook name in brackets, e.g. [Book1]Sheet1.
            var location = new Sided<string>(spec.LeftWorksheet.Parent.Name, spec.RightWorksheets.First().Parent.Name);
            if (location.Left != location.Right)
            {
                foreach (var side in Sides.Both)
                {
                    title[side] = $"[{location[side]}]{title[side]}";
                }
            }
            Title = title;

            foreach (Worksheet right in spec.RightWorksheets)
            {
                cancel.ThrowIfCancellationRequested();
                var sheets = new Sided<FastRange>(
                    leftSheet,
                    ExcelSheet.SmartUsedRange(right, cancel));
                // Same top-left alignment as in the workbook constructor, so row and column
                // offsets match on both sides.
                var minLoc = new Point(
                        Math.Min(sheets.Left.Rectangle.X, sheets.Right.Rectangle.X),
                        Math.Min(sheets.Left.Rectangle.Y, sheets.Right.Rectangle.Y));
                sheets = sheets.Select(r => r.Rectangle.Location == minLoc
                    ? r 
                    : new FastRange(Rectangle.FromLTRB(minLoc.X, minLoc.Y, r.Rectangle.Right, r.Rectangle.Bottom), r));
                _children.Add(new TaskItem(this, _children.Count, sheets));
            }
        }

        public JobItem(Model model, RangeJobSpec spec, CancellationToken cancel)
            : base(model)
        {
            if (model.CheckingAlignment)
            {
                throw new MessageException("Checking alignment of blocks of cells is not supported.");
            }

            _excelRange.Left = spec.LeftRange.ExcelRangeOrThrow;
            // The right ranges must merge into a single range; a null union means they span more
            // than one sheet.
            _excelRange.Right = spec.RightRanges.UnionRange(CancellationToken.None) ??
                throw new UnexpectedException("Comparing to ranges on different sheets isn't supported");

            // Same sheet gives a plain address, another sheet in the same workbook gives a
            // reference built with the left book's context, and a different workbook gives the
            // address form with its final flag set to true.
            if ((bool)(_excelRange.Left.Worksheet.Parent.Name == _excelRange.Right.Worksheet.Parent.Name))
            {
                if (_excelRange.Left.Worksheet.Name == _excelRange.Right.Worksheet.Name)
                {
                    _getLocation = r => Lormevia.Common.ExcelRange.GetAddress(r, Model.Options.FormulaStyle, false);
                }
                else
                {
                    _getLocation = r =>
                    {
                        FormulaStyle style = Model.Options.FormulaStyle;
                        return Lormevia.Common.ExcelRange.GetReference(r, ref style, spec.LeftBookContext).Formula;
                    };
                }
            }
            else
            {
                _getLocation = r => Lormevia.Common.ExcelRange.GetAddress(r, Model.Options.FormulaStyle, true);
            }

            // Must come after _getLocation is assigned, because for range jobs UpdateLabels calls
            // it to build Title.
            UpdateLabels();
            Label = spec.IsSingleCell ? "Cells" : "Blocks of cells";

            foreach (FastRange r in spec.RightRanges)
            {
                cancel.ThrowIfCancellationRequested();
                // Every task pairs the same left range with one of the right ranges.
                _children.Add(new TaskItem(this, _children.Count, new(spec.LeftRange, r)));
            }
        }

        public override string DisplayCount => BuildDisplayCount("");

        public string ReportSummary => BuildDisplayCount("difference");

        private string BuildDisplayCount(string itemName)
        {
            // Workbook and worksheet jobs count sheets. Otherwise a single-cell job shows only the
            // difference count and a block job counts blocks.
            string s = Model.JobType != JobType.Range
                ? DiffCountString(DiffCount, itemName, "on", _blockCount, "sheet")
                : Model.Spec.IsSingleCell
                ? DiffCountString(DiffCount, "", "", 0, "")
                : DiffCountString(DiffCount, itemName, "in", _blockCount, "block");

            // A stopped run may have missed differences, so the count is shown as a lower bound.
            if (WasStopped)
            {
                s = "At least " + s;
            }

            return s;
        }

        /// <summary>
        /// Recounts differences by checking alignment task by task. It also resets the job's
        /// totals, so repeated calls do not add up.
        /// </summary>
        public void CheckAlignment(ActionProgress<ProgressInfo> progress)
        {
            _blockCount = 0;

            progress.Info.Status = ProgressStatus.CheckingAlignment;
            progress.Info.ItemsFound = 0;
            DiffCount = 0;
            WasStopped = false;
            // Maximum is twice the number of children, group items included.
            progress.Info.Maximum = Children.Count * 2;
            progress.Report();

            // Only TaskItem children are checked; group items contribute nothing.
            foreach (TaskItem t in Children.OfType<TaskItem>())
            {
                t.CheckAlignment(progress);

                if (t.DiffCount > 0)
                {
                    ++_blockCount;
                }

                DiffCount += t.DiffCount;
                progress.Info.ItemsFound = DiffCount;
                progress.Report();
                WasStopped |= t.WasStopped;
                // Cancellation is checked after each task's totals are added, so cancelling keeps
                // the counts of the tasks already done.
                progress.Cancel.ThrowIfCancellationRequested();
            }

            // With a lone task, a non-workbook job hides itself, so the task shows at the top.
            IsHidden = Children.Count == 1 && Model.JobType != JobType.Workbook;
        }

        public void Compare(ActionProgress<ProgressInfo> progress)
        {
            _blockCount = 0;
            DiffCount = 0;
            WasStopped = false;
            progress.Info.Status = Model.Options.Mode == CompareMode.Values
                ? ProgressStatus.ComparingValues
                : ProgressStatus.ComparingFormulas;
            progress.Info.Maximum = 0;
            progress.Info.Value = 0;

            // Sizes are equalised before the left areas are summed, so Maximum matches the cell
            // counts actually compared.
            foreach (var child in Children.OfType<TaskItem>())
            {
                child.EqualiseSizes();
                progress.Info.Maximum += child.FastRange.Left.Area;
            }
            progress.Info.ItemsFound = 0;
            progress.Report();

            // Only range jobs get readers, one per side over the union range; other jobs pass the
            // default value.
            Sided<BlockReader> readers = default;
            if (Model.Spec is RangeJobSpec spec)
            {
                foreach (var side in Sides.Both)
                {
                    readers[side] = new(spec.UnionRange[side], Model.ReadOptions);
                }
            }

            foreach (TaskItem t in Children.OfType<TaskItem>())
            {
                t.Compare(readers, progress);
                // Each task's Data is merged into the job's.
                Data = t.Data;

                // Only tasks that produced child items add to DiffCount and to the block count.
                if (t.Children.Count > 0)
                {
                    DiffCount += t.DiffCount;
                    ++_blockCount;
                }
                WasStopped |= t.WasStopped;
                progress.Cancel.ThrowIfCancellationRequested();
            }

            // Unlike in CheckAlignment, the job stays visible when its lone child is itself
            // hidden.
            IsHidden = Children.Count == 1 && !Children[0].IsHidden && Model.JobType != JobType.Workbook;

            // The Count check is needed because All returns true for an empty list. The job fails
            // only when every child has an error, and it uses the first child's message.
            if (Children.Count > 0 && Children.All(c => !string.IsNullOrEmpty(c.ErrorMessage)))
            {
                throw new MessageException(Children.First().ErrorMessage);
            }
        }

        public override void UpdateLabels()
        {
            // Range jobs rebuild their titles from the ranges, which may have moved; other jobs keep
            // the titles set in their constructor.
            if (Model.JobType == JobType.Range)
            {
                Title = _excelRange.Select(GetLocation);
            }
            else if (Model.JobType == JobType.Workbook)
            {
                Label = Title.Left + " vs. " + Title.Right;
            }
        }

        /// <summary>
        /// Wraps the delegate so it can be passed to Select as a method group.
        /// </summary>
        private string GetLocation(Range rng)
        {
            return _getLocation(rng);
        }
    }
}
