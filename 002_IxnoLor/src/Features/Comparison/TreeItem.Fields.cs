using Lormevia.Common;

namespace IxnoLor.Features.Comparison;

// The part of TreeItem that holds each side's data and range.
internal abstract partial class TreeItem {
	private Sided<ItemData>   _data;
	private Sided<FastRange?> _fastRange;
}
