/*
 * Captures a range's font formatting and writes it back. It prefers one ExcelFont for the whole
 * range and falls back to per-character formatting, which is captured only for a single cell.
 * ApplyProp uses F whenever it is set, so Chars is applied only when F is null and the target is
 * one cell. Equals treats two null values of F, or of Chars, as equal.
 */
using System.Collections.Generic;

namespace Lormevia.Common.PropStore
{
    /// <summary>
    /// font formatting for a cell or selection of cells
    /// </summary>
    public sealed class FontProp : RangeProp, IRangeColorProp
    {
        /// <summary>
        /// the excel font
        /// </summary>
        public ExcelFont F { get; set; }

        /// <summary>
        /// Characters collection
        /// </summary>
        public Characters<Microsoft.Office.Interop.Excel.Range> Chars { get; set; }

        /// <summary>
        /// the ExcelColor of the font, or the default color when no font is set.
        /// </summary>
        public ExcelColor ExcelColor => F?.Color ?? default;

        public override RangeProp New() => new FontProp();

        
        public override RangeProp Clone() => 
            new FontProp
            {
                DerivedFrom = DerivedFrom,
                Chars = Chars?.Clone(),
                F = F?.Clone()
            };


        public override bool TryToDerive(FastRange range)
        {
            if (range?.ExcelRange is not { } rng)
                return false;


            var excelFont = new ExcelFont();
            // Whole-range font capture is tried first; when it succeeds, Chars is left untouched.
            if (excelFont.TryToDerive(rng.Font))
            {
                F = excelFont;
                DerivedFrom = range;
                return true;
            }

            // can't derive from range

            if (range.Area > 1)     // character-level fonts are only captured for a single cell
                return false;

            // The accessor calls Characters[start, length] when a length is given and
            // Characters[start] otherwise, so the generic helper can read character runs.
            var chars = new Characters<Microsoft.Office.Interop.Excel.Range>((o, s, l) => l.HasValue ? o.Characters[s, l.Value] : o.Characters[s]);

            if (chars.TryToDerive(rng))
            { 
                Chars = chars;
                DerivedFrom = range;
                return true;
            }
            
            // DerivedFrom not set
            return false;
        }

        
        protected override void ApplyProp(FastRange range)
        {
            if (range.ExcelRange is not { } rng)
                throw new UnexpectedException("Range no longer accessible");

            if (F is not null)
            {
                F.Apply(rng.Font);
            }
            else if (range.Area == 1 && Chars is not null)
            {
                // Chars is applied only to a single-cell target, because the characters were
                // captured from one cell.
                Chars.Apply(rng);
            }
            else
                throw new UnexpectedException("Font or characters must be set.");
        }

        
        public override bool Equals(RangeProp other) => 
            other is FontProp other2
            && (F?.Equals(other2.F) ?? other2.F is null)
            && (Chars?.Equals(other2.Chars) ?? other2.Chars is null);


        /// <summary>
        /// ExcelColor comes from F, so it adds nothing to equality, and objects that are equal
        /// still hash the same.
        /// </summary>
        public override int GetHashCode() =>
            ((unchecked(75414634 * -1521134295) + EqualityComparer<ExcelFont>.Default.GetHashCode(F)) * -1521134295 + EqualityComparer<Characters<Microsoft.Office.Interop.Excel.Range>>.Default.GetHashCode(Chars)) * -1521134295 + this.ExcelColor.GetHashCode();
        
    }
}
