/*
 * Models one row or column alignment gap between the left and right sheets of a comparison task as
 * a tree node. _beforeLine[s] is the line just below or right of side s's extra block, which spans
 * _beforeLine[s] - _extraLines[s] through _beforeLine[s] - 1, and 0 marks the side as deleted.
 * UpdatePosition turns these numbers into tracked FastRanges. UpdateLabels reads the ranges back
 * after sheet edits and pushes DiffCount changes up to ancestors. Align inserts the missing lines
 * on the shorter side, and ApplyDelta shifts every later gap of the same mode on that side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Lormevia.Common;
using PropStore = Lormevia.Common.PropStore;

namespace IxnoLor.Features.Comparison
{
    class AlignmentDiff : TreeItem
    {
        /// <summary>
        /// Chooses whether every line number below is a row or a column.
        /// </summary>
        Alignment _mode;

        /// <summary>
        /// The side holding more extra lines, or null when both sides hold the same count.
        /// </summary>
        public Side? ExtraSide => _extraLines.Left > _extraLines.Right ? Side.Left : _extraLines.Left < _extraLines.Right ? Side.Right : (Side?)null;

        Sided<int> _beforeLine;
        public Sided<int> BeforeLine => _beforeLine;

        Sided<int> _extraLines;

        Sided<string> _label;

        public TaskItem Task { get; }
        public Sided<int> ExtraLines => _extraLines;

        public override Sided<string> Title => Parent.Title;
        public override string DisplayCount => DiffCount.ToString("N0");
        public override Sided<string> DisplayData => _label;

        /// <summary>
        /// Builds the tracked ranges and labels at once, so both exist before the item is shown.
        /// </summary>
        public AlignmentDiff(TreeItem parent, int index, TaskItem task, Alignment mode, Sided<int> beforeLine, Sided<int> extraLines) : base(parent, index)
        {
            _mode = mode;
            Task = task;
            _beforeLine = beforeLine;
            _extraLines = extraLines;
            UpdatePosition();
        }

        public void UpdatePosition()
        {
            // With no extra lines, the range is a single cell at the boundary line, taking its
            // other coordinate from the task's range. With extra lines, it covers those whole rows
            // or columns. For example, Rows mode with beforeLine 10 and extra 3 gives Y = 7 and
            // Height = 3.
            FastRange = new Sided<FastRange>(s =>
            {
                var r = Task.FastRange[s];
                var newPlace = _mode == Alignment.Rows
                    ? new Rectangle(r.Rectangle.X, _beforeLine[s], 1, 1)
                    : new Rectangle(_beforeLine[s], r.Rectangle.Y, 1, 1);
                if (_extraLines[s] > 0)
                {
                    newPlace = _mode == Alignment.Rows
                        ? new Rectangle(1, newPlace.Y - _extraLines[s], Task.SheetContext[s].SheetSize.Width, _extraLines[s])
                        : new Rectangle(newPlace.X - _extraLines[s], 1, _extraLines[s], Task.SheetContext[s].SheetSize.Height);
                }
                // Returns the existing range when its rectangle is unchanged, so a range already
                // tracking the sheet is not replaced.
                if (FastRange[s] != null && FastRange[s].Rectangle == newPlace)
                {
                    return FastRange[s];
                }
                return new FastRange(newPlace, r);
            });
            UpdateLabelsPrivate();
        }

        public override void UpdateLabels()
        {
            // Reads the positions of the tracked ranges, which may have moved after edits in the
            // sheet, and turns them back into line numbers before the labels are rebuilt.
            UpdatePositionPrivate(FastRange.Select(f => f?.Rectangle ?? Rectangle.Empty));
            var oldDiffCount = DiffCount;
            UpdateLabelsPrivate();
            // Ancestors hold sums of their children's counts, so only the change is added to each
            // of them.
            if (DiffCount != oldDiffCount)
            {
                foreach (var n in TreeHelpers.ThisAndUp(Parent))
                {
                    n.DiffCount += DiffCount - oldDiffCount;
                }
            }
        }

        void UpdatePositionPrivate(Sided<Rectangle> newPlace)
        {
            foreach (var s in Sides.Both)
            {
                if (newPlace[s].IsEmpty)
                {
                    // An empty rectangle means the tracked cells were deleted, and 0 marks that
                    // side as gone.
                    _beforeLine[s] = 0;
                }
                else if (_mode == Alignment.Rows)
                {
                    if (_extraLines[s] > 0)
                    {
                        _extraLines[s] = newPlace[s].Height;
                        // Bottom is Y + Height, so for rows 7 to 9 it gives 10, the line just
                        // below the block, which matches how UpdatePosition built the range.
                        _beforeLine[s] = newPlace[s].Bottom;
                    }
                    else
                    {
                        _beforeLine[s] = newPlace[s].Top;
                    }
                }
                else if (_mode == Alignment.Columns)
                {
                    if (_extraLines[s] > 0)
                    {
                        _extraLines[s] = newPlace[s].Width;
                        _beforeLine[s] = newPlace[s].Right;
                    }
                    else
                    {
                        _beforeLine[s] = newPlace[s].Left;
                    }
                }
            }
        }

        void UpdateLabelsPrivate()
        {
            // A gap that has lost either side counts as no difference. Otherwise the count is the
            // difference in extra lines, for example 3 against 1 gives 2.
            DiffCount = _beforeLine.Left == 0 || _beforeLine.Right == 0 ? 0 : Math.Abs(_extraLines.Left - _extraLines.Right);

            foreach (Side s in Sides.Both)
            {
                // This also catches a deleted side, where beforeLine is 0 and extra is 0.
                if (_beforeLine[s] - _extraLines[s] <= 0)
                {
                    _label[s] = "<deleted cells>";
                }
                else if (_mode == Alignment.Rows)
                {
                    if (_extraLines[s] > 0)
                    {
                        _label[s] = Lormevia.Common.ExcelRange.EntireRowAddress(Model.Options.FormulaStyle, _beforeLine[s] - _extraLines[s], _beforeLine[s] - 1);
                    }
                    else if (_extraLines[Sides.Opposite(s)] > 0)
                    {
                        // The row label adds the locale's row letter only in R1C1 style; in A1
                        // style it is the bare row number.
                        var la = $"{(Model.Options.FormulaStyle.IsR1C1 ? Model.Options.FormulaStyle.Locale[LocalePart.RowLetter] : "")}" +
                            $"{_beforeLine[s].ToString(Model.Options.FormulaStyle.Locale.Culture)}";
                        _label[s] = $"<missing {DiffCount} row{(DiffCount == 1 ? "" : "s")} above {la}>";
                    }
                    else
                    {
                        _label[s] = "";
                    }
                }
                else if (_mode == Alignment.Columns)
                {
                    if (_extraLines[s] > 0)
                    {
                        _label[s] = Lormevia.Common.ExcelRange.EntireColumnAddress(Model.Options.FormulaStyle, _beforeLine[s] - _extraLines[s], _beforeLine[s] - 1);
                    }
                    else if (_extraLines[Sides.Opposite(s)] > 0)
                    {
                        var la = !Model.Options.FormulaStyle.IsR1C1 ? Lormevia.Common.ExcelRange.ColumnNumberToName(_beforeLine[s]) :
                            $"{Model.Options.FormulaStyle.Locale[LocalePart.ColumnLetter]}" +
                            $"{_beforeLine[s].ToString(Model.Options.FormulaStyle.Locale.Culture)}";
                        _label[s] = $"<missing {DiffCount} column{(DiffCount == 1 ? "" : "s")} before {la}>";
                    }
                    else
                    {
                        _label[s] = "";
                    }
                }
            }

            // A one-sided gap shows only the extra side's label, with an arrow pointing toward the
            // other side. The arrow follows on-screen placement, which is flipped when the sides
            // are swapped.
            if (ExtraSide is Side extra && _extraLines[Sides.Opposite(extra)] == 0)
            {
                Side s = Model.SidesSwapped ? Sides.Opposite(extra) : extra;
                Label = $"{(s == Side.Right ? "←" : "")} {_label[extra]} {(s == Side.Left ? "→" : "")}";
            }
            else if (_label.Left != "" && _label.Right != "")
            {
#pragma warning disable format
                Label = $"{_label.Left} {(_extraLines.Left == _extraLines.Right ? "=": "≠")} {_label.Right}";
#pragma warning restore format
            }
        }

        public void Align(HashSet<TreeItem> dirty, out UndoSingleItem undo)
        {
            undo = null;

            var delta = Math.Abs(_extraLines.Left - _extraLines.Right);
            // Equal counts mean nothing needs inserting; the same holds when the short side has
            // been deleted.
            if (delta == 0) return;

            // Lines are inserted on the side with fewer extra lines, at its boundary line.
            var s = _extraLines.Left > _extraLines.Right ? Side.Right : Side.Left;
            if (_beforeLine[s] == 0) return;

            FastRange insertedRange = _mode == Alignment.Rows
                ? new FastRange(new Rectangle(1, _beforeLine[s], Task.SheetContext[s].SheetSize.Width, delta), Task.FastRange[s])
                : new FastRange(new Rectangle(_beforeLine[s], 1, delta, Task.SheetContext[s].SheetSize.Height), Task.FastRange[s]);
            insertedRange.ExcelRangeOrThrow.Insert(_mode == Alignment.Rows ? Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown : Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight, Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
            // Unlinks the inserted range before ApplyDelta shifts the line numbers.
            insertedRange.UnlinkFromExcel();

            // For example, left extra 3 against right extra 1 with right beforeLine 20 inserts
            // rows 20 and 21. Later right-side gaps then move down by 2, this item becomes right
            // extra 3 and beforeLine 22, and each ancestor's count drops by 2.
            ApplyDelta(s, delta, dirty);
            undo = new UndoAlignmentDiff(this, s, delta);

            Microsoft.Office.Interop.Excel.Range r = insertedRange.ExcelRangeOrThrow;
            r.Style = GetAlignmentStyle((Microsoft.Office.Interop.Excel.Workbook)insertedRange.Worksheet.Parent);

            var source = Task.SheetContext[Sides.Opposite(s)];
            // Copies the row height or column width from the opposite side's tracked range onto
            // the new lines, if that value can be read.
            var store = new PropStore.RangeSinglePropStore(source, _mode == Alignment.Rows ? (PropStore.RangeProp)new PropStore.RowHeightProp(false) : new PropStore.ColumnWidthProp(false));
            var prev = FastRange[Sides.Opposite(s)];
            if (prev != null && store.TryToStore(prev, default))
            {
                store.Apply(insertedRange, default);
            }
        }

        /// <summary>
        /// Adds d lines to side s of this gap and moves other gaps of the same mode under the task
        /// whose boundary on that side is at or after this one's. Every changed item is collected
        /// in dirty.
        /// </summary>
        public void ApplyDelta(Side s, int d, HashSet<TreeItem> dirty)
        {
            if (_beforeLine[s] == 0) return;

            // The comparison uses this item's boundary before it is moved, so gaps at the same
            // line also shift.
            foreach (var i in TreeHelpers.VerticalSearch(Task, (TreeItem i) => i is AlignmentDiff diff && diff != this && diff._mode == _mode && _beforeLine[s] <= diff._beforeLine[s]).Cast<AlignmentDiff>())
            {
                i._beforeLine[s] += d;
                dirty.Add(i);
            }

            if (s == Side.Left && Model.JobType != JobType.Workbook && Model.Job.Children.Count > 1)
            {
                Model.Invalidated = true;
            }

            // Both numbers grow together, so the block start, beforeLine minus extra, stays where
            // it was.
            _extraLines[s] += d;
            _beforeLine[s] += d;
            dirty.Add(this);
            foreach (var n in TreeHelpers.ThisAndUp(Parent))
            {
                n.DiffCount -= d;
                dirty.Add(n);
            }
        }

        /// <summary>
        /// Finds the named style in the workbook or adds it.
        /// </summary>
        static Microsoft.Office.Interop.Excel.Style GetAlignmentStyle(Microsoft.Office.Interop.Excel.Workbook wkb)
        {
            var styleName = Manager.AlignmentStyleName;
            Microsoft.Office.Interop.Excel.Style st = ExcelBook.GetStyle(wkb, styleName);
            if (st == null)
            {
                st = wkb.Styles.Add(styleName);
                try
                {
                    // With every Include flag off, the style does not define alignment, borders,
                    // font, number format, protection or patterns. Any exception while setting
                    // these flags is swallowed, so the added style is still returned.
                    st.IncludeAlignment = false;
                    st.IncludeBorder = false;
                    st.IncludeFont = false;
                    st.IncludeNumber = false;
                    st.IncludeProtection = false;
                    st.IncludePatterns = false;
                }
                catch
                {

                }
            }
            return st;
        }
    }
}
