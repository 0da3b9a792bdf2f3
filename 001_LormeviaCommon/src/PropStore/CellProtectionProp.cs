/*
 * Captures and restores the Locked and FormulaHidden flags of a range. Both are nullable: a value
 * is read only while the worksheet's contents are unprotected. Null means the flag was not
 * captured, so ApplyProp leaves that flag untouched on the target range.
 */
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public sealed class CellProtectionProp : RangeProp
    {
        public bool? Locked { get; set; }
        public bool? FormulaHidden { get; set; }

        public override RangeProp New() => new CellProtectionProp();

        public override RangeProp Clone() => new CellProtectionProp { DerivedFrom = DerivedFrom, FormulaHidden = FormulaHidden, Locked = Locked };

        public override bool TryToDerive(FastRange range)
        {
            Range r = range?.ExcelRange;

            if (r == null)
            {
                return false;
            }
            
            // On a protected sheet the flags are not read but derivation still succeeds, which
            // leaves them null on a fresh instance.
            if (!range.Worksheet.ProtectContents)
            {
                if (r.FormulaHidden is bool fh)
                {
                    FormulaHidden = fh;
                }
                else
                {
                    return false;
                }

                if (r.Locked is bool l)
                {
                    Locked = l;
                }
                else
                {
                    return false;
                }
            }
            
            DerivedFrom = range;
            return true;
        }

        protected override void ApplyProp(FastRange range)
        {
            Range r = range.ExcelRange;
            if (r == null)
            {
                throw new UnexpectedException("Range no longer accessible");
            }

            // Each flag is written only when it holds a value.
            if (FormulaHidden.HasValue)
            {
                r.FormulaHidden = FormulaHidden.Value;
            }

            if (Locked.HasValue)
            {
                r.Locked = Locked.Value;
            }
        }

        /// <summary>
        /// Nullable comparison: two uncaptured flags are equal, but null never equals true or
        /// false.
        /// </summary>
        public override bool Equals(RangeProp other)
        {
            return other is CellProtectionProp cp && Locked == cp.Locked && FormulaHidden == cp.FormulaHidden;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = 1538722988;
                hashCode = hashCode * -1521134295 + Locked.GetHashCode();
                hashCode = hashCode * -1521134295 + FormulaHidden.GetHashCode();
                return hashCode;
            }
        }
    }
}
