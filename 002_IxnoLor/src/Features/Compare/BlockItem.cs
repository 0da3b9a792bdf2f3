/*
 * Represents one differing block found by a task and splits it into cell-level diffs. Compare runs
 * inside Process and picks a cell test and a run test for the current mode. It hands both to
 * Scanner.ProcessArea over the left rectangle. Each rectangle passed back becomes a DiffItem whose
 * right range is the same rectangle shifted by the left-to-right offset. Both readers are indexed
 * with left coordinates, and the right one has the offset added.
 */
using Lormevia.Common;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace IxnoLor.Features.Compare
{
	internal class BlockItem : TreeItem
	{
		public override Sided<string> Title => Parent.Title;

		public new TaskItem Parent => base.Parent as TaskItem;

		public BlockItem(TaskItem parent, Sided<FastRange> fastRange)
			: base(parent)
		{
			FastRange = fastRange;
			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			Label = FastRange.Left?.ExcelRange?.GetReference(ReferenceLocation.Local, Model.Options.ReferenceStyle).Formula ?? CVErr.ErrRef.AsString();
			var right = FastRange.Right?.ExcelRange?.GetReference(ReferenceLocation.Local, Model.Options.ReferenceStyle).Formula ?? CVErr.ErrRef.AsString();
			if (right != Label)
				Label += " ≠ " + right;
		}

		public void Compare(Sided<BlockReader> reader, CancellationToken stop, CancellationToken cancel, IProgress<ProgressInfo> progress, ProgressInfo info)
		{
			Process(stop, info, skip =>
			{
				// The offset maps a left cell to its right counterpart. For example, a left range
				// at (2,5) and a right range at (4,5) give (2,0).
				Size offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X, FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);

				// This is the cache for extendRun: the last p1 and its formulas. Repeated calls
				// with the same p1 then read its cells only once.
				Point prevP1 = Point.Empty;
				Sided<string> p1Formula = default;
				Func<Point, bool?> formulaDifferent;
				Func<Point, Point, bool> extendRun;
				if (Model.Options.Mode == CompareMode.Formulas)
				{
					Func<Point, Sided<string>> getFormula = p =>
					{
						var r = new Sided<string>(reader.Left.GetCell(p).FormulaR1C1, reader.Right.GetCell(p + offset).FormulaR1C1);
						// Non-formula contents become null, so two input cells compare equal
						// whatever their values.
						if (!r.Left.StartsWith("="))
							r.Left = null;
						if (!r.Right.StartsWith("="))
							r.Right = null;
						return r;
					};
					// With IgnoreInputs, a cell counts when either side holds a formula. Otherwise
					// any non-empty side counts. An empty pair gives null, except in the block's
					// first column, where it gives false.
					formulaDifferent = p =>
					{
						var formula = new Sided<string>(reader.Left.GetCell(p).FormulaR1C1, reader.Right.GetCell(p + offset).FormulaR1C1);
						if (Model.Options.IgnoreInputs)
							return formula.Left.StartsWith("=") || formula.Right.StartsWith("=");
						else if (formula.Left != "" || formula.Right != "")
							return true;
						else if (p.X != FastRange.Left.Rectangle.X)
							return null;
						return false;
					};
					extendRun = (p1, p2) =>
					{
						var formula2 = getFormula(p2);
						if (p1 != prevP1)
						{
							p1Formula = getFormula(p1);
							prevP1 = p1;
						}
						return p1Formula == formula2;
					};
				}
				else
				{
					formulaDifferent = p => reader.Left.GetCell(p).Value != null || reader.Right.GetCell(p + offset).Value != null;
					// A run is extended only when p2 equals p1 within ValueTolerance on each side
					// separately. The left side is not compared with the right here.
					extendRun = (p1, p2) => ExcelValue.Equals(reader.Left.GetCell(p1).Value, reader.Left.GetCell(p2).Value, Model.Options.ValueTolerance) &&
						ExcelValue.Equals(reader.Right.GetCell(p1 + offset).Value, reader.Right.GetCell(p2 + offset).Value, Model.Options.ValueTolerance);
				}

				int oldInfoDiffCount = info.ItemsFound;
				Scanner.ProcessArea(FastRange.Left.Rectangle,
					formulaDifferent,
					extendRun,
					r =>
					{
						cancel.ThrowIfCancellationRequested();
						var x = new DiffItem(this, new Sided<FastRange> { Left = new FastRange(r, FastRange.Left), Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right) }, reader);
						SetData(x);
						_children.Add(x);

						// Progress is reported every 50 children, added to the count found before
						// this block started.
						if (Children.Count % 50 == 0)
						{
							info.ItemsFound = oldInfoDiffCount + Children.Count;
							progress.Report(info);
						}
					},
					rowsProcessed =>
					{
						cancel.ThrowIfCancellationRequested();
						return skip.IsCancellationRequested;
					});

				// A block that yielded exactly one diff and was not stopped is hidden.
				// DiffItem.DisplayCount then shows 1 for that diff.
				if (_children.Count == 1 && !WasStopped)
					IsHidden = true;

				DiffCount = _children.Count;
				_children.Sort(Compare);
			});
		}
	}
}
