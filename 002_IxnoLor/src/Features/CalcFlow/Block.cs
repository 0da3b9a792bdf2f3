using Lormevia.Common;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// A rectangle of cells of one CellType, with the flags of its top-left cell. Blocks are equal
    /// when they cover the same cells as the same type, so a rebuilt area finds the blocks that
    /// were highlighted before (Area.TransferHighlights) even when the flags changed.
    /// </summary>
    internal record Block(FastRange? Range, CellFlags Flags, CellType CellType)
    {
        public virtual bool Equals(Block? other) =>
            other is not null && Range == other.Range && CellType == other.CellType;

        public override int GetHashCode() => (Range?.GetHashCode() ?? 0) * 31 + (int)CellType;
    }
}
