/*
 * Compares one block of cells between the left and right sides of a comparison and records each
 * differing sub-area as a DiffItem child. AreaScanner walks the left rectangle, and the delegates
 * built here map each point to the right side through a fixed offset. A hard cancellation aborts
 * the scan, while the skip token only stops this block. It also holds the undo step for an
 * alignment insert.
 */
using System;
using System.Threading;
using WinForms = System.Windows.Forms;

using Lormevia.Common;
using System.Drawing;
using Lormevia.Controls;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;

namespace IxnoLor.Features.Comparison
{
	#region BlockItem

	internal class BlockItem : TreeItem
	{
		/// <summary>
		/// The block shows its parent task's title.
		/// </summary>
		public override Sided<string> Title => Parent.Title;

		/// <summary>
		/// The as-cast gives null when the base parent is not a TaskItem.
		/// </summary>
		public new TaskItem Parent => base.Parent as TaskItem;

		public new Sided<FastRange> FastRange
		{
			get => base.FastRange;
			set => base.FastRange = value;
		}

		public BlockItem(TaskItem parent, int index, Sided<FastRange> fastRange)
			: base(parent, index)
		{
			FastRange = fastRange;
			// Starting at 1 makes the label show "≠" before Compare has run.
			DiffCount = 1;

			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			// With swapped sides, the right address leads the label.
			var side = Model.SidesSwapped ? Side.Right : Side.Left;
			// When there is no range, the locale's reference-error text stands in for the address.
			Label = FastRange[side]?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErr.Ref.AsString(Model.Options.FormulaStyle.Locale);

			var oppositeSide = Sides.Opposite(side);
			var oppositeAddress = FastRange[oppositeSide]?.ExcelRange?.GetAddress(Model.Options.FormulaStyle) ?? CVErr.Ref.AsString(Model.Options.FormulaStyle.Locale);

			// Example: left A1:B2 and right C1:D2 with DiffCount 0 give "A1:B2 = C1:D2"; identical
			// addresses show just one address.
			if (oppositeAddress != Label)
				Label = Label + (DiffCount == 0 ? " = " : " ≠ ") + oppositeAddress;
		}

