using System.Drawing;

namespace Lormevia.Controls.ColorPicker
{
    /// <summary>
    /// A named block of colours in the ColorPicker: Colors[i, j] is shown at column i, row j.
    /// </summary>
    public class Palette
    {
        public string Name { get; set; }

        public Color[,] Colors { get; set; }
    }
}
