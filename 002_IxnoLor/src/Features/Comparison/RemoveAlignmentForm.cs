/*
 * Shows an AlignmentModel as a multi-select tree, with a range label and a count in each row, and
 * lets the user remove the selected alignment items. The constructor binds the model, makes the
 * form its Owner, and selects and expands the first top-level node. After a removal the form
 * closes if no items remain. Otherwise it reselects a node: the model's FailedItem if that is
 * visible, else the deepest node matching the old selection path by Index. Form size and
 * column-width ratios are loaded and saved through App.Settings under
 * AlignmentRangesFormParams.Key.
 */
using System;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Lormevia.Common;
using System.Linq;
using System.Drawing;

namespace IxnoLor.Features.Comparison
{
    internal class RemoveAlignmentForm : SelectorForm
    {
        AlignmentModel _model;

        private System.ComponentModel.IContainer components;
        private Button btnOK;
        private TreeViewAdv treeView;
        private TreeColumn colMain;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeMain;
        private TreeColumn colCount;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeCount;
        private ToolTip toolTip;
        private Button btnRemove;

        protected override string LocationSettingsKey => "RemoveAlignmentFormLocation";

        public RemoveAlignmentForm(AlignmentModel model)
            : base(null, App.Window.Handle)
        {
            InitializeComponent();

            // Any Types value other than exactly Rows or Columns gives the "Rows / Columns" title.
            Text = "IxnoLor - Alignment " +
                (model.Types == Alignment.Rows ? "Rows" :
                 model.Types == Alignment.Columns ? "Columns" : "Rows / Columns");

            _model = model;
            _model.Owner = this;
            treeView.Model = model;

            // First() needs the model to have at least one top-level node, or it throws.
            treeView.SelectedNode = treeView.Root.Children.First();
            treeView.SelectedNode.Expand();
        }

        protected override Aga.Controls.Tree.TreeViewAdv GetTreeView => treeView;

        private void TreeView_KeyDown(object sender, KeyEventArgs e) =>
            EntryPoint(() => KeyDownHandler(sender, e));

        private void BtnOK_Click(object sender, EventArgs e) => Close();

        private void TreeForm_Load(object sender, EventArgs e) => ActiveControl = treeView;

        private void TreeView_SelectionChanged(object sender, EventArgs e) => EntryPoint(SelectOnSheet);

        public override FormulaStyle FormulaStyle
        {
            get
            {
                return _model.FormulaStyle;
            }
            set
            {
                // The new value is ignored while the form is hidden or when it equals the model's
                // current style. Otherwise the style is set and the tree is fully redrawn.
                if (Visible && value != _model.FormulaStyle)
                    EntryPoint(() =>
                    {
                        _model.FormulaStyle = value;
                        treeView.FullUpdate();
                    });
            }
        }

        protected override void OnResize(EventArgs e)
        {
            if (Visible)
            {
                // The first column takes up the whole change in form width, measured as Width
                // minus OldSize.Width.
                treeView.Columns[0].Width += Width - OldSize.Width;
            }

            base.OnResize(e); // Resize must occur after changig column widths to prevent SizeGrip artifacts or strange TreeControl redraw
        }

        protected override object GetFormParams(bool load, bool save)
        {
            // Settings are read only when load is true. If nothing is read, the current size is
            // used and each column width becomes a ratio of the form width, rounded to two places;
            // for example, a 315 px column in a 500 px form gives 0.63.
            var fp = load ? App.Settings.Load<AlignmentRangesFormParams>(AlignmentRangesFormParams.Key) : null;

            if (fp == null)
                fp = new AlignmentRangesFormParams
                {
                    Size = Size,
                    ColumnWidthRatios = treeView.Columns.Select(c => Math.Round((double)c.Width / Width, 2)).ToArray()
                };

            // Whichever params were found or built are written back.
            if (save)
                App.Settings.Save(fp, AlignmentRangesFormParams.Key);

            return fp;
        }

        protected override void ApplyFormParams(object formParams)
        {
            // Any other params type throws.
            if (!(formParams is AlignmentRangesFormParams fp))
                throw new UnexpectedException("Incorrect form params");

            Size = fp.Size;

            // Ratios are applied only when the saved count matches the current columns, so a
            // mismatched set still restores the size but keeps the widths. For example, 0.63 * 600
            // gives 378 px.
            if (treeView.Columns.Count == fp.ColumnWidthRatios.Length)
            {
                for (int c = 0; c < fp.ColumnWidthRatios.Length; c++)
                {
                    treeView.Columns[c].Width = (int)(Size.Width * fp.ColumnWidthRatios[c]);
                }
            }
        }

        protected override void OnUserFocusIn()
        {
            // Regaining focus rebuilds the tree and model so that changes made elsewhere show up.
            _model.Root.RefreshTree(true);
            _model.Refresh();

            base.OnUserFocusIn();
        }

        /// <summary>
        /// The persisted shape of the form's size and column ratios; the ratios are stored in JSON
        /// under the short name CWR.
        /// </summary>
        class AlignmentRangesFormParams
        {
            public const string Key = "RemoveAlignmentFormParams";

            public required Size Size { get; init; }

