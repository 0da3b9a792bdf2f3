/*
 * Small enums for the comparison feature: the direction of alignment, progress stages with display
 * text, what to compare, and the scope of a job.
 */
using System;
using System.ComponentModel;

namespace IxnoLor.Features.Comparison
{
    /// <summary>
    /// A flags enum, so both directions can be set at once: Rows | Columns gives 3, and None (0)
    /// means no alignment.
    /// </summary>
    [Flags]
    internal enum Alignment
    {
        None = 0,
        Rows = 1 << 0, 
        Columns = 1 << 1, 
    }

    /// <summary>
    /// Each stage carries its user-facing text in a Description attribute, which can be read back
    /// through reflection.
    /// </summary>
    internal enum ProgressStatus
    {
        [Description("Not started.")]
        NotStarted,

        [Description("Preparing...")]
        Preparing,

        [Description("Checking alignment...")]
        CheckingAlignment,

        [Description("Comparing formulas...")]
        ComparingFormulas,

        [Description("Comparing values...")]
        ComparingValues,

        [Description("Looking for alignment rows...")]
        SearchingAlignmentRows,
        [Description("Stopping...")]
        Stopping,

        [Description("Cancelling...")]
        Cancelling,
    }

    internal enum CompareMode { Formulas, Values }
    
    internal enum JobType { Workbook, Worksheet, Range }
}
