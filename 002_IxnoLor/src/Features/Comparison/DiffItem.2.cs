/*
 * Represents one differing cell, or a cell range read as one, under a BlockItem in the comparison
 * tree. The constructor reads the formulas or values of both sides, sets DiffCount to 1 and builds
 * the address label. UpdateFormula later re-reads one side and works out whether the sides still
 * differ. It then adds the change in DiffCount to every ancestor before asking the parent to
 * rebuild its formula.
 */
using Lormevia.Common;
using System;
using System.Drawing;

namespace IxnoLor.Features.Comparison
{
	internal class DiffItem : TreeItem
	{
		public new BlockItem Parent => base.Parent as BlockItem;
		public override Sided<string> Title => Parent.Title;
		/// <summary>
		/// A nonzero count shows as an empty string unless the parent is hidden and the spec is not
		/// a single cell. A zero count, or a hidden parent of a multi-cell spec, shows the number.
		/// </summary>
		public override string DisplayCount
		{
			get
			{
				if (!Parent.IsHidden || Model.Spec.IsSingleCell)
				{
					if (DiffCount != 0)
					{
						return "";
					}
				}
				return DiffCount.ToString();
			}
		}

		/// <summary>
		/// Reads side s from the range's top-left cell. If that cell's R1C1 text doesn't start with
		/// "=" and the range has more than one cell, every other cell is compared by R1C1 text. The
		/// first mismatch replaces both texts with DifferentInputsLabel and marks the formula as
		/// absent. Example: a two-cell range holding 5 and 6 ends as DifferentInputsLabel with
		/// formulaExists false.
		/// </summary>
		private void ReadFormulas(BlockReader reader, FastRange fastRange, Side s,
			ref Sided<string> formulaA1, ref Sided<string> formulaR1C1, ref Sided<bool> formulaExists)
		{
			FastRangeCell cell = reader.GetCell(fastRange.Rectangle.Location);
			formulaA1[s] = cell.FormulaA1;
			formulaR1C1[s] = cell.FormulaR1C1;
			formulaExists[s] = true;
			if (!formulaR1C1[s].StartsWith("=") && fastRange.Area > 1)
			{
				foreach (FastRangeCell otherCell in fastRange.Cells())
				{
					// The top-left cell has a zero offset and was already read.
					if (otherCell.Offset != Size.Empty)
					{
						if (reader.GetCell(fastRange.Rectangle.Location + otherCell.Offset).FormulaR1C1 != formulaR1C1[s])
						{
							formulaR1C1[s] = Model.DifferentInputsLabel;
							formulaA1[s] = Model.DifferentInputsLabel;
							formulaExists[s] = false;
							break;
						}
					}
				}
			}
		}

		public DiffItem(BlockItem parent, Sided<FastRange> fastRange, Sided<BlockReader> reader) : base(parent)
		{
			// Formula mode stores A1 and R1C1 texts for both sides. Value mode stores cell values
			// instead, with Excel error values turned into their text in the formula style's
			// locale.
			if (Model.Options.Mode == CompareMode.Formulae)
			{
				Sided<string> formulaA1 = default;
				Sided<string> formulaR1C1 = default;
				Sided<bool> formulaExists = default;
				foreach (Side s in Sides.Both)
				{
					ReadFormulas(reader[s], fastRange[s], s, ref formulaA1, ref formulaR1C1, ref formulaExists);
				}
				SetFormula(formulaR1C1, formulaA1, formulaExists);
			}
			else
			{
				Sided<object> values = default;
				foreach (Side s in Sides.Both)
				{
					object value = reader[s].GetCell(fastRange[s].Rectangle.Location).Value;
					if (ExcelValue.IsError(value))
					{
						value = ExcelValue.AsCVError(value).AsString(Model.Options.FormulaStyle.Locale);
					}
					values[s] = value;
				}
				SetValue(values, new Sided<bool>(true, true));
			}
			FastRange = new Sided<FastRange>(fastRange.Left, fastRange.Right);
			// A new item counts as one difference; UpdateFormula later moves this between 0 and 1.
			DiffCount = 1;
			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			// If a side has no range or Excel range, it shows as the Ref error text. The right
			// address is appended only when it differs from the left. It is joined by "=" at zero
			// differences and "≠" otherwise, e.g. "A1 ≠ B1".
			Label = FastRange.Left?.ExcelRange?.GetAddress(Model.Options.FormulaStyle, false) ??
				CVErr.Ref.AsString(Model.Options.FormulaStyle.Locale);
			string secondLine = FastRange.Right?.ExcelRange?.GetAddress(Model.Options.FormulaStyle, false) ??
				CVErr.Ref.AsString(Model.Options.FormulaStyle.Locale);
			if (secondLine != Label)
			{
				Label += (DiffCount == 0 ? " = " : " ≠ ") + secondLine;
			}
		}
		public override void UpdateFormula(Side s, BlockReader reader)
		{
			if (FastRange[s] == null)
			{
				return;
			}
			// Starts from the stored texts, so only side s is replaced and the other side keeps
			// its current reading.
			Sided<string> formulaA1 = FormulaA1, formulaR1C1 = FormulaR1C1;
			Sided<bool> formulaExists = FormulaExists;
			ReadFormulas(reader, FastRange[s], s, ref formulaA1, ref formulaR1C1, ref formulaExists);

			_isSet = false;
			SetFormula(formulaR1C1, formulaA1, formulaExists);
			Sided<string> displayFormulae = (Model.Options.ComparisonStyle == Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)
				? formulaA1 : formulaR1C1;
			// The new state is 0 when the texts shown in the comparison style match and both sides
			// hold formulas, else 1; offset is the change from the current count. Example: a cell
			// counted as 1 that now matches gives -1, which is added to this item and to each
			// ancestor.
			int offset = ((displayFormulae.Left == displayFormulae.Right && formulaExists.Left && formulaExists.Right) ? 0 : 1) - DiffCount;
			if (offset != 0)
			{
				foreach (TreeItem ti in TreeHelpers.ThisAndUp(this))
				{
					ti.DiffCount += offset;
					// Only block and diff items rebuild their labels here.
					if (ti is BlockItem || ti is DiffItem)
					{
						ti.UpdateLabels();
					}
				}
			}
			// Runs after the counts change, so the parent rebuilds its formula from its children's
			// current state.
			Parent.ResetFormulaFromChildren();
		}
	}
}
