/*
 * Splits rectangle a into its overlap with b and the bands of a outside that overlap, so the parts
 * tile a without overlapping.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Lormevia.Common
{
    public static class RectangleSplit
    {
        public static IReadOnlyList<Rectangle> GetNonOverlappingParts(this Rectangle a, Rectangle b)
        {
            // Holds at most the overlap plus four bands.
            var parts = new List<Rectangle>(5);

            var intersection = Rectangle.Intersect(a, b);
            // With no overlap, a is returned whole.
            if (intersection.IsEmpty)
            {
                parts.Add(a);
                return parts;
            }

            parts.Add(intersection);
            if (intersection.Top > a.Top)
            {
                // The top and bottom bands span a's full width. This covers the corners, so the
                // side bands only need the overlap's height.
                parts.Add(new Rectangle(a.Left, a.Top, a.Width, intersection.Top - a.Top));
            }
            if (intersection.Bottom < a.Bottom)
            {
                parts.Add(new Rectangle(a.Left, intersection.Bottom, a.Width, a.Bottom - intersection.Bottom));
            }
            if (intersection.Right < a.Right)
            {
                // Example: with a=(0,0,10,10) and b=(5,5,10,10), the overlap is (5,5,5,5), the top
                // band is (0,0,10,5) and the left band is (0,5,5,5).
                parts.Add(new Rectangle(intersection.Right, intersection.Top, a.Right - intersection.Right, intersection.Height));
            }
            if (intersection.Left > a.Left)
            {
                parts.Add(new Rectangle(a.Left, intersection.Top, intersection.Left - a.Left, intersection.Height));
            }

            return parts;
        }
    }
}
