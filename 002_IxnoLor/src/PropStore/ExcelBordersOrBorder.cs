/*
 * Holds one border's line style, weight and colour, so that they can be read from Excel and
 * written back. The default value, with a line style of 0, marks "nothing captured", and Apply
 * ignores it. When the style is xlLineStyleNone, weight and colour are neither read, written nor
 * hashed, so they are meaningless for a border that has been removed.
 */
using Microsoft.Office.Interop.Excel;

namespace IxnoLor.PropStore
{
    /// <summary>
    /// Line border for one side of a cell or shape.
    /// xlLineStyleNone border to remove the border.
    /// </summary>
    internal partial struct ExcelBorder
    {
        public XlLineStyle LineStyle { get; set; }
        public XlBorderWeight Weight { get; set; }
        public ExcelColor Color { get; set; }
        public bool IsValid => (int)LineStyle != 0;

        /// <summary>
        /// Reads a Borders collection; a line style or weight that is not an int (for example, when
        /// sides differ) makes it fail, while a missing colour is tolerated and leaves the default
        /// colour.
        /// </summary>
        public static bool TryToDerive(Borders borders, out ExcelBorder b)
        {
            b = default;
            if (borders.LineStyle is int lineStyle)
            {
                b.LineStyle = (XlLineStyle)lineStyle;
            }
            else
            {
                return false;
            }
            if (b.LineStyle != XlLineStyle.xlLineStyleNone)
            {
                if (borders.Weight is int weight)
                {
                    b.Weight = (XlBorderWeight)weight;
                }
                else
                {
                    return false;
                }
                if (ExcelColor.TryToDerive(borders, out var color))
                {
                    b.Color = color;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike TryToDerive, this casts directly, so a non-int value throws instead of returning
        /// false.
        /// </summary>
        public void DeriveFrom(Border border)
        {
            LineStyle = (XlLineStyle)border.LineStyle;
            if (LineStyle != XlLineStyle.xlLineStyleNone)
            {
                Weight = (XlBorderWeight)border.Weight;
                if (ExcelColor.TryToDerive(border, out var color))
                {
                    Color = color;
                }
            }
        }

        public void Apply(Borders b)
        {
            if (!IsValid)
            {
                return;
            }
            // The style is written first; for xlLineStyleNone, colour and weight are left
            // untouched.
            b.LineStyle = LineStyle;
            if (LineStyle != XlLineStyle.xlLineStyleNone)
            {
                Color.Apply(b);
                b.Weight = Weight;
            }
        }

        public void Apply(Border b)
        {
            if (!IsValid)
            {
                return;
            }
            b.LineStyle = LineStyle;
            if (LineStyle != XlLineStyle.xlLineStyleNone)
            {
                Color.Apply(b);
                b.Weight = Weight;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is ExcelBorder b && b.Equals(this);
        }

        public static bool operator ==(in ExcelBorder a, in ExcelBorder b)
        {
            return a.Equals(b);
        }

        public override int GetHashCode()
        {
            var result = 81701;
            // The style always contributes; weight and colour are mixed in only when a line is
            // actually drawn, so two none-style borders with different leftover weights hash the
            // same.
            result = result * 389761 + LineStyle.GetHashCode();
            if ((int)LineStyle != 0 && LineStyle != XlLineStyle.xlLineStyleNone)
            {
                result = ((result * 389761) + Weight.GetHashCode()) * 389761 + Color.GetHashCode();
            }
            return result;
        }
    }
}
