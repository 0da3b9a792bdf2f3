/*
 * Builds the tree node for one comparison job and runs its alignment check and comparison. Each
 * constructor turns a job spec (placeholder, whole workbooks, worksheets or cell ranges) into
 * TaskItem children, one per pair of blocks to compare. The workbook constructor also collects
 * sheets found on one side only, and sheet pairs that are not both worksheets, into separate
 * groups. CheckAlignment and Compare run every child in turn, summing DiffCount, counting blocks
 * with differences in _blockCount and OR-ing WasStopped, which DisplayCount and ReportSummary then
 * report. Compare attaches the non-empty groups as children only after the tasks have run.
 */
using Lormevia.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace IxnoLor.Features.Compare
{
    /// <summary>
    /// Represents a node for an aligned task.
    /// Contains a collection of TaskItem children, one for each Block of cells that comprise the task.
    /// </summary>
    class JobItem : TreeItem
    {

        /// <summary>
        /// Set only by the RangeJobSpec constructor: the left range and the union of all right
        /// ranges. UpdateLabels reads it to build titles.
        /// </summary>
        Sided<Range> _excelRange;
        public override Sided<Range> ExcelRange { get { return _excelRange; } }
        readonly GroupItem _charts;
        readonly Sided<GroupItem> _extraSheets;
        /// <summary>
        /// Set only for range jobs. It tells GetReference how much sheet and workbook qualification
        /// the titles need.
        /// </summary>
        ReferenceLocation _location;
        int _blockCount; // count of blocks with differences

        /// <summary>
        /// A task item for a fake job, shown as a placeholder until the real job's task items are created.
        /// </summary>
        public JobItem(Model model, FakeJobSpec spec, CancellationToken cancel) : base(model)
        {
            // A placeholder gets fixed titles and no children.
            Title = new Sided<string>("Left Name", "Right Name");
        }

        public JobItem(Model model, WorkbookJobSpec spec, CancellationToken cancel) : base(model)
        {
            Title = spec.Workbook.Select(wb => wb.Name);
            Label = Title.Left + " vs. " + Title.Right;

            // Case-insensitive set of left sheet names that were matched by a right sheet. The
            // second loop uses it to find sheets that exist only on the left.
            var usedSheetNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // Sheet extra in left
            //Sheet extra in right
            _extraSheets = new Sided<GroupItem>();
            // The group gets DiffCount 1, but Compare attaches it only if it holds at least one
            // sheet.
            _extraSheets.Left = new GroupItem(this)
            {
                Label = "EXTRA in " + Title.Left,
                DisplayDiff = g => DiffCountString(g.Children.Count, "sheet"),
                DiffCount = 1
            };
            _extraSheets.Right = new GroupItem(this)
            {
                Label = "EXTRA in " + Title.Right,
                DisplayDiff = g => DiffCountString(g.Children.Count, "sheet"),
                DiffCount = 1
            };

            // Hidden group for sheet pairs where either side is not a Worksheet; such pairs are
            // listed but never compared.
            _charts = new GroupItem(this) { Label = "CHARTS (skipped)", DisplayDiff = g => DiffCountString(g.Children.Count, "sheet"), IsHidden = true };

            // The right workbook drives the pairing; each right sheet is looked up by name in the
            // left workbook.
            foreach (dynamic item in spec.Workbook.Right.Sheets)
            {
                cancel.ThrowIfCancellationRequested();
                dynamic sheetLeft = null;
                try
                {
                    // A missing name makes the indexer throw, so any failure here is treated as
                    // the sheet being absent.
                    sheetLeft = spec.Workbook.Left.Sheets[item.Name];
                }
                catch
                {
                    // Must assume it doesn't exist
                }

                if (sheetLeft == null)
                {
                    var extra = new GroupItem(_extraSheets.Right) { Label = item.Name, Sheet = new Sided<object>() { Right = item }, DiffCount = 1, DisplayDiff = g => "" };
                    _extraSheets.Right.Children.Add(extra);
                }
                else
                {
                    usedSheetNames.Add(sheetLeft.Name);
                    // If either side is not a Worksheet, the pair goes to the charts group instead
                    // of becoming a TaskItem.
                    if (!(sheetLeft is Worksheet) || !(item is Worksheet))
                    {
                        var chart = new GroupItem(_charts);
                        chart.Label = sheetLeft.Name;
                        chart.Sheet = new Sided<object>(sheetLeft, item);
                        chart.DisplayDiff = (c) => "";
                        _charts.Children.Add(chart);
                    }
                    else
                    {
                        var comp = new Sided<FastRange>((sheetLeft as Worksheet).SmartUsedRange(cancel), (item as Worksheet).SmartUsedRange(cancel));
                        // Both used ranges are stretched to a shared top-left corner. Example:
                        // left at (2,3) and right at (4,1) give minLoc (2,1). Each side then spans
                        // from (2,1) to its own right and bottom edge.
                        Point minLoc = new Point(Math.Min(comp.Left.Rectangle.X, comp.Right.Rectangle.X), Math.Min(comp.Left.Rectangle.Y, comp.Right.Rectangle.Y));
                        // Always use the same origin and size to make alignment simple
                        comp = comp.Select(r =>
                        {
                            // A side already at the shared corner is reused unchanged.
                            if (r.Rectangle.Location == minLoc) return r;
                            return new FastRange(Rectangle.FromLTRB(minLoc.X, minLoc.Y, r.Rectangle.Right, r.Rectangle.Bottom), r);
                        });
                        _children.Add(new TaskItem(this, comp));
                    }
                }
            }

            // Second pass: left sheets never matched by a right sheet become left-only extras.
            foreach (dynamic item in spec.Workbook.Left.Sheets)
            {
                if (!usedSheetNames.Contains(item.Name))
                {
                    var extra = new GroupItem(_extraSheets.Left) { Label = item.Name, Sheet = new Sided<object>() { Left = item }, DisplayDiff = g => "", DiffCount = 1 };
                    _extraSheets.Left.Children.Add(extra);
                }
            }
        }

        public JobItem(Model model, WorksheetJobSpec spec, CancellationToken cancel) : base(model)
        {
            // The left used range is computed once and paired with every right worksheet.
            var r1 = spec.LeftWorksheet.SmartUsedRange(cancel);
            Label = "Worksheets";
            var t = new Sided<string>()
            {
                Left = r1.Worksheet.Name,
                Right = string.Join(", ", spec.RightWorksheets.Select(w => w.Name))
            };
            // Workbook names come from the left sheet and the first right sheet. When they differ,
            // both titles are prefixed, giving for example "[Book1]Sheet1".
            var wjNames = new Sided<string>(spec.LeftWorksheet.Parent.Name, spec.RightWorksheets.First().Parent.Name);
            if (wjNames.Left != wjNames.Right)
            {
                foreach (var side in Sides.Both)
                {
                    t[side] = "[" + wjNames[side] + "]" + t[side];
                }
            }
            Title = t;

            foreach (var r in spec.RightWorksheets)
            {
                cancel.ThrowIfCancellationRequested();
                var comp = new Sided<FastRange>(r1, r.SmartUsedRange(cancel));
                Point minLoc = new Point(Math.Min(comp.Left.Rectangle.X, comp.Right.Rectangle.X), Math.Min(comp.Left.Rectangle.Y, comp.Right.Rectangle.Y));
                // Always use the same origin and size to make alignment simple
                comp = comp.Select(rr =>
                {
                    if (rr.Rectangle.Location == minLoc) return rr;
                    return new FastRange(Rectangle.FromLTRB(minLoc.X, minLoc.Y, rr.Rectangle.Right, rr.Rectangle.Bottom), rr);
                });
                _children.Add(new TaskItem(this, comp));
            }
        }

        public JobItem(Model model, RangeJobSpec spec, CancellationToken cancel) : base(model)
        {
            // Range jobs cannot be alignment-checked, so construction fails at once.
            if (model.CheckingAlignment)
            {
                throw new MessageException("Checking alignment of blocks of cells is not supported.");
            }
            _excelRange.Left = spec.LeftRange.ExcelRange;
            // The right side is the union of all right ranges; building it ignores the cancel
            // token.
            _excelRange.Right = spec.RightRanges.UnionRange(CancellationToken.None);

            // Sheets count as the same only when their workbook names also match. The result picks
            // SameSheet, SameWorkbook or Different.
            bool sameWorkbook = _excelRange.Left.Worksheet.Parent.Name == _excelRange.Right.Worksheet.Parent.Name;
            bool sameWorksheet = sameWorkbook && _excelRange.Left.Worksheet.Name == _excelRange.Right.Worksheet.Name;
            _location = sameWorksheet ? ReferenceLocation.SameSheet : sameWorkbook ? ReferenceLocation.SameWorkbook : ReferenceLocation.Different;
            // UpdateLabels needs _excelRange and _location, so it must run after both are set.
            UpdateLabels();
            Label = spec.IsSingleCell ? "Cells" : "Blocks of cells";

            foreach (var r in spec.RightRanges)
            {
                cancel.ThrowIfCancellationRequested();
                // Every right range is paired with the same left range.
                _children.Add(new TaskItem(this, new Sided<FastRange>(spec.LeftRange, r)));
            }
        }

        public override void UpdateLabels()
        {
            // Only range jobs rebuild their titles, so a change of reference style takes effect
            // there. Other jobs keep the titles set by their constructor.
            if (Model.JobType == JobType.Range)
            {
                Title = _excelRange.Select(rng => IxnoLor.ExcelRange.GetReference(rng, _location, Model.Options.ReferenceStyle).Formula);
            }
        }

        public override string DisplayCount { get { return BuildDisplayCount(""); } }
        public string ReportSummary { get { return BuildDisplayCount("difference"); } }

        /// <summary>
        /// itemName is empty for the tree and "difference" for the report. Single-cell range jobs
        /// leave out the block count. Other range jobs add "in N block(s)", and the other job types
        /// add "on N sheet(s)".
        /// </summary>
        string BuildDisplayCount(string itemName)
        {
            string r;
            if (Model.JobType == JobType.Range)
            {
                if (Model.Spec.IsSingleCell)
                {
                    r = TreeItem.DiffCountString(DiffCount, "", "", 0, "");
                }
                else
                {
                    r = TreeItem.DiffCountString(DiffCount, itemName, "in", _blockCount, "block");
                }
            }
            else
            {
                r = TreeItem.DiffCountString(DiffCount, itemName, "on", _blockCount, "sheet");
            }
            // A stopped run has not looked at everything, so its count is a lower bound.
            if (WasStopped) r = "At least " + r;
            return r;
        }

        /// <summary>
        /// Resets the totals, then checks each child in order. After each child, progress reports
        /// the running difference count. The progress maximum is set to twice the number of
        /// children.
        /// </summary>
        public void CheckAlignment(CancellationToken stop, CancellationToken cancel, IProgress<ProgressInfo> progress, ProgressInfo info)
        {
            _blockCount = 0;
            info.Status = ProgressStatus.CheckingAlignment;
            info.ItemsFound = 0;
            DiffCount = 0;
            WasStopped = false;
            info.Maximum = Children.Count * 2;
            progress.Report(info);
            foreach (var task in Children.Cast<TaskItem>())
            {
                task.CheckAlignment(stop, cancel, progress, info);
                // Here a block counts when its task found differences; Compare counts tasks that
                // ended with child nodes.
                if (task.DiffCount > 0) _blockCount++;
                DiffCount += task.DiffCount;
                info.ItemsFound = DiffCount;
                progress.Report(info);
                WasStopped |= task.WasStopped;
                cancel.ThrowIfCancellationRequested();
            }
            // A non-range job with exactly one task hides its own node.
            IsHidden = (Children.Count == 1) && (Model.JobType != JobType.Range);
        }

        public void Compare(CancellationToken stop, CancellationToken cancel, IProgress<ProgressInfo> progress, ProgressInfo info)
        {
            Sided<BlockReader> blockReaders = new Sided<BlockReader>();

            _blockCount = 0;
            DiffCount = 0;
            WasStopped = false;
            info.Status = Model.Options.Mode == CompareMode.Iterative ? ProgressStatus.Scanning : ProgressStatus.Comparing;

            info.Maximum = 0;
            info.Value = 0;
            foreach (var task in Children.Cast<TaskItem>())
            {
                // Sizes are equalised before the area is read, so the maximum is the total left
                // area of all tasks after resizing.
                task.EqualiseSizes();
                info.Maximum += task.FastRange.Left.Area;
            }
            info.ItemsFound = 0;
            progress.Report(info);
            // Only range jobs create BlockReaders, one per side over that side's union range.
            // Other jobs pass the readers with neither side set.
            if (Model.Spec is RangeJobSpec range)
            {
                foreach (var side in Sides.Both)
                {
                    blockReaders[side] = new BlockReader(range.UnionRange[side], Model.ReadOptions);
                }
            }
            foreach (TaskItem task in Children)
            {
                task.Compare(blockReaders, stop, cancel, progress, info);
                SetData(task);
                // Only tasks that ended with child nodes add their DiffCount and count as a block.
                if (task.Children.Count > 0)
                {
                    DiffCount += task.DiffCount;
                    _blockCount++;
                }
                WasStopped |= task.WasStopped;
                cancel.ThrowIfCancellationRequested();
            }
            // Extra-sheet groups are attached after the tasks, and only when they hold sheets.
            foreach (var side in Sides.Both)
            {
                if (_extraSheets[side] != null)
                {
                    if (_extraSheets[side].Children.Count > 0) _children.Add(_extraSheets[side]);
                }
            }

            if (_charts != null && _charts.Children.Count > 0) _children.Add(_charts);

			// For non-range jobs the node is hidden when its single child is visible.
			IsHidden = (Children.Count == 1 && !Children[0].IsHidden) && (Model.JobType != JobType.Range);

			// When every child reports an error, the first child's message is thrown. A job with
			// no children never throws here.
			if (Children.Count > 0 && Children.All(c => !String.IsNullOrEmpty(c.ErrorMessage)))
			{
				throw new MessageException(Children.First().ErrorMessage);
			}
		}
	}
}
