/*
 * Undo step that writes a stored formula back into its range with the stored type and style and
 * then selects the range; an inaccessible range raises a user-facing message instead.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    class UndoFormulaChange : UndoAction
    {
        public Excel.Range Range { get; init; }
        public string Formula { get; init; }
        public FormulaType Type { get; init; }
        public FormulaStyle Style { get; init; }

        public override bool IncludesFormulaChanges => true;

        public override void Run()
        {
            if (!Range.IsValid())
                throw new MessageException("The cell is no longer accessible.");

            Excel.Range r = Range;
            string f = Formula;
            // Init-only properties cannot be passed by ref, so the style goes through a local.
            FormulaStyle s = Style;
            ExcelRange.SetFormula(r, f, ref s, Type);
            ExcelRange.SafeSelect(r);
        }
    }
}
