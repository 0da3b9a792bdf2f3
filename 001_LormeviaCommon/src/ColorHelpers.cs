using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Lormevia.Common
{
    public static class ColorHelpers
    {
        /// <summary>
        /// The colour as Excel stores it: red in the low byte, then green, then blue.
        /// </summary>
        public static int ToBgr(this Color color) => color.R | color.G << 8 | color.B << 16;

        /// <summary>
        /// Colours written as a list of ARGB numbers separated by commas or semicolons, as a colour
        /// picker's custom colours were once stored.
        /// </summary>
        public static Color[] DecodeColorArray(string s) =>
            (s ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(c => Color.FromArgb(int.Parse(c.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture)))
                .ToArray();
    }
}
