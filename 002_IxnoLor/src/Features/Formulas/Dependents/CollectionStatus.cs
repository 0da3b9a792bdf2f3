/*
 * Stages of a collection run, from not started through looking for cells and processing results to
 * stopping or cancelling; each carries display text in a Description attribute.
 */
using System.ComponentModel;

namespace IxnoLor.Features.Formulas.Dependents
{
    internal enum CollectionStatus
    {
        [Description("Not started.")]
        NotStarted,

        [Description("Preparing...")]
        Preparing,

        [Description("Looking for cells...")]
        LookingForCells,

        [Description("Processing results...")]
        ProcessingResults,

        [Description("Stopping...")]
        Stopping,

        [Description("Cancelling...")]
        Cancelling,
    }
}
