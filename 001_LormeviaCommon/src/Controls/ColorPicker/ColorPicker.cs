/*
 * Lays out the palettes, the custom colours and the "More Colors..." row as rectangles once, in
 * LayoutCells, then paints, hit-tests and moves the keyboard over those same lists, so drawing and
 * input always agree. Setup, CustomColors and font changes rebuild the layout. A click, Enter or
 * Space, or the colour dialog goes through Activate to Choose, which sets Color, repaints, raises
 * ColorChanged and then ColorSelected. _hot indexes the highlighted entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Lormevia.Controls.ColorPicker
{
    /// <summary>
    /// A grid of colours: each palette under its name, then the custom colours, then "More Colors...",
    /// which opens the colour dialog and adds its colour to the custom colours. Choosing a colour sets
    /// Color and raises ColorSelected. The control sizes itself to its content.
    /// </summary>
    public class ColorPicker : Control
    {
        /// <summary>
        /// Pixel sizes of the grid; MaxCustomColors caps the list built after the colour dialog.
        /// </summary>
        private const int CellSize = 13, CellGap = 2, Pad = 6, MaxCustomColors = 16;

        private Palette[] _palettes = Array.Empty<Palette>();
        private Color[] _customColors = Array.Empty<Color>();
        /// <summary>
        /// Every swatch in drawing order; its indexes are what _hot, HitTest and the arrow keys
        /// use.
        /// </summary>
        private readonly List<(Rectangle Rect, Color Color)> _cells = new List<(Rectangle, Color)>();
        private readonly List<(Rectangle Rect, string Text)> _headers = new List<(Rectangle, string)>();
        private Rectangle _moreColors;
        /// <summary>
        /// Grid width in cells: the widest palette, at least 8; custom colours wrap at it.
        /// </summary>
        private int _columns;
        /// <summary>Index into _cells of the cell under the mouse or keyboard; _cells.Count is "More Colors...".</summary>
        private int _hot = -1;

        public ColorPicker()
        {
            // The control paints everything itself, double-buffered; Selectable lets it take focus
            // for the keyboard.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = SystemColors.Window;
            // Even empty, the control gets a size holding just the "More Colors..." row.
            LayoutCells();
        }

        public event EventHandler<ColorSelectedArg>? ColorSelected;

        /// <summary>Tells the ColorPickerButton to repaint its swatch.</summary>
        internal event EventHandler? ColorChanged;

        public Color Color { get; private set; }

        public Color[] CustomColors
        {
            get => _customColors;
            set
            {
                // Null becomes empty so LayoutCells and ChooseMoreColors can use Length without
                // checks.
                _customColors = value ?? Array.Empty<Color>();
                LayoutCells();
            }
        }

        /// <param name="mode">See ColorPickerMode.</param>
        public void Setup(Color color, Palette[] palettes, Color[] customColors, ColorPickerMode mode = ColorPickerMode.Normal)
        {
            _palettes = palettes ?? Array.Empty<Palette>();
            _customColors = customColors ?? Array.Empty<Color>();
            // SetColor, not Choose: the button's swatch updates, but ColorSelected, which closes
            // the drop-down, is not raised.
            SetColor(color);
            LayoutCells();
        }

        private void SetColor(Color color)
        {
            Color = color;
            Invalidate();
            ColorChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Choose(Color color)
        {
            SetColor(color);
            ColorSelected?.Invoke(this, new ColorSelectedArg(color));
        }

        private void LayoutCells()
        {
            _cells.Clear();
            _headers.Clear();
            // Palettes 10 and 5 wide give 10 columns; with no palettes DefaultIfEmpty yields 0, so
            // 8, and width is 8 * 15 - 2 = 118.
            _columns = Math.Max(8, _palettes.Select(p => p.Colors.GetLength(0)).DefaultIfEmpty().Max());
            int width = _columns * (CellSize + CellGap) - CellGap;
            int headerHeight = Font.Height + 4;
            int y = 0;

            void Header(string text)
            {
                _headers.Add((new Rectangle(0, y, width + 2 * Pad, headerHeight), text));
                y += headerHeight + Pad / 2;
            }

            foreach (var palette in _palettes)
            {
                Header(palette.Name);
                int rows = palette.Colors.GetLength(1);
                for (int j = 0; j < rows; j++)
                {
                    for (int i = 0; i < palette.Colors.GetLength(0); i++)
                        _cells.Add((new Rectangle(Pad + i * (CellSize + CellGap), y, CellSize, CellSize), palette.Colors[i, j]));
                    // As in Excel, the first row of a block of shades stands apart from the shades.
                    y += CellSize + (j == 0 && rows > 1 ? 2 * CellGap + 1 : CellGap);
                }
                // The last row already added CellGap; this swaps it for Pad before the next
                // header.
                y += Pad - CellGap;
            }
            if (_customColors.Length > 0)
            {
                Header("Custom Colors");
                for (int k = 0; k < _customColors.Length; k++)
                    _cells.Add((new Rectangle(Pad + k % _columns * (CellSize + CellGap), y + k / _columns * (CellSize + CellGap), CellSize, CellSize), _customColors[k]));
                // Rows are rounded up: 10 custom colours in 8 columns take 2 rows, so y grows by 2
                // * 15 - 2 + 6 = 34.
                y += (_customColors.Length + _columns - 1) / _columns * (CellSize + CellGap) - CellGap + Pad;
            }
            _moreColors = new Rectangle(1, y, width + 2 * Pad - 2, headerHeight + 2);
            // Indexes change with the layout, so an old _hot could name another cell or none.
            _hot = -1;
            // GetPreferredSize returns this size, so the hosting drop-down fits the content.
            Size = new Size(width + 2 * Pad, y + _moreColors.Height + 1);
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposedSize) => Size;

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            LayoutCells();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            foreach (var (rect, text) in _headers)
            {
                g.FillRectangle(SystemBrushes.Control, rect);
                TextRenderer.DrawText(g, text, Font, new Rectangle(rect.X + Pad, rect.Y, rect.Width - Pad, rect.Height), SystemColors.ControlText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            // Matched by ARGB, first cell only, so a colour in two palettes is framed once; an
            // empty Color frames nothing.
            int chosen = _cells.FindIndex(c => c.Color.ToArgb() == Color.ToArgb() && !Color.IsEmpty);
            for (int k = 0; k < _cells.Count; k++)
            {
                var (rect, color) = _cells[k];
                using (var brush = new SolidBrush(color))
                    g.FillRectangle(brush, rect);
                g.DrawRectangle(SystemPens.ControlDark, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                if (k == chosen || k == _hot)
                {
                    var frame = Rectangle.Inflate(rect, 1, 1);
                    // The hot frame uses the highlight colour and is drawn in place of the chosen
                    // frame.
                    using var pen = new Pen(k == _hot ? SystemColors.Highlight : SystemColors.ControlText, 2);
                    g.DrawRectangle(pen, frame.X, frame.Y, frame.Width - 1, frame.Height - 1);
                }
            }
            bool moreHot = _hot == _cells.Count;
            if (moreHot)
                g.FillRectangle(SystemBrushes.Highlight, _moreColors);
            TextRenderer.DrawText(g, "More Colors...", Font, new Rectangle(_moreColors.X + Pad, _moreColors.Y, _moreColors.Width - Pad, _moreColors.Height),
                moreHot ? SystemColors.HighlightText : SystemColors.ControlText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// "More Colors..." is tested first; cells are inflated by 1 so their frames count, and a
        /// point in a gap gives -1.
        /// </summary>
        private int HitTest(Point p) =>
            _moreColors.Contains(p) ? _cells.Count : _cells.FindIndex(c => Rectangle.Inflate(c.Rect, 1, 1).Contains(p));

        private void SetHot(int hot)
        {
            // Mouse moves inside the same cell cause no repaint.
            if (hot == _hot)
                return;
            _hot = hot;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHot(HitTest(e.Location));
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            SetHot(-1);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left)
                Activate(HitTest(e.Location));
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // The button focuses the picker when it drops down: the keyboard starts on the current
            // colour, else on index 0, which is "More Colors..." when there are no cells.
            if (_hot < 0)
                SetHot(Math.Max(0, _cells.FindIndex(c => c.Color.ToArgb() == Color.ToArgb())));
        }

        /// <summary>
        /// Claimed here so the arrows, Enter and Space reach OnKeyDown instead of moving focus or
        /// pressing a default button.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) =>
            keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Enter or Keys.Space || base.IsInputKey(keyData);

        /// <summary>
        /// Arrows move between the cells as they stand on screen ("More Colors..." is below the last
        /// row); Enter or Space chooses.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // The last index, _cells.Count, is "More Colors...".
            int count = _cells.Count + 1;
            Rectangle Rect(int k) => k == _cells.Count ? _moreColors : _cells[k].Rect;
            // With nothing hot, vertical moves start from the first cell.
            Rectangle current = Rect(Math.Max(_hot, 0));
            // Left and Right wrap: Left from 0 goes to "More Colors..."; Right from -1 goes to 0.
            // Up and Down pick the nearest row wholly above or below, then the cell nearest in
            // left edge; none there gives null, and the key is left unhandled.
            int? next = e.KeyCode switch
            {
                Keys.Left => (_hot - 1 + count) % count,
                Keys.Right => (_hot + 1) % count,
                Keys.Up => Enumerable.Range(0, count).Where(k => Rect(k).Bottom <= current.Top)
                    .OrderByDescending(k => Rect(k).Top).ThenBy(k => Math.Abs(Rect(k).Left - current.Left)).Cast<int?>().FirstOrDefault(),
                Keys.Down => Enumerable.Range(0, count).Where(k => Rect(k).Top >= current.Bottom)
                    .OrderBy(k => Rect(k).Top).ThenBy(k => Math.Abs(Rect(k).Left - current.Left)).Cast<int?>().FirstOrDefault(),
                _ => null,
            };
            if (next != null)
                SetHot(next.Value);
            else if (e.KeyCode is Keys.Enter or Keys.Space)
                Activate(_hot);
            else
                return;
            // Only keys acted on are marked handled; others return above and go on as usual.
            e.Handled = true;
        }

        private void Activate(int index)
        {
            // -1, from a gap or Enter with nothing hot, does nothing.
            if (index >= 0 && index < _cells.Count)
                Choose(_cells[index].Color);
            else if (index == _cells.Count)
                ChooseMoreColors();
        }

        /// <summary>
        /// The dialog starts from the current colour and the custom colours. Its colour then leads the
        /// custom colours, followed by those the dialog kept (without the white it fills empty slots
        /// with).
        /// </summary>
        private void ChooseMoreColors()
        {
            // The drop-down is closed before the dialog opens, so the dialog is owned by the form
            // of the strip holding the button, or else by the picker's own form.
            var dropDown = Parent as ToolStripDropDown;
            IWin32Window? owner = dropDown?.OwnerItem?.Owner?.FindForm() ?? FindForm();
            dropDown?.Close(ToolStripDropDownCloseReason.ItemClicked);

            // ToWin32 converts to the COLORREF values the dialog's custom colours use.
            using var dialog = new ColorDialog
            {
                Color = Color,
                FullOpen = true,
                CustomColors = _customColors.Select(ColorTranslator.ToWin32).ToArray(),
            };
            if (dialog.ShowDialog(owner) != DialogResult.OK)
                return;

            var kept = dialog.CustomColors.Select(ColorTranslator.FromWin32).ToList();
            // Trailing whites are trimmed only past the count passed in: 3 colours in, 16 back
            // with 13 white at the end, leaves 3, so whites among those kept stay.
            while (kept.Count > _customColors.Length && kept[kept.Count - 1].ToArgb() == Color.White.ToArgb())
                kept.RemoveAt(kept.Count - 1);
            // The new colour leads, later duplicates by ARGB are dropped, the list is capped at
            // 16, and the setter lays the grid out again before Choose frames the colour.
            CustomColors = new[] { dialog.Color }.Concat(kept)
                .GroupBy(c => c.ToArgb()).Select(grp => grp.First()).Take(MaxCustomColors).ToArray();
            Choose(dialog.Color);
        }
    }
}
