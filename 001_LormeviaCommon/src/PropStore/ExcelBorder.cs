/*
 * Value type for one border's style: line style, weight and color. A LineStyle of 0, as in a
 * default instance, marks a style that was never set, and Apply does nothing for it. The style can
 * be read from a whole Borders collection or from one Border. Weight and color are read and
 * written only when the line style is not xlLineStyleNone.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace Lormevia.Common.PropStore
{
    public partial struct ExcelBorder
    {
        public XlLineStyle LineStyle { get; set; }
        public XlBorderWeight Weight { get; set; }
        public ExcelColor Color { get; set; }

        public readonly bool IsValid => LineStyle != 0;

        public static bool TryToDerive(Borders borders, out ExcelBorder b)
        {
            b = new ExcelBorder();
            // A line style that is not an int means the collection cannot be read as one style, so
            // derivation fails.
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

                // A color that cannot be read does not fail derivation; Color keeps its default.
                if (ExcelColor.TryToDerive(borders, out ExcelColor c))
                {
                    b.Color = c;
                }
            }
            
            return true;
        }

        public void DeriveFrom(Border border)
        {
            // Unlike TryToDerive, the values here are cast directly without checking their type.
            LineStyle = (XlLineStyle)border.LineStyle;
            if (LineStyle != XlLineStyle.xlLineStyleNone)
            {
                Weight = (XlBorderWeight)border.Weight; 
                if (ExcelColor.TryToDerive(border, out ExcelColor c))
                {
                    Color = c;
                }
            }
        }

        public readonly void Apply(Borders b)
        {
            if (!IsValid)
            {
                return;
            }

            // Line style is set before color and weight.
            b.LineStyle = LineStyle;
            if (LineStyle != XlLineStyle.xlLineStyleNone)
            {
                Color.Apply(b);
                b.Weight = Weight;
            }
        }
        
        public readonly void Apply(Border b)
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
        
        public override readonly bool Equals(object obj) => obj is ExcelBorder b ? b.Equals(this) : false;
        
        public static bool operator ==(in ExcelBorder a, in ExcelBorder b) => a.Equals(b);
        
        public override readonly int GetHashCode()
        {
            int hashCode = 81701;
            hashCode = hashCode * 389761 + LineStyle.GetHashCode();
            // Weight and color count only for a visible line, so two none-style borders hash equal
            // whatever those fields hold.
            if (LineStyle != 0 && LineStyle != XlLineStyle.xlLineStyleNone)
            {
                hashCode = (hashCode * 389761 + Weight.GetHashCode()) * 389761 + Color.GetHashCode();
            }

            return hashCode;
        }
    }
}
