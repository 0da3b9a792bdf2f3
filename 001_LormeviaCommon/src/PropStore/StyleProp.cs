/*
 * Captures the Excel Style object assigned to a range and reassigns it later. Equality and hashing
 * compare only style names, with a null style matching only another null style.
 */
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// Excel style prop
    /// </summary>
    public sealed class StyleProp : RangeProp
    {
        public Style ExcelStyle { get; set; }


        /// <summary>
        /// Two props with different Style objects but the same Name compare equal.
        /// </summary>
        public override bool Equals(RangeProp other) =>
            other is StyleProp other2 && ExcelStyle?.Name == other2.ExcelStyle?.Name;


        public override int GetHashCode()
        {
            int hashCode = -1658133731;
            // A null style leaves the hash at the seed value, matching Equals, where null equals
            // only null.
            if (ExcelStyle != null)
                hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(ExcelStyle.Name);
            return hashCode;
        }


        public override RangeProp New() => new StyleProp();


        /// <summary>
        /// The clone holds the same Style reference.
        /// </summary>
        public override RangeProp Clone() => 
            new StyleProp
            {
                DerivedFrom = DerivedFrom,
                ExcelStyle = ExcelStyle
            };


        public override bool TryToDerive(FastRange range)
        {
            if (range?.ExcelRange?.Style is not Style style)
                return false;

            ExcelStyle = style;
            DerivedFrom = range;
            return true;
        }


        protected override void ApplyProp(FastRange range)
        {
            // A prop whose TryToDerive never succeeded has no style, so applying it throws.
            if (ExcelStyle is null)
                throw new UnexpectedException("No style to apply.");

            if (range.ExcelRange is null)
                throw new UnexpectedException("Range no longer accessible.");

            range.ExcelRange.Style = ExcelStyle;
        }
    }
}
