/*
 * Pairs a range with a color as an immutable value, with equality and hashing that take both parts
 * into account.
 */
using System;

namespace IxnoLor
{
    internal readonly partial struct ColoredRange
    {
        public FastRange Range { get; }
        public ExcelColor Color {get;}

        public ColoredRange(FastRange range, ExcelColor color)
        {
            Range = range;
            Color = color;
        }
        public override int GetHashCode() 
        {
            // Mixes the range hash in before the color hash, each step multiplied by the same
            // constant, so both fields affect the result.
            return (unchecked(1769129 * 8449517) + Range.GetHashCode()) * 8449517 + Color.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // Null or any other type compares unequal.
            return obj is ColoredRange b ? this==b : false;
        }
        public bool Equals(ColoredRange other)
        {
            return this == other;
        }

        public static bool operator !=(ColoredRange a, ColoredRange b)
        {
            return !(a == b);
        }
    }
}
