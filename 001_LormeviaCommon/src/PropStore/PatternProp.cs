/*
 * Captures a range's interior fill pattern together with its pattern color, and applies both back
 * to the Interior. It reuses the ExcelColor helpers by passing selectors for the PatternColorIndex
 * and PatternColor properties in place of the interior's main color.
 */
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// Pattern of a cell or a range of cells.
    /// </summary>
    public sealed class PatternProp : RangeProp
    {
        public ExcelColor PatternColor { get; set; }


        public XlPattern ExcelPattern { get; set; }


        public override RangeProp New() => new PatternProp();


        public override bool Equals(RangeProp other) =>
            other is PatternProp other2 && PatternColor.Equals(other2.PatternColor) 
            && ExcelPattern.Equals(other2.ExcelPattern);


        public override int GetHashCode() =>
            ((unchecked(-973371146 * -1521134295) + PatternColor.GetHashCode()) * -1521134295 + ExcelPattern.GetHashCode());


        public override RangeProp Clone() => 
            new PatternProp
            {
                DerivedFrom = DerivedFrom,
                PatternColor = PatternColor,
                ExcelPattern = ExcelPattern
            };


        public override bool TryToDerive(FastRange range)
        {
            if (range?.ExcelRange?.Interior is not { } interior
                || interior.Pattern is not int pattern)
                return false;

            // The raw int value from Interior.Pattern is cast straight to XlPattern.
            ExcelPattern = (XlPattern) pattern;
           
            // The selectors point derivation at PatternColorIndex and PatternColor. ExcelPattern
            // is already set, even if this fails.
            if (ExcelColor.TryToDerive(interior,
                i => i.PatternColorIndex, i => i.PatternColor,
                out var color)) 
                PatternColor = color;
            else
                return false;

            
            DerivedFrom = range;
            return true;
        }


        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange?.Interior is not { } target)
                throw new UnexpectedException("Range no longer accessible");

            // The pattern is set before its color, which is then written through matching setter
            // lambdas.
            target.Pattern = ExcelPattern;

            PatternColor.Apply(target,
                (i, c) => i.PatternColorIndex = c,
                (i, c) => i.PatternColor = c);
        }
    }
}
