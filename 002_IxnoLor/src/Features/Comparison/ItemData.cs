/*
 * Holds either a real cell, which sets Exists, or a bare label for an item that has no cell.
 */
using Lormevia.Common;

namespace IxnoLor.Features.Comparison
{
    public readonly partial struct ItemData
    {
        public ItemData(FastRangeCell cell)
        {
            Label = null;
            Cell = cell;
            Exists = true;
        }

        public ItemData(string label)
        {
            Cell = default(FastRangeCell);
            Exists = false;
            Label = label;
        }
    }
}
