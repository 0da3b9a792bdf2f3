/*
 * Tree nodes for precedent and dependent exploration: a root for the current selection and one
 * node per found range. Each node keeps its Excel range, a highlight color and a display label
 * built from the model's formula style.
 */
using Lormevia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Formulas.Dependents
{
    partial class Model : TreeModel<TreeItem>
    {
        private class SelectionRoot : RootItem
        {
            public SelectionRoot(Model model, Microsoft.Office.Interop.Excel.Range selection, FastRangeStore selectionStore)
                : base(model)
            {
                Range = selection;
                // The root serves as its own reference item and is marked as the source.
                _references = this;
                IsSource = true;

                HighlightAreas.AddRange(selectionStore.Select(r => new ColoredRange(r, new ExcelColor(ExplorerOptions.HighlightColorRoot, false, true))));
                
                UpdateDisplay();
            }

            public override void UpdateDisplay() =>
                Display = Range.GetAddress(_model.FormulaStyle);
        }

        private class RangeItem : ModelItem
        {
            public RangeItem(ModelItem parent, FastRange frange, bool isSource) : base(parent)
            {
                FastRange = frange;
                Range = frange.ExcelRangeOrThrow;

                // Source ranges use the root color; others use the precedents or dependents color
                // depending on the launch type.
                HighlightAreas.Add(new ColoredRange(FastRange, new ExcelColor(isSource ? ExplorerOptions.HighlightColorRoot :
                                                  _model.LaunchParams.LaunchType == TreeLaunchType.Precedents ? ExplorerOptions.HighlightColorPrecedents : ExplorerOptions.HighlightColorDependents, false, true)));

                UpdateDisplay();
                Count = 1;
            }

            public override void UpdateDisplay()
            {
                // On the root sheet the label is a plain address. Within the root book it is a
                // reference formula relative to the root book's context, and for any other book it
                // is the address form with the true flag.
                Display = _model.LaunchParams.RootWorksheet.SheetId == FastRange.SheetId ? Range.GetAddress(_model.FormulaStyle) :
                          _model.LaunchParams.RootWorksheet.BookId == FastRange.BookId ? Range.GetReference(_model.FormulaStyle, _model.RootBookContext).Formula :
                                                                                   Range.GetAddress(_model.FormulaStyle, true);
            }

            public override void Process()
            {
            }
        }
    }
}
