// Stands in for Microsoft Excel (written over ClosedXML): FormatConditions, FormatCondition and a condition's
// Interior. The conditions of a range are the sheet's ClosedXML conditional formats that meet it; a
// condition's Interior reads and writes the fill of the format the condition applies.

using System;
using System.Collections;
using System.Linq;
using ClosedXML.Excel;
using X = Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    public sealed class FormatConditions : X.FormatConditions
    {
        private readonly Range _range;
        internal FormatConditions(Range range) { _range = range; }

        public IEnumerator GetEnumerator() => _range.Sheet.S.ConditionalFormats
            .Where(cf => cf.Ranges.Any(r => _range.AreaList.Any(a => Area.Of(r.RangeAddress).Intersect(a).HasValue)))
            .Select(cf => new FormatCondition(_range.Sheet, cf)).ToList().GetEnumerator();
    }

    public sealed class FormatCondition : X.FormatCondition
    {
        private readonly Worksheet _sheet;
        private readonly IXLConditionalFormat _format;
        internal FormatCondition(Worksheet sheet, IXLConditionalFormat format) { _sheet = sheet; _format = format; }

        public X.Interior Interior => new ConditionInterior(_sheet, _format);
    }

    /// <summary>The fill of a conditional format. Null (DBNull) or xlNone as ColorIndex leaves the format without a fill.</summary>
    public sealed class ConditionInterior : X.Interior
    {
        private readonly Worksheet _sheet;
        private readonly IXLConditionalFormat _format;
        internal ConditionInterior(Worksheet sheet, IXLConditionalFormat format) { _sheet = sheet; _format = format; }

        private IXLFill Fill => _format.Style.Fill;
        private bool None => Fill.PatternType == XLFillPatternValues.None;

        // Excel's xlPattern values by XLFillPatternValues.
        private static readonly int[] Patterns = { -4121, -4126, 9, -4128, 10, -4162, -4166, 18, 17, 13, -4124, 15, 11, 16, 14, 12, -4125, -4142, 1 };

        public object Color
        {
            get => (double)(None ? 0xFFFFFF : Xl.Bgr(Fill.BackgroundColor, _sheet.Book.W, 0xFFFFFF));
            set
            {
                var c = Xl.FromBgr(value);
                var style = _format.Style;
                if (None) style.Fill.PatternType = XLFillPatternValues.Solid;
                style.Fill.BackgroundColor = c;
                _format.Style = style;
            }
        }

        public object ColorIndex
        {
            get => None ? -4142 : Xl.ColorIndex(Xl.Bgr(Fill.BackgroundColor, _sheet.Book.W, 0xFFFFFF));
            set
            {
                var style = _format.Style;
                if (value is DBNull || Convert.ToInt32(value) < 0)
                    style.Fill.PatternType = XLFillPatternValues.None;
                else
                {
                    if (None) style.Fill.PatternType = XLFillPatternValues.Solid;
                    style.Fill.BackgroundColor = Xl.FromIndex(Convert.ToInt32(value));
                }
                _format.Style = style;
            }
        }

        public object Pattern
        {
            get => Patterns[(int)Fill.PatternType];
            set => throw Xl.Error();
        }

        public object PatternColor { get => throw Xl.Error(); set => throw Xl.Error(); }
        public object PatternColorIndex { get => throw Xl.Error(); set => throw Xl.Error(); }
    }
}
