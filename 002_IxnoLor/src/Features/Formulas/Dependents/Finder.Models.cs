namespace IxnoLor.Features.Formulas.Dependents
{
    /// <summary>
    /// Encapsulates finder progress information to be shared via <see cref="System.Progress{T}"/>.
    /// </summary>
    class FinderProgressInfo
    {
        /// <summary>
        /// Gets the <see cref="CollectionStatus"/> of the <see cref="Finder"/> locating dependents.
        /// </summary>
        /// <value>
        /// One of the enumeration constants to represent the current running or terminated status of <see cref="Finder"/>.
        /// </value>
        public CollectionStatus Status;

        /// <summary>
        /// Gets the total number of cells to process.
        /// </summary>
        /// <value>
        /// The 32 bit signed total number of cells to process.
        /// </value>
        public int TotalCells;

        /// <summary>
        /// Gets the number of cell found so far during the searching.
        /// </summary>
        /// <value>
        /// The 32 bit signed number of cells processed so far.
        /// </value>
        /// <remarks>
        /// <para>The returned value varies between zero and <see cref="TotalCells"/>.</para>
        /// </remarks>
        public int CellsProcessed;

        /// <summary>
        /// Gets the running total number of dependents located.
        /// </summary>
        /// <value>
        /// The 32 bit signed number of dependents located so far during the searching.
        /// </value>
        public int ReferencesFound;
    }
}
