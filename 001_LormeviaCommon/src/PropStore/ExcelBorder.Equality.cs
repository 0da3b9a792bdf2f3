using System;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public partial struct ExcelBorder : IEquatable<ExcelBorder>
    {
        /// <summary>
        /// Weight and color count only for a visible line, as in GetHashCode.
        /// </summary>
        public readonly bool Equals(ExcelBorder other) =>
            LineStyle == other.LineStyle
            && (LineStyle == 0 || LineStyle == XlLineStyle.xlLineStyleNone
                || Weight == other.Weight && Color.Equals(other.Color));

        public static bool operator !=(in ExcelBorder a, in ExcelBorder b) => !a.Equals(b);
    }
}
