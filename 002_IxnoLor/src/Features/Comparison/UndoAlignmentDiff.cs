using Lormevia.Common;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace IxnoLor.Features.Comparison
{
	// The part of UndoAlignmentDiff that holds what the alignment inserted: the side, the number of lines,
	// and the inserted cells (taken just before the undo runs).
	internal partial class UndoAlignmentDiff
	{
		private readonly Side _side;
		private readonly int _delta;
		private Range? _insertedRange;
	}
}
