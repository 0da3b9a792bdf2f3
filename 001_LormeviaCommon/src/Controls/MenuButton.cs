using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Controls
{
    /// <summary>
    /// A button with a drop-down arrow that shows its Menu below itself when clicked. Without a Menu it
    /// is a plain button (no arrow, no menu); Click is raised either way.
    /// </summary>
    public class MenuButton : Button
    {
        private ContextMenuStrip? _menu;
        private bool _arrowVisible = true;
        private ArrowDirection _arrowDirection = ArrowDirection.Down;
        private int _arrowHeight = 4;

        public ContextMenuStrip? Menu
        {
            get => _menu;
            set { _menu = value; Invalidate(); }
        }

        public bool ArrowVisible
        {
            get => _arrowVisible;
            set { _arrowVisible = value; Invalidate(); }
        }

        public ArrowDirection ArrowDirection
        {
            get => _arrowDirection;
            set { _arrowDirection = value; Invalidate(); }
        }

        public int ArrowHeight
        {
            get => _arrowHeight;
            set { _arrowHeight = value; Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Menu?.Show(this, new Point(0, Height));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Menu == null || !ArrowVisible)
                return;

            // The arrow sits at the right, ArrowHeight deep and twice as wide, centred vertically.
            int h = ArrowHeight, cx = Width - 8 - h, cy = Height / 2;
            Point[] arrow = ArrowDirection switch
            {
                ArrowDirection.Up => new[] { new Point(cx - h, cy + h / 2), new Point(cx + h, cy + h / 2), new Point(cx, cy - h / 2 - 1) },
                ArrowDirection.Left => new[] { new Point(cx + h / 2, cy - h), new Point(cx + h / 2, cy + h), new Point(cx - h / 2 - 1, cy) },
                ArrowDirection.Right => new[] { new Point(cx - h / 2, cy - h), new Point(cx - h / 2, cy + h), new Point(cx + h / 2 + 1, cy) },
                _ => new[] { new Point(cx - h, cy - h / 2), new Point(cx + h, cy - h / 2), new Point(cx, cy + h / 2 + 1) },
            };
            using var brush = new SolidBrush(Enabled ? ForeColor : SystemColors.GrayText);
            e.Graphics.FillPolygon(brush, arrow);
        }
    }
}
