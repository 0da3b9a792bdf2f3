/*
 * Carries a trace's progress as public fields that callers update in place, and builds the
 * progress form bound to this same instance.
 */
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Dependents
{
    internal class ProgressInfo : IProgressFormFactory<ProgressInfo>
    {
        public CollectionStatus Status;

        public int TotalCells;
        /// <summary>
        /// Collector.Run resets this to zero before the search and increments it once per visited
        /// cell.
        /// </summary>
        public int CellsProcessed;
        public int ReferencesFound;

        public ProgressInfo(LaunchType launchType)
        {
            LaunchType = launchType;
        }

        public LaunchType LaunchType { get; }

        public ProgressForm<ProgressInfo> CreateForm()
        {
            return new ProgressForm(this);
        }
    }
}
