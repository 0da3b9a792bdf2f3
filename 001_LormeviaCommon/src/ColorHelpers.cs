using System.Drawing;

namespace Lormevia.Common
{
    public static class ColorHelpers
    {
        /// <summary>
        /// The colour as Excel stores it: red in the low byte, then green, then blue.
        /// </summary>
        public static int ToBgr(this Color color) => color.R | color.G << 8 | color.B << 16;
    }
}
