/*
 * Carries the colour chosen in a ColorPicker to ColorSelected handlers.
 */
using System;
using System.Drawing;

namespace Lormevia.Controls.ColorPicker
{
    public class ColorSelectedArg : EventArgs
    {
        public ColorSelectedArg(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }
}
