/*
 * Tree nodes for the precedents/dependents explorer: a root node for the launching selection and
 * one node per range that was found. Each constructor registers highlight areas coloured by the
 * node's role, then builds its display text relative to the root worksheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using WinForms = System.Windows.Forms;

using Lormevia.Common;
using Lormevia.Controls;

namespace IxnoLor.Features.Formulas.Dependents
{
	#region Model

	internal partial class Model : TreeModel<TreeItem>
	{
		#region SelectionRoot

		private class SelectionRoot : RootItem
		{
			public SelectionRoot(Model model, Excel.Range selection, FastRangeStore selectionStore)
				: base(model)
			{
				Range = selection;
				// The root serves as its own references node and is marked as the source.
				_references = this;
				IsSource = true;

				// Each stored selection range is highlighted in the root colour.
				HighlightAreas.AddRange(selectionStore.Select(r => new ColoredRange(r, new ExcelColor(ExplorerOptions.HighlightColorRoot, false, true))));
				UpdateDisplay();
			}

			public override void UpdateDisplay() =>
				Display = Range.GetAddress(_model.FormulaStyle);
		}

		#endregion SelectionRoot

		#region RangeItem

		private class RangeItem : ModelItem
		{
			public RangeItem(ModelItem parent, FastRange frange, bool isSource)
				: base(parent)
			{
				FastRange = frange;
				Range = frange.ExcelRangeOrThrow;

				// Source ranges take the root colour, other ranges the precedents or dependents
				// colour according to the launch type.
				HighlightAreas.Add(new ColoredRange(FastRange, new ExcelColor(
						isSource ? ExplorerOptions.HighlightColorRoot :
						_model.LaunchParams.LaunchType == LaunchType.Precedents ? ExplorerOptions.HighlightColorPrecedents :
						ExplorerOptions.HighlightColorDependents,
						false, true
					)));
				UpdateDisplay();
				Count = 1;
			}

			public override void UpdateDisplay()
            {
                // Same sheet as the root gives a plain address; another sheet in the same book
                // gives a reference relative to the root book; another book uses the GetAddress
                // form with true.
                Display =
                    _model.LaunchParams.RootWorksheet.SheetId != FastRange.SheetId
                    ? _model.LaunchParams.RootWorksheet.BookId != FastRange.BookId
                      ? Range.GetAddress(_model.FormulaStyle, true)
                      : Range.GetReference(_model.FormulaStyle, _model.RootBookContext).Formula
                    : Range.GetAddress(_model.FormulaStyle);
            }


			/// <summary>
			/// Range nodes have nothing further to process.
			/// </summary>
			public override void Process()
			{
			}
		}
		#endregion RangeItem
	}

	#endregion Model
}
