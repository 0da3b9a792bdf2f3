/*
 * Draws a two-pixel etched line, dark over light, at the depth of the top padding and across the
 * whole width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Controls
{
    /// <summary>
    /// A horizontal etched line across the control's width, below its top padding.
    /// </summary>
    public class LineSeparator : Control
    {
        public LineSeparator()
        {
            // Focus passes over it, and ResizeRedraw repaints the line across the new width
            // whenever the control is resized.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            TabStop = false;
        }

        protected override Size DefaultSize => new Size(100, 4);

        protected override void OnPaint(PaintEventArgs e)
        {
            int y = Padding.Top;
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, Width, y);
            e.Graphics.DrawLine(SystemPens.ControlLightLight, 0, y + 1, Width, y + 1);
            base.OnPaint(e);
        }
    }
}
