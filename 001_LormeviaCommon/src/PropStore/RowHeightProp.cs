using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// stores row heights and optionally outline
    /// </summary>
    public sealed class RowHeightProp : RangeProp
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="includeOutline">
        /// When set, the OutlineLevel setting is applied, otherwise it's ignored
        /// </param>
        public RowHeightProp(bool includeOutline)
        {
            IncludeOutline = includeOutline;
        }



        /// <summary>
        /// When set, the OutlineLevel setting is applied, otherwise it's ignored
        /// </summary>
        public bool IncludeOutline { get; }

        public double Height { get; set; }

        public double OutlineLevel { get; set; }
        public override bool Equals(RangeProp other) =>
           other is RowHeightProp other2
           && Height == other2.Height
           && (!IncludeOutline || !other2.IncludeOutline || OutlineLevel == other2.OutlineLevel);


        public override int GetHashCode()
        {
            int hashCode = 446575754;
            // OutlineLevel is left out: Equals ignores it unless both sides include it.
            hashCode = hashCode * -1521134295 + Height.GetHashCode();
            return hashCode;
        }


        public override RangeProp New() => new RowHeightProp(IncludeOutline);


        public override RangeProp Clone() =>
            new RowHeightProp(IncludeOutline)
            {
                DerivedFrom = DerivedFrom,
                Height = Height,
                OutlineLevel = OutlineLevel
            };


        public override bool TryToDerive(FastRange range)
        {
            // RowHeight is not a double when the rows differ in height, so the derive fails and
            // the range has to be split.
            if (range?.ExcelRange?.RowHeight is double height)
                Height = height;
            else
                return false;

            if (IncludeOutline)
            {
                if (range.ExcelRange.EntireRow is { } entireRow && entireRow.OutlineLevel is double outline)
                    OutlineLevel = outline;
                else
                    return false;
            }

            DerivedFrom = range;
            return true;
        }


        public override List<FastRange> Split(FastRange range, ISheetContext ctx)
        {
            // row heights don't apply to left header area, so we avoid letting it intersecting the left area with split coordinates

            var used = ctx.UsedRectangle;
            // The band spans columns 1 up to the one before the range's right edge, across the
            // used rows, so a crossing range is cut at its edge.
            var leftBand = new System.Drawing.Rectangle(1, used.Y, range.Rectangle.Right - 1, used.Height);

            return !leftBand.Contains(range.Rectangle) && leftBand.IntersectsWith(range.Rectangle)
                ? range.GetNonOverlappingParts(leftBand).ToList()
                : range.SplitInTwo(SplitMode.Horizontally);
        }


        protected override void ApplyProp(FastRange range)
        {
            // row heights don't apply to the left header area
            var left = new System.Drawing.Rectangle(1, range.Rectangle.Y, 1, range.Rectangle.Height);
            // Only column 1 of the target rows is written, because EntireRow covers the whole row
            // anyway.
            var rng = new FastRange(left, range);

            if (rng.ExcelRange is not { } target)
                throw new UnexpectedException($"Cannot apply row height: invalid target {rng.Rectangle}");

            var entireRow = target.EntireRow;
            entireRow.RowHeight = Height;

            if (IncludeOutline)
            {
                // A level of zero is rejected whenever outline is included.
                if (OutlineLevel == 0)
                    throw new UnexpectedException("Outline level must be greater than zero.");

                entireRow.OutlineLevel = OutlineLevel;
            }
        }
    }
}
