// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
    /// <summary>Painting, mouse, keyboard and tooltips.</summary>
    public partial class TreeViewAdv
    {
        private readonly ToolTip _toolTip = new ToolTip();
        private object _toolTipKey;                   // cell or column under the mouse
        private string _toolTipText;
        private readonly Timer _toolTipTimer = new Timer { Interval = 500 };
        private TreeColumn _resizing, _pressed;
        private int _resizeStartX, _resizeStartWidth;
        private string _searchText = "";
        private DateTime _searchTime;

        #region Geometry

        /// <summary>Each column with its left edge and width; without UseColumns one span covers the view.</summary>
        private IEnumerable<(TreeColumn column, int left, int width)> ColumnSpans()
        {
            if (!UseColumns)
            {
                yield return (null, _view.Left, _view.Width);
                yield break;
            }
            int x = _view.Left - _hOffset;
            foreach (var column in Columns)
            {
                yield return (column, x, column.Width);
                x += column.Width;
            }
        }

        /// <summary>The column that holds the indentation and expand boxes: that of the first node control.</summary>
        private TreeColumn IndentColumn => NodeControls.Select(nc => nc.ParentColumn).FirstOrDefault(c => c != null && Columns.Contains(c))
                                         ?? Columns.FirstOrDefault();

        private Rectangle RowBounds(int row) =>
            new Rectangle(_view.Left, _view.Top + HeaderHeight + (row - _firstRow) * RowHeight, _view.Width, RowHeight);

        private int RowAt(Point p)
        {
            int top = _view.Top + HeaderHeight;
            if (p.Y < top || p.Y >= _view.Bottom || p.X < _view.Left || p.X >= _view.Right)
                return -1;
            int row = (p.Y - top) / RowHeight + _firstRow;
            return row < Rows.Count ? row : -1;
        }

        private bool InHeader(Point p) => UseColumns && p.Y >= _view.Top && p.Y < _view.Top + HeaderHeight && p.X >= _view.Left && p.X < _view.Right;

        private TreeColumn ColumnAt(int x) => ColumnSpans().FirstOrDefault(s => x >= s.left && x < s.left + s.width).column;

        private TreeColumn ColumnEdgeAt(int x) => ColumnSpans().FirstOrDefault(s => Math.Abs(x - (s.left + s.width)) <= 3).column;

        /// <summary>The cell of each node control in a row, and the slot of its expand box.</summary>
        private List<(NodeControl control, Rectangle bounds)> GetCells(TreeNodeAdv node, Rectangle row, out Rectangle glyph)
        {
            var cells = new List<(NodeControl, Rectangle)>();
            var treeColumn = UseColumns ? IndentColumn : null;
            glyph = Rectangle.Empty;
            foreach (var (column, left, width) in ColumnSpans())
            {
                int x = left, right = left + width;
                if (column == treeColumn)
                {
                    glyph = new Rectangle(x + (node.Level - 1) * Indent, row.Y, Indent, row.Height);
                    x = glyph.Right;
                }
                var controls = NodeControls.Where(nc => column == null || nc.ParentColumn == column).ToList();
                for (int i = 0; i < controls.Count; i++)
                {
                    x += controls[i].LeftMargin;
                    int w = i == controls.Count - 1 ? right - x
                          : controls[i] is BaseTextControl text ? TextRenderer.MeasureText(text.GetLabel(node), Font).Width + 2
                          : controls[i] is NodeCheckBox check ? check.Width : 0;
                    cells.Add((controls[i], new Rectangle(x, row.Y, Math.Max(0, w), row.Height)));
                    x += w;
                }
            }
            return cells;
        }

        #endregion

        #region Painting

        protected override void OnPaint(PaintEventArgs e)
        {
            if (_rowsDirty)
                UpdateLayout();
            var g = e.Graphics;
            if (BackgroundPaintMode == BackgroundPaintMode.Gradient && ClientSize.Width > 0 && ClientSize.Height > 0)
                using (var brush = new LinearGradientBrush(ClientRectangle, BackColor, BackColor2, LinearGradientMode.Vertical))
                    g.FillRectangle(brush, ClientRectangle);
            else
                using (var brush = new SolidBrush(BackColor))
                    g.FillRectangle(brush, ClientRectangle);

            var rowsArea = Rectangle.FromLTRB(_view.Left, _view.Top + HeaderHeight, _view.Right, Math.Max(_view.Top + HeaderHeight, _view.Bottom));
            g.SetClip(rowsArea);
            for (int i = _firstRow; i < Rows.Count; i++)
            {
                var bounds = RowBounds(i);
                if (bounds.Top >= rowsArea.Bottom)
                    break;
                if (bounds.IntersectsWith(e.ClipRectangle))
                    DrawRow(g, Rows[i], bounds);
            }
            g.ResetClip();

            if (UseColumns)
                DrawHeaders(g, new Rectangle(_view.Left, _view.Top, _view.Width, HeaderHeight));
            if (_vBar.Visible && _hBar.Visible)
                g.FillRectangle(SystemBrushes.Control, _vBar.Left, _hBar.Top, _vBar.Width, _hBar.Height);
            if (BorderStyle == BorderStyle.FixedSingle)
                ControlPaint.DrawBorder(g, ClientRectangle, SystemColors.WindowFrame, ButtonBorderStyle.Solid);
            else if (BorderStyle == BorderStyle.Fixed3D)
                ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.Sunken);
            base.OnPaint(e);
        }

        private void DrawRow(Graphics g, TreeNodeAdv node, Rectangle row)
        {
            var cells = GetCells(node, row, out var glyph);
            bool focused = Focused;
            var mode = !node.Selected ? DrawSelectionMode.None
                     : !focused ? DrawSelectionMode.Inactive
                     : FullRowSelect ? DrawSelectionMode.FullRowSelect : DrawSelectionMode.Active;
            if (node.Selected)
            {
                using (var brush = new SolidBrush(focused ? HighlightColorActive : HighlightColorInactive))
                {
                    if (FullRowSelect)
                        g.FillRectangle(brush, row);
                    else
                        foreach (var cell in cells)
                            g.FillRectangle(brush, cell.bounds);
                }
            }

            if (node.Children.Count > 0 && glyph.Width > 0)
                DrawGlyph(g, glyph, node.IsExpanded);

            foreach (var (control, bounds) in cells)
            {
                if (control is NodeCheckBox check)
                    check.Draw(g, node, bounds, Enabled);
                if (!(control is BaseTextControl text))
                    continue;
                var color = !Enabled ? SystemColors.GrayText
                          : mode == DrawSelectionMode.Active || mode == DrawSelectionMode.FullRowSelect ? SystemColors.HighlightText
                          : ForeColor;
                var args = new DrawEventArgs(node, new DrawContext { DrawSelection = mode }, Font, color);
                DrawControl?.Invoke(this, args);
                TextRenderer.DrawText(g, text.GetLabel(node), args.Font ?? Font, bounds, args.TextColor, text.FormatFlags);
            }

            if (focused && node == _current)
                ControlPaint.DrawFocusRectangle(g, row);
        }

        private void DrawGlyph(Graphics g, Rectangle slot, bool expanded)
        {
            var box = new Rectangle(slot.X + (slot.Width - 9) / 2, slot.Y + (slot.Height - 9) / 2, 8, 8);
            using (var back = new SolidBrush(BackColor))
                g.FillRectangle(back, box);
            using (var pen = new Pen(LineColor))
                g.DrawRectangle(pen, box);
            using (var pen = new Pen(ForeColor))
            {
                g.DrawLine(pen, box.X + 2, box.Y + 4, box.Right - 2, box.Y + 4);
                if (!expanded)
                    g.DrawLine(pen, box.X + 4, box.Y + 2, box.X + 4, box.Bottom - 2);
            }
        }

        private void DrawHeaders(Graphics g, Rectangle area)
        {
            g.FillRectangle(SystemBrushes.Control, area);
            g.SetClip(area);
            foreach (var (column, left, width) in ColumnSpans())
            {
                var bounds = new Rectangle(left, area.Y, width, area.Height);
                var flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                          | (column.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right
                           : column.TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
                TextRenderer.DrawText(g, column.Header, Font, Rectangle.Inflate(bounds, -4, 0), SystemColors.ControlText, flags);
                g.DrawLine(SystemPens.ControlDark, bounds.Right - 1, bounds.Top + 2, bounds.Right - 1, bounds.Bottom - 3);
            }
            g.ResetClip();
            g.DrawLine(SystemPens.ControlDark, area.Left, area.Bottom - 1, area.Right, area.Bottom - 1);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        #endregion

        #region Mouse

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _toolTip.Hide(this);
            if (!Focused)
                Focus();
            if (InHeader(e.Location))
            {
                if (e.Button != MouseButtons.Left)
                    return;
                _resizing = ColumnEdgeAt(e.X);
                _resizeStartX = e.X;
                _resizeStartWidth = _resizing?.Width ?? 0;
                // A press away from a column edge only marks that column for a click on release.
                // Dragging a header never moves the column here, unlike the library's column
                // reordering when AllowColumnReorder is set.
                _pressed = _resizing == null ? ColumnAt(e.X) : null;
                return;
            }

            int row = RowAt(e.Location);
            if (row < 0)
                return;
            var node = Rows[row];
            var cells = GetCells(node, RowBounds(row), out var glyph);
            if (e.Button == MouseButtons.Left && glyph.Contains(e.Location) && node.Children.Count > 0)
                ToggleByUser(node);
            else if (e.Button == MouseButtons.Left && cells.Any(c => c.control is NodeCheckBox check && c.bounds.Contains(e.Location) && check.Click(node, c.bounds, e.Location)))
                return;
            else if (e.Button == MouseButtons.Left)
                SelectByUser(node, ModifierKeys);
            else if (e.Button == MouseButtons.Right && !node.Selected)
                SelectByUser(node, Keys.None);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_resizing != null)
            {
                _resizing.Width = _resizeStartWidth + e.X - _resizeStartX;
                return;
            }
            Cursor = InHeader(e.Location) && ColumnEdgeAt(e.X) != null ? Cursors.VSplit : Cursors.Default;
            UpdateToolTip(e.Location);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            var pressed = _pressed;
            _pressed = _resizing = null;
            if (pressed != null && InHeader(e.Location) && ColumnAt(e.X) == pressed)
                ColumnClicked?.Invoke(this, new TreeColumnEventArgs(pressed));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int row = RowAt(e.Location);
            if (row < 0 || e.Button != MouseButtons.Left)
                return;
            var node = Rows[row];
            GetCells(node, RowBounds(row), out var glyph);
            if (glyph.Contains(e.Location) && node.Children.Count > 0)
                return;     // each click of the box already toggled it
            NodeMouseDoubleClick?.Invoke(this, new TreeNodeAdvMouseEventArgs(e, node));
            if (IsMyNode(node) && node.Children.Count > 0)
                ToggleByUser(node);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int lines = SystemInformation.MouseWheelScrollLines;
            _firstRow -= e.Delta * (lines > 0 ? lines : PageRows) / 120;
            Relayout();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _toolTipKey = _toolTipText = null;
            _toolTipTimer.Stop();
            _toolTip.Hide(this);
        }

        private void ShowToolTip()
        {
            _toolTipTimer.Stop();
            var p = PointToClient(Cursor.Position);
            if (!string.IsNullOrEmpty(_toolTipText) && ClientRectangle.Contains(p))
                _toolTip.Show(_toolTipText, this, p.X, p.Y + 20);
        }

        private void UpdateToolTip(Point p)
        {
            object key = null;
            string text = null;
            if (InHeader(p))
            {
                var column = ColumnAt(p.X);
                key = column;
                text = column?.TooltipText;
            }
            else if (ShowNodeToolTips && RowAt(p) is int row && row >= 0)
            {
                var node = Rows[row];
                foreach (var (control, bounds) in GetCells(node, RowBounds(row), out _))
                {
                    if (!bounds.Contains(p))
                        continue;
                    key = (node, control);
                    var provider = control.ToolTipProvider ?? DefaultToolTipProvider;
                    if (provider != null)
                        text = provider.GetToolTip(node, control);
                    else if (control is BaseTextControl textControl)
                    {
                        var label = textControl.GetLabel(node);
                        if (TextRenderer.MeasureText(label, Font).Width > bounds.Width)
                            text = label;
                    }
                    break;
                }
            }
            if (Equals(key, _toolTipKey))
                return;
            // A new cell or header: hide the old tip and wait for the mouse to rest again.
            _toolTipKey = key;
            _toolTipText = text;
            _toolTip.Hide(this);
            _toolTipTimer.Stop();
            if (!string.IsNullOrEmpty(text))
                _toolTipTimer.Start();
        }

        #endregion

        #region Keyboard and user actions

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && NodeControls.OfType<NodeCheckBox>().FirstOrDefault() is NodeCheckBox check && check.KeyDown(e))
                e.Handled = e.SuppressKeyPress = true;
            if (e.Handled || Rows.Count == 0)
                return;
            int row = RowOf(_current);
            var node = row >= 0 ? _current : null;
            int? target = null;
            switch (e.KeyCode)
            {
                case Keys.Up: target = row - 1; break;
                case Keys.Down: target = row + 1; break;
                case Keys.Home: target = 0; break;
                case Keys.End: target = Rows.Count - 1; break;
                case Keys.PageUp: target = row - PageRows; break;
                case Keys.PageDown: target = row + PageRows; break;
                case Keys.Left:
                    if (node == null)
                        target = 0;
                    else if (node.IsExpanded && node.Children.Count > 0)
                        ToggleByUser(node);
                    else if (node.Parent != Root)
                        target = RowOf(node.Parent);
                    break;
                case Keys.Right:
                    if (node == null)
                        target = 0;
                    else if (node.Children.Count > 0 && !node.IsExpanded)
                        node.Expand();
                    else if (node.Children.Count > 0)
                        target = row + 1;
                    break;
                default:
                    return;
            }
            e.Handled = true;
            if (target == null)
                return;
            var to = Rows[Math.Max(0, Math.Min(target.Value, Rows.Count - 1))];
            if (SelectionMode == TreeSelectionMode.Multi && e.Modifiers == Keys.Control)
                CurrentNode = to;
            else
                SelectByUser(to, e.Modifiers);
            EnsureVisible(to);
        }

        /// <summary>Typing selects the next row whose searchable text starts with the letters typed within a second.</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            var search = NodeControls.OfType<BaseTextControl>().FirstOrDefault(c => c.IncrementalSearchEnabled);
            if (e.Handled || char.IsControl(e.KeyChar) || search == null || Rows.Count == 0)
                return;
            var now = DateTime.UtcNow;
            _searchText = (now - _searchTime).TotalSeconds < 1 ? _searchText + e.KeyChar : e.KeyChar.ToString();
            _searchTime = now;
            int start = Math.Max(0, RowOf(_current)) + (_searchText.Length == 1 ? 1 : 0);
            for (int i = 0; i < Rows.Count; i++)
            {
                var node = Rows[(start + i) % Rows.Count];
                if (search.GetLabel(node).StartsWith(_searchText, StringComparison.CurrentCultureIgnoreCase))
                {
                    SelectedNode = node;
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>A click or arrow key on a node: Ctrl toggles it, Shift selects the rows from the anchor (Multi only).</summary>
        private void SelectByUser(TreeNodeAdv node, Keys modifiers)
        {
            bool multi = SelectionMode == TreeSelectionMode.Multi;
            int anchor = RowOf(_anchor), row = RowOf(node);
            if (multi && modifiers.HasFlag(Keys.Shift) && anchor >= 0 && row >= 0)
            {
                BeginUpdate();
                if (!modifiers.HasFlag(Keys.Control))
                    ClearSelection();
                for (int i = Math.Min(anchor, row); i <= Math.Max(anchor, row); i++)
                    SetSelected(Rows[i], true);
                CurrentNode = node;
                EndUpdate();
            }
            else if (multi && modifiers.HasFlag(Keys.Control))
            {
                BeginUpdate();
                SetSelected(node, !node.Selected);
                CurrentNode = node;
                _anchor = node;
                EndUpdate();
            }
            else
                SelectedNode = node;
        }

        /// <summary>Expands or collapses; collapsing above the current node makes this node the selected one.</summary>
        private void ToggleByUser(TreeNodeAdv node)
        {
            if (!node.IsExpanded)
            {
                node.Expand();
                return;
            }
            node.Collapse();
            for (var p = _current?.Parent; p != null; p = p.Parent)
                if (p == node)
                {
                    SelectedNode = node;
                    break;
                }
        }

        #endregion
    }
}
