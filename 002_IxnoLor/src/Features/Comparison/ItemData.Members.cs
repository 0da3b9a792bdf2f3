using Lormevia.Common;

namespace IxnoLor.Features.Comparison
{
    // The part of ItemData that holds what its constructors set, and what the comparison reads of it.
    public readonly partial struct ItemData
    {
        public string? Label { get; }
        public FastRangeCell Cell { get; }

        /// <summary>False for a label-only item, which has no cell.</summary>
        public bool Exists { get; }

        /// <summary>The text compared in formula mode: the cell's formula (or constant), or the label.</summary>
        public string Result => Exists ? Cell.FormulaR1C1 ?? "" : Label ?? "";
    }

    internal static class ItemDataExtensions
    {
        extension(Sided<ItemData> data)
        {
            /// <summary>1 when the two sides' compared texts differ, else 0.</summary>
            public int Difference => data.Left.Result != data.Right.Result ? 1 : 0;
        }
    }
}
