using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// A window that owns the formula an explorer window edits (the comparison window): it makes
    /// the change itself when it can, and hands back the undo action.
    /// </summary>
    internal interface IFormulaChangeMaster
    {
        bool FormulaChangePossible(object data);
        void FormulaChangeAction(string newFormula, FormulaStyle style, object data, out UndoAction undo);
    }
}