            [System.Text.Json.Serialization.JsonPropertyName("CWR")]
            public required double[] ColumnWidthRatios { get; init; }
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (treeView.SelectedNodes.Count > 0)
            {
                EntryPoint(() =>
                {
                    // The path is captured before removal because the tree changes afterwards; it
                    // is used to find a nearby node to select.
                    var path = treeView.GetPath(treeView.SelectedNode);
                    try
                    {
                        _model.RemoveAlignment(treeView.SelectedNodes.Select(n => ((AlignmentItem)n.Tag)));
                    }
                    finally
                    {
                        // This runs even when RemoveAlignment throws, so the tree is still
                        // refreshed and a selection restored.
                        if (_model.Root.Count == 0)
                            Close(); 
                        else
                        {
                            _model.Refresh();

                            var node = _model.FailedItem != null && !_model.FailedItem.IsHidden ?
                                treeView.FindNodeByTag(_model.FailedItem) : treeView.FindDeepestMatchingNode(  path,
                                Lormevia.Common.ProjectionEqualityComparer<object>.Create<int>(item => ((AlignmentItem)item).Index));

                            // The loop expands along the way and descends to the first leaf, so a
                            // leaf ends up selected.
                            while (node.Children.Count > 0)
                            {
                                node.Expand();
                                node = node.Children[0];
                            }

                            treeView.SelectedNode = node;
                        }
                    }
                });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            btnOK = new Button();
            treeView = new TreeViewAdv();
            colMain = new TreeColumn();
            colCount = new TreeColumn();
            nodeMain = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            nodeCount = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            toolTip = new ToolTip(components);
            btnRemove = new Button();
            SuspendLayout();
            // 
            // btnOK
            // 
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.Cancel;
            btnOK.Location = new Point(411, 260);
            btnOK.Margin = new Padding(3, 1, 3, 2);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(76, 24);
            btnOK.TabIndex = 3;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new EventHandler(BtnOK_Click);
            // 
            // treeView
            // 
            treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeView.BackColor = SystemColors.Window;
            treeView.BackColor2 = SystemColors.Window;
            treeView.BackgroundPaintMode = default(BackgroundPaintMode);
            treeView.BorderStyle = BorderStyle.FixedSingle;
            treeView.Columns.Add(colMain);
            treeView.Columns.Add(colCount);
            treeView.CurrentNode = null;
            treeView.DefaultToolTipProvider = null;
            treeView.DragDropMarkColor = Color.Black;
            treeView.FullRowSelect = true;
            treeView.HighlightColorActive = SystemColors.Highlight;
            treeView.HighlightColorInactive = SystemColors.ButtonFace;
            treeView.LineColor = SystemColors.ControlDark;
            treeView.Location = new Point(6, 7);
            treeView.Margin = new Padding(4, 6, 4, 3);
            treeView.Model = null;
            treeView.Name = "treeView";
            treeView.NodeControls.Add(nodeMain);
            treeView.NodeControls.Add(nodeCount);
            treeView.OnVisibleOverride = null;
            treeView.SelectedNode = null;
            treeView.SelectionMode = TreeSelectionMode.Multi;
            treeView.Size = new Size(480, 249);
            treeView.TabIndex = 0;
            treeView.Text = "TreeView";
            treeView.UseColumns = true;
            treeView.SelectionChanged += new EventHandler(TreeView_SelectionChanged);
            treeView.KeyDown += new KeyEventHandler(TreeView_KeyDown);
            // 
            // colMain
            // 
            colMain.Header = "Range";
            colMain.SortOrder = System.Windows.Forms.SortOrder.None;
            colMain.TooltipText = "";
            colMain.Width = 315;
            // 
            // colCount
            // 
            colCount.Header = "Count";
            colCount.SortOrder = System.Windows.Forms.SortOrder.None;
            colCount.TextAlign = HorizontalAlignment.Right;
            colCount.TooltipText = "Click to change alignment";
            colCount.Width = 60;
            // 
            // nodeMain
            // 
            nodeMain.DataPropertyName = "Label";
            nodeMain.IncrementalSearchEnabled = true;
            nodeMain.LeftMargin = 3;
            nodeMain.ParentColumn = colMain;
            nodeMain.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // nodeCount
            // 
            nodeCount.DataPropertyName = "Count";
            nodeCount.IncrementalSearchEnabled = true;
            nodeCount.LeftMargin = 3;
            nodeCount.ParentColumn = colCount;
            nodeCount.TextAlign = HorizontalAlignment.Right;
            nodeCount.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // btnRemove
            // 
            btnRemove.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnRemove.Location = new Point(5, 260);
            btnRemove.Margin = new Padding(3, 1, 3, 2);
            btnRemove.Name = "btnRemove";
            btnRemove.Size = new Size(76, 24);
            btnRemove.TabIndex = 1;
            btnRemove.Text = "&Remove";
            btnRemove.UseVisualStyleBackColor = true;
            btnRemove.Click += new EventHandler(BtnRemove_Click);
            // 
            // RemoveAlignmentForm
            // 
            AcceptButton = btnOK;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = btnOK;
            ClientSize = new Size(492, 289);
            Controls.Add(btnRemove);
            Controls.Add(btnOK);
            Controls.Add(treeView);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimumSize = new Size(280, 150);
            Name = "RemoveAlignmentForm";
            Padding = new Padding(2, 1, 2, 3);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "IxnoLor - Alignment Rows / Columns";
            Load += new EventHandler(TreeForm_Load);
            ResumeLayout(false);
        }
    }
}
