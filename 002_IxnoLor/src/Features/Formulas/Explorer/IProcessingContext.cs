using System.Threading;
using Lormevia.Common;
using Lormevia.Common.PropStore;

namespace IxnoLor.Features.Formulas.Explorer
{
    /// <summary>
    /// What the elements of a formula need from their model while they are processed: the cells
    /// the formula stands in, the formula's kind and validation, and a way to evaluate text.
    /// </summary>
    internal interface IProcessingContext
    {
        FastRange RootRange { get; }
        FastRange ActiveCell { get; }
        CancellationToken StopToken { get; }
        CancellationToken CancelToken { get; }
        bool EntireArray { get; set; }
        FormulaType FormulaType { get; }
        ValidationProp Validation { get; }
        bool PreciseMode { get; }
        void SignalMaybeImprecise();
        object EvaluateFormula(string formula, bool forceQuickEvaluation, bool isConstantNumber, bool arrayContext, out bool precise);
    }
}
