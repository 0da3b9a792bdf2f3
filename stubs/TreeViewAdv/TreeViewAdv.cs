// Stand-in for the Aga.Controls tree view (TreeViewAdv) library, written from this project's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Aga.Controls.Tree.NodeControls;

namespace Aga.Controls.Tree
{
    /// <summary>
    /// A tree with columns, read from an ITreeModel. Its invisible Root holds the top-level nodes;
    /// node controls draw the cells of each row. This part holds the model, node, selection and
    /// layout logic; TreeViewAdv.Input.cs holds painting, mouse and keyboard handling.
    /// </summary>
    public partial class TreeViewAdv : Control
    {
        private const int Indent = 16;

        private ITreeModel _model;
        private readonly List<TreeNodeAdv> _selection = new List<TreeNodeAdv>();
        private readonly List<TreeNodeAdv> _rows = new List<TreeNodeAdv>();
        private bool _rowsDirty = true;
        private TreeNodeAdv _current;
        private TreeNodeAdv _anchor;                  // start of a Shift range
        private int _updateCount;
        private bool _layoutPending, _selectionChangedPending;
        private int _firstRow, _hOffset;
        private Rectangle _view;                      // header and rows, inside border and scroll bars
        private readonly VScrollBar _vBar = new VBar { TabStop = false, Visible = false };
        private readonly HScrollBar _hBar = new HBar { TabStop = false, Visible = false };

        private bool _useColumns, _fullRowSelect;
        private int _columnHeaderHeight = 20;
        private BorderStyle _borderStyle = BorderStyle.Fixed3D;
        private BackgroundPaintMode _backgroundPaintMode;
        private Color _backColor2 = SystemColors.Window;
        private Color _highlightColorActive = SystemColors.Highlight;
        private Color _highlightColorInactive = SystemColors.ButtonFace;
        private Color _lineColor = SystemColors.ControlDark;
        private Func<TreeNodeAdv, bool> _onVisibleOverride;

        public TreeViewAdv()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            Columns = new OwnedCollection<TreeColumn>((c, add) => c.Owner = add ? this : null, FullUpdate);
            NodeControls = new OwnedCollection<NodeControl>((c, add) => c.Parent = add ? this : null, FullUpdate);
            SelectedNodes = _selection.AsReadOnly();
            Root = new TreeNodeAdv(this, null, null) { IsExpanded = true };
            BackColor = SystemColors.Window;
            _vBar.ValueChanged += (s, e) => { if (_firstRow != _vBar.Value) { _firstRow = _vBar.Value; Invalidate(); } };
            _hBar.ValueChanged += (s, e) => { if (_hOffset != _hBar.Value) { _hOffset = _hBar.Value; Invalidate(); } };
            _toolTipTimer.Tick += (s, e) => ShowToolTip();
            Controls.Add(_vBar);
            Controls.Add(_hBar);
            FullUpdate();
        }

        #region Events

        /// <summary>Raised when the selected nodes or the current node change (once per BeginUpdate/EndUpdate).</summary>
        public event EventHandler SelectionChanged;

        /// <summary>Raised before each text cell is drawn; handlers may change the font and text colour.</summary>
        public event EventHandler<DrawEventArgs> DrawControl;

        /// <summary>Raised when a column header is clicked (not when its edge is dragged).</summary>
        public event EventHandler<TreeColumnEventArgs> ColumnClicked;

        /// <summary>Raised when a row is double-clicked, before the node is expanded or collapsed.</summary>
        public event EventHandler<TreeNodeAdvMouseEventArgs> NodeMouseDoubleClick;

        #endregion

        #region Appearance properties

        public Collection<TreeColumn> Columns { get; }

        public Collection<NodeControl> NodeControls { get; }

        /// <summary>Lays the node controls out in Columns under a header row; otherwise side by side.</summary>
        public bool UseColumns { get => _useColumns; set => Set(ref _useColumns, value); }

        public int ColumnHeaderHeight { get => _columnHeaderHeight; set => Set(ref _columnHeaderHeight, Math.Max(0, value)); }

        public bool FullRowSelect { get => _fullRowSelect; set => Set(ref _fullRowSelect, value); }

        public TreeSelectionMode SelectionMode { get; set; }

        public bool ShowNodeToolTips { get; set; }

        /// <summary>Gives node tooltips for node controls without their own ToolTipProvider. With
        /// neither, a text cell too narrow for its text shows the text.</summary>
        public IToolTipProvider DefaultToolTipProvider { get; set; }

        /// <summary>Kept for the callers; the stand-in has no column dragging.</summary>
        public bool AllowColumnReorder { get; set; }

        /// <summary>Kept for the callers; the stand-in has no drag and drop.</summary>
        public Color DragDropMarkColor { get; set; } = Color.Black;

