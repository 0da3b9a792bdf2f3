/*
 * Holds a range's interior color as an ExcelColor. TryToDerive reads it from the Interior object,
 * and ApplyProp writes it back to the target's Interior.
 */
namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// InteriorColor of a cell or range
    /// </summary>
    public sealed class InteriorColorProp : RangeProp, IRangeColorProp
    {
        public ExcelColor ExcelColor { get; set; }


        public override RangeProp New() => new InteriorColorProp();


        public override RangeProp Clone() => 
            new InteriorColorProp
            {
                DerivedFrom = DerivedFrom,
                ExcelColor = this.ExcelColor
            };


        public override bool TryToDerive(FastRange range)
        {
            if (range?.ExcelRange?.Interior is not { } interior)
                return false;

            // On failure, both ExcelColor and DerivedFrom keep their previous values.
            if (ExcelColor.TryToDerive(interior, out var color))
                this.ExcelColor = color;
            else
                return false;

            DerivedFrom = range;
            return true;
        }


        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange?.Interior is not { } target)
                throw new UnexpectedException("Range no longer accessible");

            // ExcelColor decides how the color is written onto the interior.
            this.ExcelColor.Apply(target);
        }


        public override bool Equals(RangeProp other) => other is InteriorColorProp other2 && this.ExcelColor.Equals(other2.ExcelColor);


        public override int GetHashCode() => -868944161 + this.ExcelColor.GetHashCode();
    }
}
