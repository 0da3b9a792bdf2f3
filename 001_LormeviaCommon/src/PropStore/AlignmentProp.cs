/*
 * Captures a range's alignment settings (horizontal and vertical alignment, wrapping, orientation,
 * indent, shrink-to-fit, reading order and merging) so they can be compared, copied and written
 * back. TryToDerive reads each setting from the range, or from the merge area of its first cell
 * when that cell is merged. It stops with false at the first setting that does not come back as a
 * bool or int. ApplyProp writes all nine values to a range. Equality and hashing cover the nine
 * settings but not DerivedFrom.
 */
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public sealed class AlignmentProp : RangeProp
    {
        public XlHAlign HorizontalAlignment { get; set; }
        public XlVAlign VerticalAlignment { get; set; }
        public bool WrapText { get; set; }
        public int Orientation { get; set; }
        public bool AddIndent { get; set; }
        public int IndentLevel { get; set; }
        public bool ShrinkToFit { get; set; }
        public int ReadingOrder { get; set; }
        public bool MergeCells { get; set; }

        /// <summary>
        /// Returns an empty prop of the same type, with default settings and no DerivedFrom.
        /// </summary>
        public override RangeProp New() => new AlignmentProp();

        public override RangeProp Clone() =>
            new AlignmentProp
            {
                DerivedFrom = DerivedFrom,
                HorizontalAlignment = HorizontalAlignment,
                VerticalAlignment = VerticalAlignment,
                WrapText = WrapText,
                Orientation = Orientation,
                AddIndent = AddIndent,
                IndentLevel = IndentLevel,
                ShrinkToFit = ShrinkToFit,
                ReadingOrder = ReadingOrder,
                MergeCells = MergeCells
            };

        /// <summary>
        /// DerivedFrom is not compared, so two props read from different ranges with identical
        /// settings are equal.
        /// </summary>
        public override bool Equals(RangeProp other) =>
            other is AlignmentProp a
                && HorizontalAlignment == a.HorizontalAlignment
                && VerticalAlignment == a.VerticalAlignment
                && WrapText == a.WrapText
                && Orientation == a.Orientation
                && AddIndent == a.AddIndent
                && IndentLevel == a.IndentLevel
                && ShrinkToFit == a.ShrinkToFit
                && ReadingOrder == a.ReadingOrder
                && MergeCells == a.MergeCells;


        /// <summary>
        /// Settings are assigned as they are read, so a false return can leave earlier properties
        /// overwritten while DerivedFrom keeps its previous value.
        /// </summary>
        public override bool TryToDerive(FastRange range)
        {
            // A null range or range object, or any MergeCells value that is not a bool, ends
            // derivation here with false.
            if (range?.ExcelRange?.MergeCells is bool m)
            {
                MergeCells = m;
            }
            else
            {
                return false;
            }

            // For a merged cell, the remaining settings and DerivedFrom come from the whole merge
            // area of the top-left cell rather than from the range passed in.
            if (MergeCells)
            {
                Range cell = range.ExcelRange.Cells[1, 1].MergeArea;
                range = new FastRange(cell);
            }

            // Any result that is not an int ends derivation with false; the same pattern repeats
            // for each setting below.
            if (range.ExcelRange.HorizontalAlignment is int h)
            {
                HorizontalAlignment = (XlHAlign)h;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.VerticalAlignment is int v)
            {
                VerticalAlignment = (XlVAlign)v;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.WrapText is bool w)
            {
                WrapText = w;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.Orientation is int o)
            {
                Orientation = o;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.AddIndent is bool ad)
            {
                AddIndent = ad;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.IndentLevel is int i)
            {
                IndentLevel = i;
            }
            else
            {
                return false;
            }

            if (range.ExcelRange.ShrinkToFit is bool s)
            {
                ShrinkToFit = s;
            }
            else
            {
                return false;
            }
            
            ReadingOrder = range.ExcelRange.ReadingOrder;

            DerivedFrom = range;
            return true;
        }

        protected override void ApplyProp(FastRange range)
        {
            // A null ExcelRange means the range can no longer be reached, and it is reported by
            // exception rather than skipped.
            Range r = range.ExcelRange;
            if (r == null)
            {
                throw new UnexpectedException("Range no longer accessible");
            }

            // MergeCells is written first, then the other values in the same order TryToDerive
            // reads them.
            r.MergeCells = MergeCells;
            r.HorizontalAlignment = HorizontalAlignment;
            r.VerticalAlignment = VerticalAlignment;
            r.WrapText = WrapText;
            r.Orientation = Orientation;
            r.AddIndent = AddIndent;
            r.IndentLevel = IndentLevel;
            r.ShrinkToFit = ShrinkToFit;
            r.ReadingOrder = ReadingOrder;
        }

        /// <summary>
        /// Mixes the same nine fields that Equals compares, so equal props hash equal; unchecked
        /// lets the multiplications wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = -964625897;
                hashCode = hashCode * -1521134295 + HorizontalAlignment.GetHashCode();
                hashCode = hashCode * -1521134295 + VerticalAlignment.GetHashCode();
                hashCode = hashCode * -1521134295 + WrapText.GetHashCode();
                hashCode = hashCode * -1521134295 + Orientation.GetHashCode();
                hashCode = hashCode * -1521134295 + AddIndent.GetHashCode();
                hashCode = hashCode * -1521134295 + IndentLevel.GetHashCode();
                hashCode = hashCode * -1521134295 + ShrinkToFit.GetHashCode();
                hashCode = hashCode * -1521134295 + ReadingOrder.GetHashCode();
                hashCode = hashCode * -1521134295 + MergeCells.GetHashCode();
                return hashCode;
            }
        }
    }
}
