using System;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common
{
    /// <summary>
    /// The two flags give four styles. default(FormulaStyle) has both flags false and is invariant
    /// A1.
    /// </summary>
    public readonly struct FormulaStyle : IEquatable<FormulaStyle>
    {
        /// <summary>Gets a value indicating whether R1C1 or A1 style is used.</summary>
        public readonly bool IsR1C1;

        /// <summary>Gets a value indicating whether local or invariant style is used.</summary>
        public readonly bool IsLocal;

        public FormulaStyle(bool isR1C1, bool isLocal)
        {
            IsR1C1 = isR1C1;
            IsLocal = isLocal;
        }

        /// <summary>Gets a value indicating whether A1 style is used. Use IsR1C1 to query which style is used.</summary>
        public bool IsA1 => !IsR1C1;

        /// <summary>Gets a value indicating whether invariant style is used. Use IsLocal to query which style is used.</summary>
        public bool IsInvariant => !IsLocal;

        /// <summary>Gets the XlReferenceStyle corresponding to the current FormulaStyle.</summary>
        public XlReferenceStyle RefStyle => IsR1C1 ? XlReferenceStyle.xlR1C1 : XlReferenceStyle.xlA1;

        /// <summary>Gets the ExcelLocale corresponding to the current FormulaStyle.</summary>
        public ExcelLocale Locale => IsLocal ? App.Excel.UserLocale : App.Excel.InvariantLocale;

        /// <summary>Gets an invariant A1 FormulaStyle instance.</summary>
        public static FormulaStyle InvariantA1 => new FormulaStyle(isR1C1: false, isLocal: false);

        /// <summary>Gets an invariant R1C1 FormulaStyle instance.</summary>
        public static FormulaStyle InvariantR1C1 => new FormulaStyle(isR1C1: true, isLocal: false);

        /// <summary>Gets a local A1 FormulaStyle instance.</summary>
        public static FormulaStyle LocalA1 => new FormulaStyle(isR1C1: false, isLocal: true);

        /// <summary>Gets a local R1C1 FormulaStyle instance.</summary>
        public static FormulaStyle LocalR1C1 => new FormulaStyle(isR1C1: true, isLocal: true);

        /// <summary>
        /// Any reference style other than xlR1C1 is treated as A1.
        /// </summary>
        public FormulaStyle(XlReferenceStyle referenceStyle, bool isLocal) : this(referenceStyle == XlReferenceStyle.xlR1C1, isLocal) { }

        /// <summary>Gets the CellContentOptions describing the current FormulaStyle.</summary>
        public CellContentOptions CellContentOptions => (IsR1C1 ? CellContentOptions.FormulasR1C1 : CellContentOptions.FormulasA1) | (IsLocal ? CellContentOptions.LocalFormulas : 0);

        public override string ToString()
        {
            return (IsLocal ? "Local " : "Invariant ") + (IsR1C1 ? "R1C1" : "A1");
        }

        public bool Equals(FormulaStyle other)
        {
            // Equality covers exactly the two flags, matching GetHashCode.
            return IsLocal == other.IsLocal && IsR1C1 == other.IsR1C1 ;
        }

        public override bool Equals(object? obj)
        {
            // Null or a value of any other type is unequal.
            if (obj is FormulaStyle fs)
            {
                return Equals(fs);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Both flags are mixed in, so the four styles get four different hashes; overflow
            // wraps in the default unchecked context.
            var hashCode = -1578358100;
            hashCode = hashCode * -1521134295 + IsR1C1.GetHashCode();
            hashCode = hashCode * -1521134295 + IsLocal.GetHashCode();
            return hashCode;
        }

        public static bool operator ==(FormulaStyle a, FormulaStyle b) => a.Equals(b);

        public static bool operator !=(FormulaStyle a, FormulaStyle b) => !(a == b);
    }
}
