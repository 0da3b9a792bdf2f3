using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lormevia.Common
{
    public static class WinUtils
    {
        /// <summary>
        /// The location that keeps the bounds on the screen of the window, moved as little as it takes.
        /// </summary>
        public static Point VisibleDesktopLocation(Rectangle bounds, IntPtr window)
        {
            var control = Control.FromHandle(window);
            var area = (control != null ? Screen.FromControl(control) : Screen.FromRectangle(bounds)).WorkingArea;
            int x = Math.Max(area.Left, Math.Min(bounds.X, area.Right - bounds.Width));
            int y = Math.Max(area.Top, Math.Min(bounds.Y, area.Bottom - bounds.Height));
            return new Point(x, y);
        }

        /// <summary>
        /// The controls inside the control that hold no other controls.
        /// </summary>
        public static IEnumerable<Control> GetLeafControls(this Control control) =>
            control.Controls.Cast<Control>().SelectMany(c => c.Controls.Count == 0 ? new[] { c } : c.GetLeafControls());
    }
}
