/*
 * Captures the width of a range's columns, and their outline level when IncludeOutline is set,
 * then writes them back to whole columns. TryToDerive reads the values and sets DerivedFrom only
 * on success. Split cuts a range so that no piece straddles the edge of the band of used columns
 * from row 1 down. ApplyProp always targets row 1 of the range's columns and sets the values on
 * their entire columns.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// stores column widths and optionally outline
    /// </summary>
    public sealed class ColumnWidthProp : RangeProp
    {
        /// <summary>
        /// When set, the OutlineLevel setting is applied, otherwise it's ignored
        /// </summary>
        public bool IncludeOutline { get; }

        public double Width { get; set; }

        public double OutlineLevel { get; set; }


        public ColumnWidthProp(bool includeOutline)
        {
            IncludeOutline = includeOutline;
        }


        public override RangeProp New() => new ColumnWidthProp(IncludeOutline);


        public override RangeProp Clone() => 
            new ColumnWidthProp(IncludeOutline)
            {
                DerivedFrom = DerivedFrom,
                Width = Width,
                OutlineLevel = OutlineLevel
            };


        public override bool TryToDerive(FastRange range)
        {
            // Any result that is not a double, including a null range or Excel range, fails
            // derivation before DerivedFrom is set.
            if (range?.ExcelRange?.ColumnWidth is double width)
                Width = width;
            else
                return false;

            if (IncludeOutline)
            {
                // Width has already been overwritten when this branch returns false.
                if (range.ExcelRange.EntireColumn is { } entireCol && entireCol.OutlineLevel is double outline)
                    OutlineLevel = outline;
                else
                    return false;
            }

            DerivedFrom = range;
            return true;
        }


        public override List<FastRange> Split(FastRange range, ISheetContext context)
        {
            // column width don't apply to the top header area, so we avoid letting it intersecting the top area with split coordinates

            var used = context.UsedRectangle;
            // The band spans the used columns from row 1 through the range's last row, because
            // Rectangle.Bottom is exclusive. For example, with used columns 2–6 and a range over
            // columns 4–9, rows 3–6, the band covers columns 2–6, rows 1–6. The range intersects
            // it without fitting inside, so the pieces outside the band are returned.
            var topBand = new System.Drawing.Rectangle(used.X, 1, used.Width, range.Rectangle.Bottom - 1);

            return !topBand.Contains(range.Rectangle) && topBand.IntersectsWith(range.Rectangle)
                ? range.GetNonOverlappingParts(topBand).ToList()
                : range.SplitInTwo(SplitMode.Vertically);
        }


        protected override void ApplyProp(FastRange range)
        {
            // column widths don't apply to the top header area
            var topArea = new System.Drawing.Rectangle(range.Rectangle.X, 1, range.Rectangle.Width, 1);
            // For a range over columns 3–5, rows 10–20, the target becomes columns 3–5 of row 1,
            // so only the column set matters.
            var rng = range.Rectangle == topArea ? range : new FastRange(topArea, range);

            if (rng.ExcelRange is not { } target)
                throw new UnexpectedException($"Cannot apply column width: invalid target {rng.Rectangle}");

            var entireCol = target.EntireColumn;
            entireCol.ColumnWidth = Width;

            if (IncludeOutline)
            {
                // The width has already been written when this check throws.
                if (OutlineLevel == 0)
                    throw new UnexpectedException("Outline level must be greater than zero.");

                entireCol.OutlineLevel = OutlineLevel;
            }
        }


        /// <summary>
        /// OutlineLevel is compared even when IncludeOutline is false.
        /// </summary>
        public override bool Equals(RangeProp other) =>
            other is ColumnWidthProp other2
            && IncludeOutline == other2.IncludeOutline
            && Width == other2.Width 
            && OutlineLevel == other2.OutlineLevel;


        public override int GetHashCode() =>
            (((unchecked(1665425007 * (-1521134295) + IncludeOutline.GetHashCode())) * -1521134295 + Width.GetHashCode()) * -1521134295 + OutlineLevel.GetHashCode());
    }
}
