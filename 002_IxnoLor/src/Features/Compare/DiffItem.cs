/*
 * Holds one difference inside a block and captures what each side contains when it is built. In
 * formula mode it stores the top-left cell's A1 and R1C1 formulas per side. In value mode it
 * stores the top-left values, with Excel errors turned into their text. It then labels itself from
 * both ranges.
 */
using Lormevia.Common;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoLor.Features.Compare
{
	internal class DiffItem : TreeItem
	{
		public new BlockItem Parent => base.Parent as BlockItem;
		public int ReportRow { get; set; }
		public override Sided<string> Title => Parent.Title;

		public override string DisplayCount
		{
			get
			{
				// A count of 1 appears only when the parent block is hidden and the spec is not a
				// single cell. Otherwise the count is blank.
				if (!Parent.IsHidden || Model.Spec.IsSingleCell)
					return "";
				return "1";
			}
		}

		public DiffItem(BlockItem parent, Sided<FastRange> fastRange, Sided<BlockReader> reader)
			: base(parent)
		{
			if (Model.Options.Mode == CompareMode.Formulas)
			{
				var formulaA1 = new Sided<string>();
				var formulaR1C1 = new Sided<string>();
				foreach (Side s in Sides.Both)
				{
					// A multi-cell input range whose cells differ from its top-left cell shows
					// <inputs> instead of a single cell's text. A range that starts with a formula
					// is not checked.
					formulaA1[s] = reader[s].GetCell(fastRange[s].Rectangle.Location).FormulaA1;
					formulaR1C1[s] = reader[s].GetCell(fastRange[s].Rectangle.Location).FormulaR1C1;

					// Check if anything in the range is different
					if (!formulaR1C1[s].StartsWith("=") && fastRange[s].Area > 1)
						foreach (var c in fastRange[s].Cells(CellContentOptions.Nothing, false))
							if (c.Offset != Size.Empty && reader[s].GetCell(fastRange[s].Rectangle.Location + c.Offset).FormulaR1C1 != formulaR1C1[s])
							{
								formulaR1C1[s] = "<inputs>";
								formulaA1[s] = "<inputs>";
								break;
							}
				}
				// Set the formula
				SetFormula(formulaR1C1, formulaA1);
			}
			else
			{
				var valuesE = new Sided<object>();
				foreach (var s in Sides.Both)
				{
					var val = reader[s].GetCell(fastRange[s].Rectangle.Location).Value;
					if (ExcelValue.IsError(val))
						val = ExcelValue.AsCVError(val).AsString();
					valuesE[s] = val;
				}
				// Set the values
				SetValue(valuesE, new Sided<bool>(true, true));
			}
			this.FastRange = fastRange;
			DiffCount = 1;
			UpdateLabels();
		}

		public override void UpdateLabels()
		{
			// For example, left A1 and right C1 give "A1 ≠ C1", and identical references give just
			// "A1". A side without a range shows the reference-error text.
			Label = FastRange.Left?.ExcelRange?.GetReference(ReferenceLocation.Local, Model.Options.ReferenceStyle).Formula ?? CVErr.ErrRef.AsString();
			var right = FastRange.Right?.ExcelRange?.GetReference(ReferenceLocation.Local, Model.Options.ReferenceStyle).Formula ?? CVErr.ErrRef.AsString();
			if (right != Label)
				Label += " ≠ " + right;
		}
	}
}
