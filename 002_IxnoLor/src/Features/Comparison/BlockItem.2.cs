/*
 * Compares one pair of left and right ranges cell by cell and builds a child DiffItem for each
 * rectangle the scanner reports. Compare picks a cell test and an equality rule by comparison mode
 * and hands them to AreaScanner.Process over the left rectangle. Each result is mapped to the
 * right side by a fixed offset. Afterwards the child count goes into DiffCount, which UpdateLabels
 * uses to choose between = and ≠.
 */
using Lormevia.Common;
using System;
using System.Drawing;

namespace IxnoLor.Features.Comparison
{
    class BlockItem : TreeItem
    {
        public override Sided<string> Title => Parent.Title;

        public new TaskItem Parent => base.Parent as TaskItem;

        public new Sided<FastRange> FastRange
        {
            get => base.FastRange;
            set => base.FastRange = value;
        }

        public BlockItem(TaskItem parent, Sided<FastRange> fastRange) : base(parent)
        {
            FastRange = fastRange;
            // DiffCount starts at 1, so the first label, built before any comparison, shows ≠ when
            // the addresses differ.
            DiffCount = 1;
            UpdateLabels();
        }

        public override void UpdateLabels()
        {
            // A side with no Excel range shows the localized Ref error string instead of an
            // address.
            Label = FastRange.Left?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErrHelpers.AsString(CVErr.Ref, Model.Options.FormulaStyle.Locale);
            
            var rA = FastRange.Right?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErrHelpers.AsString(CVErr.Ref, Model.Options.FormulaStyle.Locale);
            // The right address is appended only when it differs from the left, so identical
            // positions show a single address.
            if (rA != Label) 
                Label += (DiffCount == 0 ? " = " : " ≠ ") + rA;
        }

        public void Compare(Sided<BlockReader> reader, ActionProgress<ProgressInfo> ps)
        {            
            Process(ps, skip =>
            {
                // Offset from the left to the right top-left corner. For example, left at (2,3)
                // and right at (5,3) give (3,0), so left cell (4,7) is paired with right cell
                // (7,7).
                var offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X, FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);

                Point prevP1 = Point.Empty;
                var p1Formula = default(Sided<string>);

                Func<Point, Sided<string>> cellFormula = p =>
                {
                    var formula = new Sided<string>()
                    {
                        Left = reader.Left.GetCell(p).FormulaR1C1,
                        Right = reader.Right.GetCell(p + offset).FormulaR1C1,
                    };
                    // Text not starting with = is a constant, so it is dropped and only formulas
                    // take part in the comparison.
                    if (!formula.Left.StartsWith("="))
                        formula.Left = null;
                    if (!formula.Right.StartsWith("="))
                        formula.Right = null;
                    return formula;
                };

                Func<Point, bool?> cellTest;
                Func<Point, Point, bool> cellEqual;

                bool cellEqualByFormula(Point p1, Point p2)
                {
                    var f = cellFormula(p2);
                    // p1's formulas are cached and reread only when p1 differs from the one in the
                    // previous call.
                    if (p1 != prevP1) 
                    {
                        p1Formula = cellFormula(p1);
                        prevP1 = p1;
                    }
                    return p1Formula == f;
                }

                // Two cells match when their values agree within ValueTolerance on the left sheet
                // and, at the offset positions, on the right sheet.
                bool cellEqualByValue(Point p1, Point p2) => ExcelValue.Equals(reader.Left.GetCell(p1).Value, reader.Left.GetCell(p2).Value, Model.Options.ValueTolerance) &&
                                                             ExcelValue.Equals(reader.Right.GetCell(p1 + offset).Value, reader.Right.GetCell(p2 + offset).Value, Model.Options.ValueTolerance);

                if (Model.Options.Mode == ComparisonOptions.ComparisonMode.Formulas)
                {
                    cellTest = p =>
                    {
                        var f = new Sided<string>(reader.Left.GetCell(p).FormulaR1C1, reader.Right.GetCell(p + offset).FormulaR1C1);
                        // With IgnoreInputs, only cells holding a formula on either side pass.
                        // Otherwise any non-empty cell passes, an empty cell in the block's first
                        // column is rejected, and other empty cells return null, leaving the
                        // choice to AreaScanner.
                        if (Model.Options.IgnoreInputs)
                            return f.Left.StartsWith("=") || f.Right.StartsWith("=");
                        if (f.Left != "" || f.Right != "")
                            return true;
                        if (p.X == FastRange.Left.Rectangle.X)
                            return false;
                        return null;
                    };
                    cellEqual = cellEqualByFormula;
                }
                else
                {
                    cellTest = p => reader.Left.GetCell(p).Value is object || reader.Right.GetCell(p + offset).Value is object;
                    cellEqual = cellEqualByValue;
                }

                int oldInfoDiffCount = ps.Info.ItemsFound;
                AreaScanner.Process(FastRange.Left.Rectangle,
                                    cellTest, cellEqual,
                                    r =>
                                    {
                                        ps.Cancel.ThrowIfCancellationRequested();
                                        var diff = new DiffItem(this, new Sided<FastRange>()
                                        {
                                            Left = new FastRange(r, FastRange.Left),
                                            Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right),
                                        }, reader);
                                        SetData(diff);
                                        _children.Add(diff);
                                        // Progress is reported every 50 children; with 120 items
                                        // found before this block, the 50th child sets ItemsFound
                                        // to 170.
                                        if (Children.Count % 50 == 0)
                                        {
                                            ps.Info.ItemsFound = oldInfoDiffCount + Children.Count;
                                            ps.Report();
                                        }
                                    },
                                    rowsProcessed =>
                                    {
                                        ps.Cancel.ThrowIfCancellationRequested();
                                        // Cancel aborts by exception, while the skip token only
                                        // ends the scan early and keeps the differences found so
                                        // far.
                                        return skip.IsCancellationRequested;
                                    });

                // When the scan was not stopped and produced exactly one difference, this block
                // item is hidden.
                if (_children.Count == 1 && !WasStopped)
                    IsHidden = true;
                DiffCount = _children.Count;
                _children.Sort(TreeItem.Compare);
            });
        }
    }
}