		public void Compare(Sided<BlockReader> reader, ActionProgress<ProgressInfo> ps)
		{
			Process(ps, skip =>
			{
				// Example: left rectangle at (2,3) and right at (5,3) give offset (3,0), so left
				// point (4,7) is read at right (7,7).
				var offset = new Size(FastRange.Right.Rectangle.X - FastRange.Left.Rectangle.X, FastRange.Right.Rectangle.Y - FastRange.Left.Rectangle.Y);

				// Non-formula text turns into null, so two constant cells compare as equal
				// formulas.
				Sided<string> Formulas(Point p) =>
					new Sided<string>()
					{
                        Left = reader.Left.GetCell(p).FormulaR1C1,
                        Right = reader.Right.GetCell(p + offset).FormulaR1C1
					}
						.Transform(t => t.StartsWith("=") ? t : null);

				// Since we are using AreaScanner, let's cache formulas so that we don't have to
				// repeat GetValue for left (until it changes)
				var prevP1 = Point.Empty;
				var p1Formula = default(Sided<string>);
				var oldInfoDiffCount = ps.Info.ItemsFound;

				// The scanner asks about the same p1 many times in a row, so its formulas are read
				// again only when p1 changes.
				bool FormulasEqual(Point p1, Point p2)
				{
					var p2Formula = Formulas(p2);
					if (p1 != prevP1)
					{
						p1Formula = Formulas(p1);
						prevP1 = p1;
					}
					return p1Formula == p2Formula;
				}

				// Checks that p1 and p2 hold equal values within the left side and within the
				// right side, within the tolerance.
				bool ValuesEqual(Point p1, Point p2) =>
					ExcelValue.Equals(reader.Left.GetCell(p1).Value, reader.Left.GetCell(p2).Value, Model.Options.ValueTolerance) &&
					ExcelValue.Equals(reader.Right.GetCell(p1 + offset).Value, reader.Right.GetCell(p2 + offset).Value, Model.Options.ValueTolerance);

				// When to stop scanning the area
				bool Stop(int rowsProcessed)
				{
					// Hard cancellation throws; a skip request only ends this block's scan by
					// returning true.
					ps.Cancel.ThrowIfCancellationRequested();
					return skip.IsCancellationRequested;
				}

				// What to do when the areas are scanned
				void Report(Rectangle r)
				{
					ps.Cancel.ThrowIfCancellationRequested();

					var diff = new DiffItem(this, _children.Count,
						new Sided<FastRange>()
						{
							Left = new FastRange(r, FastRange.Left),
							Right = new FastRange(new Rectangle(r.Location + offset, r.Size), FastRange.Right)
						},
                        reader);
					// Each reported diff's data is merged into the block's.
					Data = diff.Data;
					_children.Add(diff);

					// Progress is pushed once every 50 diffs.
					if (Children.Count % 50 == 0)
					{
						ps.Info.ItemsFound = oldInfoDiffCount + Children.Count;
						ps.Report();
					}
				}

				// Scan
				Func<Point, bool?> cellDifferent;
				Func<Point, Point, bool> areaSame;

				if (Model.Options.Mode == CompareMode.Formulas)
				{
					// With IgnoreInputs only formulas count. Otherwise any content counts; an
					// empty pair gives false in the block's first column and null elsewhere.
					cellDifferent = p =>
					{
						var pair = new Sided<string>(
                            reader.Left.GetCell(p).FormulaR1C1,
                            reader.Right.GetCell(p + offset).FormulaR1C1);
						if (Model.Options.IgnoreInputs)
							return pair.Left.StartsWith("=") || pair.Right.StartsWith("=");

						if (pair.Left != "" || pair.Right != "")
							return true;
						if (p.X == FastRange.Left.Rectangle.X)
							return false;

						return null;
					};
					areaSame = FormulasEqual;
				}
				else
				{
					// In value mode a cell counts when either side holds a value.
					cellDifferent = p => reader.Left.GetCell(p).Value != null || reader.Right.GetCell(p + offset).Value != null;
					areaSame = ValuesEqual;
				}

				AreaScanner.Process(FastRange.Left.Rectangle,
					cellDifferent,
					areaSame,
					Report,
					Stop);

				// If there is only one child, hide the BlockItem.
				if (_children.Count == 1 && !WasStopped)
					IsHidden = true;

				// DiffCount is taken after the scan and feeds the "=" or "≠" in the label.
				DiffCount = _children.Count;
				_children.Sort(TreeItem.Compare);
			});
		}
	}

	#endregion BlockItem

	#region UndoAlignmentDiff

	internal partial class UndoAlignmentDiff : UndoSingleItem
	{
		/// <summary>
		/// Records which side was given an inserted range and the size of the shift it caused.
		/// </summary>
		public UndoAlignmentDiff(AlignmentDiff diff, Side side, int delta)
			: base(diff)
		{
			this._side = side;
			this._delta = delta;
		}

		/// <summary>
		/// The inserted range is captured before Run, which deletes it.
		/// </summary>
		public override void PrepareToRun() => _insertedRange = (Item as AlignmentDiff)?.ExcelRange[_side];

		public override void Run(HashSet<TreeItem> dirty, CancellationToken ct)
		{
			// Run acts only on a range that is still valid. It deletes the range, applies the
			// opposite delta and clears the field so a second Run does nothing.
			if (_insertedRange.IsValid())
			{
				_insertedRange.Delete(Type.Missing);
				(Item as AlignmentDiff)?.ApplyDelta(_side, -_delta, dirty);
				_insertedRange = null;
			}
		}
	}

	#endregion UndoAlignmentDiff
}