        public BorderStyle BorderStyle { get => _borderStyle; set => Set(ref _borderStyle, value); }

        public BackgroundPaintMode BackgroundPaintMode { get => _backgroundPaintMode; set => Set(ref _backgroundPaintMode, value); }

        /// <summary>Bottom colour of the Gradient background.</summary>
        public Color BackColor2 { get => _backColor2; set => Set(ref _backColor2, value); }

        public Color HighlightColorActive { get => _highlightColorActive; set => Set(ref _highlightColorActive, value); }

        public Color HighlightColorInactive { get => _highlightColorInactive; set => Set(ref _highlightColorInactive, value); }

        /// <summary>Colour of the expand/collapse boxes.</summary>
        public Color LineColor { get => _lineColor; set => Set(ref _lineColor, value); }

        /// <summary>When set, only nodes for which it returns true are shown (with their subtrees).</summary>
        public Func<TreeNodeAdv, bool> OnVisibleOverride { get => _onVisibleOverride; set => Set(ref _onVisibleOverride, value); }

        private void Set<T>(ref T field, T value)
        {
            field = value;
            FullUpdate();
        }

        internal int RowHeight => Math.Max(16, Font.Height + 4);

        private int HeaderHeight => UseColumns ? ColumnHeaderHeight : 0;

        private int PageRows => Math.Max(1, (_view.Height - HeaderHeight) / RowHeight);

        #endregion

        #region Model and nodes

        /// <summary>
        /// Setting a model, even the same one again, rebuilds all nodes, collapsed and unselected,
        /// without raising SelectionChanged.
        /// </summary>
        public ITreeModel Model
        {
            get => _model;
            set
            {
                if (_model != null)
                {
                    _model.NodesChanged -= OnModelChanged;
                    _model.NodesInserted -= OnModelChanged;
                    _model.NodesRemoved -= OnModelChanged;
                    _model.StructureChanged -= OnModelChanged;
                }
                _model = value;
                if (_model != null)
                {
                    _model.NodesChanged += OnModelChanged;
                    _model.NodesInserted += OnModelChanged;
                    _model.NodesRemoved += OnModelChanged;
                    _model.StructureChanged += OnModelChanged;
                }
                _selection.Clear();
                Detach(Root);
                _current = _anchor = null;
                Root = new TreeNodeAdv(this, null, null) { IsExpanded = true };
                _firstRow = _hOffset = 0;
                FullUpdate();
            }
        }

        /// <summary>The invisible node above the top-level nodes; it has no Tag and is always expanded.</summary>
        public TreeNodeAdv Root { get; private set; }

