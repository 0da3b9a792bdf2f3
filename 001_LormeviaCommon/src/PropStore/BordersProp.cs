/*
 * Holds eight border styles for a range, one per edge, and moves them between the range and
 * memory. Each slot is addressed by a BorderEdges flag through the indexer, and the two static
 * tables map slot positions to Excel border indices. TryToDerive reads one shared style for a
 * multi-cell range, or six separate edges for a single cell. ApplyProp writes a shared style in
 * one call where it can and falls back to per-edge writes otherwise.
 */
using System.Linq;
using Micro = Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public sealed class BordersProp : RangeProp
    {
        /// <summary>
        /// Position i here, position i in ExcelIndices and _borders[i] all name the same edge, so
        /// the three must stay in the same order.
        /// </summary>
        private static readonly BorderEdges[] Indices = new BorderEdges[]
        {
            BorderEdges.EdgeLeft,
            BorderEdges.EdgeTop,
            BorderEdges.EdgeBottom,
            BorderEdges.EdgeRight,
            BorderEdges.DiagonalUp,
            BorderEdges.DiagonalDown,
            BorderEdges.InsideVertical,
            BorderEdges.InsideHorizontal
        };

        private static readonly Micro.XlBordersIndex[] ExcelIndices = new Micro.XlBordersIndex[]
        {
            Micro.XlBordersIndex.xlEdgeLeft,
            Micro.XlBordersIndex.xlEdgeTop,
            Micro.XlBordersIndex.xlEdgeBottom,
            Micro.XlBordersIndex.xlEdgeRight,
            Micro.XlBordersIndex.xlDiagonalUp,
            Micro.XlBordersIndex.xlDiagonalDown,
            Micro.XlBordersIndex.xlInsideVertical,
            Micro.XlBordersIndex.xlInsideHorizontal
        };

        /// <summary>
        /// A default ExcelBorder has LineStyle 0 and is invalid, so slots that were never set are
        /// skipped when applying.
        /// </summary>
        private readonly ExcelBorder[] _borders;
        public bool ApplyIndividually { get; set; }

        public BordersProp()
        {
            _borders = new ExcelBorder[8];
        }

        /// <summary>
        /// Only the slots are compared; DerivedFrom and ApplyIndividually are not.
        /// </summary>
        public override bool Equals(RangeProp other) =>
            other is BordersProp b && _borders.SequenceEqual(b._borders);

        /// <summary>
        /// Cloning an array of structs copies every border value, so the copy's slots change
        /// independently of the source.
        /// </summary>
        private BordersProp(BordersProp copyFrom)
        {
            _borders = (ExcelBorder[])copyFrom._borders.Clone();
        }

        public override RangeProp New() => new BordersProp();
        public override RangeProp Clone()
        {
            return new BordersProp(this){DerivedFrom = DerivedFrom, ApplyIndividually = ApplyIndividually};
        }

        /// <summary>
        /// The setter writes every slot whose flag is in edges. The getter returns the style those
        /// slots share, or an invalid default when they differ.
        /// </summary>
        public ExcelBorder this[BorderEdges edges]
        {
            get
            {
                var selected = Enumerable.Range(0, _borders.Length).Where(i => edges.HasFlag(Indices[i])).Select(i => _borders[i]).ToList();
                return selected.Count > 0 && selected.All(b => b == selected[0]) ? selected[0] : default;
            }
            set
            {
                for (int i = 0; i < _borders.Length; i++)
                {
                    if (edges.HasFlag(Indices[i]))
                    {
                        _borders[i] = value;
                    }
                }
            }
        }

        public override bool TryToDerive(FastRange range)
        {
            if (range?.ExcelRange?.Borders is not Micro.Borders b)
            {
                return false;
            }

            // For more than one cell the Borders collection is read as a whole and its common
            // style is stored in every slot; if it cannot be read as one style, derivation fails.
            if (range.Area > 1)
            {
                if (!ExcelBorder.TryToDerive(b, out ExcelBorder shared))
                {
                    return false;
                }

                this[BorderEdges.All] = shared;
            }
            else
            {
                // Only the first six slots (outer edges and diagonals) are read, and the inside
                // slots keep their current values. Calling DeriveFrom on the array element updates
                // the stored struct in place.
                for (int i = 0; i < 6; i++)
                {
                    Micro.Border edge = b[ExcelIndices[i]];
                    _borders[i].DeriveFrom(edge);
                }
            }
            
            DerivedFrom = range;
            return true;
        }

        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange?.Borders is not Micro.Borders b)
            {
                throw new UnexpectedException("Range no longer accessible");
            }

            ExcelBorder all = this[BorderEdges.All];
            // Example: if all eight slots hold the same valid style, the indexer returns it and
            // one write covers the range. If any slot differs, the indexer returns the invalid
            // default and each edge is written separately, with invalid slots skipped by Apply.
            if (all.IsValid && !ApplyIndividually)
            {
                all.Apply(b);
            }
            else
            {
                for (int i = 0; i < _borders.Length; i++)
                {
                    Micro.Border edge = b[ExcelIndices[i]];
                    _borders[i].Apply(edge);
                }
            }
        }

        /// <summary>
        /// Folds in each slot in order, matching the slot-by-slot comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 683161413;
            foreach (ExcelBorder border in _borders)
            {
                hashCode = hashCode * -1521134295 + border.GetHashCode();
            }

            return hashCode;
        }
    }
}
