using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Controls.ColorPicker
{
    /// <summary>
    /// A drop-down button that shows the current colour of its ColorPicker as its image and drops the
    /// picker down; choosing a colour closes it.
    /// </summary>
    public class ColorPickerButton : ToolStripDropDownButton
    {
        private Bitmap? _swatch;

        public ColorPickerButton()
        {
            ColorPicker = new ColorPicker();
            var host = new ToolStripControlHost(ColorPicker) { Margin = Padding.Empty, Padding = Padding.Empty };
            var dropDown = new ToolStripDropDown();
            dropDown.Items.Add(host);
            DropDown = dropDown;

            ColorPicker.ColorChanged += (s, e) => UpdateSwatch();
            ColorPicker.ColorSelected += (s, e) => HideDropDown();
            DropDownOpened += (s, e) => ColorPicker.Focus();
        }

        public ColorPicker ColorPicker { get; }

        private void UpdateSwatch()
        {
            Size size = Owner?.ImageScalingSize ?? new Size(16, 16);
            var swatch = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(swatch))
            {
                if (!ColorPicker.Color.IsEmpty)
                {
                    using var brush = new SolidBrush(ColorPicker.Color);
                    g.FillRectangle(brush, 0, 0, size.Width, size.Height);
                }
                g.DrawRectangle(SystemPens.ControlDark, 0, 0, size.Width - 1, size.Height - 1);
            }
            // The swatch replaces the designer's placeholder image, and none of it is transparent.
            ImageTransparentColor = Color.Empty;
            Image = swatch;
            _swatch?.Dispose();
            _swatch = swatch;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DropDown.Dispose();
                _swatch?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