        /// <summary>Every node below Root, parents before children, loading collapsed branches too.</summary>
        public IEnumerable<TreeNodeAdv> AllNodes
        {
            get
            {
                var stack = new Stack<IEnumerator<TreeNodeAdv>>();
                stack.Push(Root.Children.GetEnumerator());
                while (stack.Count > 0)
                {
                    var it = stack.Peek();
                    if (!it.MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    yield return it.Current;
                    stack.Push(it.Current.Children.GetEnumerator());
                }
            }
        }

        /// <summary>The node whose Tag is the given object, else the first whose Tag equals it.</summary>
        public TreeNodeAdv FindNodeByTag(object tag)
        {
            if (tag == null)
                return null;
            TreeNodeAdv equal = null;
            foreach (var node in AllNodes)
            {
                if (ReferenceEquals(node.Tag, tag))
                    return node;
                if (equal == null && Equals(node.Tag, tag))
                    equal = node;
            }
            return equal;
        }

        /// <summary>The tags from the top-level node down to the node; empty for Root or null.</summary>
        public TreePath GetPath(TreeNodeAdv node)
        {
            var tags = new List<object>();
            for (; node != null && node.Parent != null; node = node.Parent)
                tags.Add(node.Tag);
            tags.Reverse();
            return tags.Count == 0 ? TreePath.Empty : new TreePath(tags.ToArray());
        }

        /// <summary>Whether the node still belongs to this tree (not dropped by a model change).</summary>
        public bool IsMyNode(TreeNodeAdv node)
        {
            if (node == null || node.Tree != this)
                return false;
            for (; node != Root; node = node.Parent)
                if (node == null || node.Removed)
                    return false;
            return true;
        }

        internal void EnsureChildren(TreeNodeAdv node)
        {
            if (node.ChildList != null)
                return;
            var list = new List<TreeNodeAdv>();
            foreach (var tag in ReadChildren(node))
                list.Add(new TreeNodeAdv(this, node, tag) { Index = list.Count });
            node.SetChildren(list);
        }

        private IEnumerable ReadChildren(TreeNodeAdv node)
        {
            // IsLeaf is never asked about the empty path: some models cannot answer it.
            if (_model == null || node.Removed)
                return new object[0];
            var path = GetPath(node);
            if (node != Root && _model.IsLeaf(path))
                return new object[0];
            return _model.GetChildren(path) ?? new object[0];
        }

        /// <summary>
        /// Every model event re-reads the children of the node at its path. Loaded children whose
        /// tags are equal to new ones are kept, with their state, and are re-read in turn.
        /// </summary>
        private void OnModelChanged(object sender, TreePathEventArgs e)
        {
            var node = Root;
            foreach (var tag in e.Path.FullPath)
            {
                node = node.ChildList?.FirstOrDefault(c => Equals(c.Tag, tag));
                if (node == null)
                    return;     // not loaded: read when first needed
            }

            int selected = _selection.Count;
            var current = _current;
            Resync(node);
            FullUpdate();
            if (selected != _selection.Count || current != _current)
                OnSelectionChanged();
        }

        private void Resync(TreeNodeAdv node)
        {
            if (node.ChildList == null)
                return;
            var pool = new Dictionary<object, Queue<TreeNodeAdv>>();
            foreach (var child in node.ChildList.Where(c => c.Tag != null))
            {
                if (!pool.TryGetValue(child.Tag, out var queue))
                    pool[child.Tag] = queue = new Queue<TreeNodeAdv>();
                queue.Enqueue(child);
            }

            var list = new List<TreeNodeAdv>();
            foreach (var tag in ReadChildren(node))
            {
                TreeNodeAdv child;
                if (tag != null && pool.TryGetValue(tag, out var queue) && queue.Count > 0)
                {
                    child = queue.Dequeue();
                    child.Tag = tag;
                    Resync(child);
                }
                else
                    child = new TreeNodeAdv(this, node, tag);
                child.Index = list.Count;
                list.Add(child);
            }
            foreach (var old in pool.Values.SelectMany(q => q))
                Detach(old);
            node.SetChildren(list);
        }

        /// <summary>Marks a node and its loaded descendants as gone and drops them from the selection;
        /// their IsSelected and IsExpanded still tell the state they had.</summary>
        private void Detach(TreeNodeAdv node)
        {
            var stack = new Stack<TreeNodeAdv>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                n.Removed = true;
                if (n.Selected)
                    _selection.Remove(n);   // the node keeps its own flags: callers compare old and new nodes
                if (n == _current)
                    _current = null;
                if (n == _anchor)
                    _anchor = null;
                foreach (var child in n.ChildList ?? Enumerable.Empty<TreeNodeAdv>())
                    stack.Push(child);
            }
        }

        internal void OnExpandedChanged() => FullUpdate();

        #endregion

        #region Selection

        /// <summary>Selected nodes in the order they were selected.</summary>
        public ReadOnlyCollection<TreeNodeAdv> SelectedNodes { get; }

        /// <summary>
        /// Gets the current node when selected, else the first selected node. Setting selects only
        /// that node (none for null), makes it current and scrolls it into view.
        /// </summary>
        public TreeNodeAdv SelectedNode
        {
            get => _current != null && _current.Selected ? _current : _selection.FirstOrDefault();
            set
            {
                if (value != null && !IsMyNode(value))
                    return;
                if (value != null && _selection.Count == 1 && _selection[0] == value && _current == value)
                {
                    EnsureVisible(value);
                    return;
                }
                BeginUpdate();
                try
                {
                    ClearSelection();
                    if (value != null)
                        SetSelected(value, true);
                    CurrentNode = value;
                    _anchor = value;
                    EnsureVisible(value);
                }
                finally
                {
                    EndUpdate();
                }
            }
        }

        /// <summary>The node with the keyboard focus; setting it leaves the selection as it is.</summary>
        public TreeNodeAdv CurrentNode
        {
            get => _current;
            set
            {
                if (value != null && !IsMyNode(value) || value == _current)
                    return;
                _current = value;
                OnSelectionChanged();
            }
        }

        internal void SetSelected(TreeNodeAdv node, bool value)
        {
            if (node.Selected == value || node == Root || !IsMyNode(node))
                return;
            BeginUpdate();
            if (value && SelectionMode == TreeSelectionMode.Single)
                ClearSelection();
            node.Selected = value;
            if (value)
                _selection.Add(node);
            else
                _selection.Remove(node);
            OnSelectionChanged();
            EndUpdate();
        }

        private void ClearSelection()
        {
            if (_selection.Count == 0)
                return;
            foreach (var node in _selection)
                node.Selected = false;
            _selection.Clear();
            OnSelectionChanged();
        }

        private void OnSelectionChanged()
        {
            Invalidate();
            _selectionChangedPending = true;
            if (_updateCount > 0)
                return;
            _selectionChangedPending = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Update and layout

        /// <summary>Holds back layout and SelectionChanged until the matching EndUpdate.</summary>
        public void BeginUpdate() => _updateCount++;

        public void EndUpdate()
        {
            if (_updateCount == 0 || --_updateCount > 0)
                return;
            if (_layoutPending)
                Relayout();
            if (_selectionChangedPending)
                OnSelectionChanged();
        }

        /// <summary>Rebuilds the rows from the loaded nodes and repaints; labels are read anew.</summary>
        public void FullUpdate()
        {
            _rowsDirty = true;
            Relayout();
        }

        private void Relayout()
        {
            if (_updateCount > 0 || Columns == null)
            {
                _layoutPending = true;
                return;
            }
            _layoutPending = false;
            UpdateLayout();
            Invalidate();
        }

        /// <summary>Expands the node's parents and scrolls its row into view.</summary>
        public void EnsureVisible(TreeNodeAdv node)
        {
            if (!IsMyNode(node))
                return;
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
                parent.Expand();
            int row = RowOf(node);
            if (row < 0)
                return;
            if (row < _firstRow)
                _firstRow = row;
            else if (row >= _firstRow + PageRows)
                _firstRow = row - PageRows + 1;
            Relayout();
        }

        /// <summary>The shown nodes, top to bottom.</summary>
        private List<TreeNodeAdv> Rows
        {
            get
            {
                if (_rowsDirty)
                {
                    _rowsDirty = false;
                    foreach (var node in _rows)
                        node.Row = -1;
                    _rows.Clear();
                    AddRows(Root);
                }
                return _rows;
            }
        }

        private void AddRows(TreeNodeAdv parent)
        {
            foreach (var node in parent.Children)
            {
                if (OnVisibleOverride != null && !OnVisibleOverride(node))
                    continue;
                node.Row = _rows.Count;
                _rows.Add(node);
                if (node.IsExpanded)
                    AddRows(node);
            }
        }

        private int RowOf(TreeNodeAdv node)
        {
            var rows = Rows;
            return node != null && node.Row >= 0 && node.Row < rows.Count && rows[node.Row] == node ? node.Row : -1;
        }

        private int BorderWidth => BorderStyle == BorderStyle.FixedSingle ? 1 : BorderStyle == BorderStyle.Fixed3D ? 2 : 0;

        private int ColumnsWidth => UseColumns ? Columns.Sum(c => c.Width) : 0;

        /// <summary>Places the scroll bars and keeps the scroll position in range.</summary>
        private void UpdateLayout()
        {
            int rowCount = Rows.Count, border = BorderWidth;
            var content = new Rectangle(border, border, Math.Max(0, ClientSize.Width - 2 * border), Math.Max(0, ClientSize.Height - 2 * border));
            int vWidth = SystemInformation.VerticalScrollBarWidth, hHeight = SystemInformation.HorizontalScrollBarHeight;
            bool needV = false, needH = false;
            for (int pass = 0; pass < 2; pass++)
            {
                needV = rowCount * RowHeight > content.Height - HeaderHeight - (needH ? hHeight : 0);
                needH = ColumnsWidth > content.Width - (needV ? vWidth : 0);
            }
            _view = new Rectangle(content.X, content.Y, Math.Max(0, content.Width - (needV ? vWidth : 0)),
                                  Math.Max(0, content.Height - (needH ? hHeight : 0)));
            _firstRow = Math.Max(0, Math.Min(_firstRow, rowCount - PageRows));
            _hOffset = Math.Max(0, Math.Min(_hOffset, ColumnsWidth - _view.Width));

            _vBar.Visible = needV;
            if (needV)
            {
                _vBar.SetBounds(_view.Right, content.Y, vWidth, _view.Height);
                _vBar.LargeChange = PageRows;
                _vBar.Maximum = rowCount - 1;
                _vBar.Value = _firstRow;
            }
            _hBar.Visible = needH;
            if (needH)
            {
                _hBar.SetBounds(content.X, _view.Bottom, _view.Width, hHeight);
                _hBar.LargeChange = Math.Max(1, _view.Width);
                _hBar.SmallChange = 20;
                _hBar.Maximum = ColumnsWidth - 1;
                _hBar.Value = _hOffset;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Relayout();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Model = null;
                _toolTip.Dispose();
                _toolTipTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }

    // Scroll bars that leave the keyboard focus with the tree.
    internal sealed class VBar : VScrollBar { public VBar() => SetStyle(ControlStyles.Selectable, false); }
    internal sealed class HBar : HScrollBar { public HBar() => SetStyle(ControlStyles.Selectable, false); }
}
