/*
 * Shows the results of a calculation flow analysis as a tree and keeps the tree, the model and the
 * cell colours in step. The constructor builds the first tree through the model and only then
 * attaches itself as Model.Form. The radio buttons and the group-by-sheet box rebuild the tree
 * through ShowTree, which records the view and grouping only when the build succeeds, so a
 * cancelled rebuild can put the controls back. Refresh hands both models to Manager before
 * swapping them. On closing, Model.Form decides whether the model and its colours outlive the
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Lormevia.Common;
using log4net;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// The results of a calculation flow analysis: a tree of the cells by kind (and by sheet), each
    /// node with a box that colours its cells. The view switches between inputs/outputs and the
    /// flows of the focus area, which exist only when the focus is narrower than the scope.
    /// Closing with coloured cells asks whether to keep the colours; kept ones stay with the model
    /// for the ribbon's Restore and Keep.
    /// </summary>
    internal class ResultsForm : SelectorForm
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The view and grouping of the tree now shown. Only ShowTree changes them, after a
        /// successful build; the handlers use them to put the controls back when a rebuild is
        /// cancelled.
        /// </summary>
        private ViewMode _viewMode = ViewMode.InputsOutputs;
        private bool _groupBySheet;

        public Model Model { get; private set; }

        protected override string LocationSettingsKey => "FlowResultsFormLocation";

        protected override TreeViewAdv GetTreeView => treeView;

        public ResultsForm(Model model)
            : base(null, App.Window.Handle)
        {
            InitializeComponent();
            Icon = App.Icon;

            Model = model;
            // JobType runs from narrowest to widest, so flows exist only when the focus is
            // narrower than the scope. For example, a Range focus (0) in a Worksheet scope (1)
            // enables this view; equal extents leave it disabled.
            radioInflowsOutflows.Enabled = model.Scope.FocusArea < model.Scope.ScopeArea;
            // The first view is inputs/outputs, where grouping by sheet has no effect; ViewChanged
            // enables the box for the flows view.
            chkGroupBySheet.Enabled = false;
            nodeCheck.ToolTipProvider = new CellTypeToolTips();
            nodeMain.ToolTipProvider = nodeCheck.ToolTipProvider;

            // A cancelled first build leaves nothing to show.
            if (!ShowTree(_viewMode, _groupBySheet, true))
            {
                throw new OperationCanceledException();
            }

            // Set only after a successful first build, so a cancelled constructor never leaves the
            // model pointing at a form with no tree.
            Model.Form = this;
            EventsEnabled = true;
        }

        public override FormulaStyle FormulaStyle
        {
            // Falls back to the base style while no model is set, as during construction.
            get => Model?.FormulaStyle ?? base.FormulaStyle;
            set
            {
                // Ignored until the form shows or while unchanged; otherwise every label is built
                // again in the new style.
                if (Visible && value != Model.FormulaStyle)
                {
                    EntryPoint(() =>
                    {
                        Model.FormulaStyle = value;
                        foreach (var item in Root?.DeepList() ?? Enumerable.Empty<TreeItem>())
                        {
                            item.UpdateLabels();
                        }
                        treeView.FullUpdate();
                    });
                }
            }
        }

        private TreeItem? Root => (treeView.Model as SimpleTreeModel<TreeItem>)?.Root;

        /// <summary>
        /// Shows the tree of the view, keeping the expanded and selected nodes that are still
        /// there; false when the build was cancelled and the tree is left as it was.
        /// </summary>
        private bool ShowTree(ViewMode mode, bool groupBySheet, bool allowCancellation)
        {
            var treeModel = Model.BuildTree(mode, groupBySheet, allowCancellation);
            if (treeModel == null)
            {
                return false;
            }

            // The first build has no old tree to match, so no comparer is passed. Later builds let
            // ResetModel pair old and new nodes, which keeps expansion and selection.
            var comparer = treeView.Model == null ? null : new TreeItemComparer();
            _viewMode = mode;
            _groupBySheet = groupBySheet;
            treeView.ResetModel(treeModel, comparer);
            return true;
        }

        /// <summary>
        /// Analyzes the scope again; the highlights move to the new model's blocks. A cancelled
        /// analysis keeps the old model.
        /// </summary>
        public void RefreshModel()
        {
            // Constructing from the current model runs the analysis again on the same scope. Null
            // Areas means it was cancelled; the form then keeps the old model and tree.
            var newModel = new Model(Model);
            if (newModel.Areas == null)
            {
                return;
            }

            // Manager gets both models before the form switches, so the highlights can move to the
            // new model's blocks.
            Manager.ModelReplaced(Model, newModel);
            Model = newModel;
            // Cancellation is not allowed here: the model is already replaced, so the tree must be
            // rebuilt from it.
            ShowTree(_viewMode, _groupBySheet, false);
        }

        /// <summary>
        /// Brings the boxes in line with the cells after highlights were removed or kept outside
        /// the tree.
        /// </summary>
        public void SyncHighlightState(bool noneLeft)
        {
            var root = Root;
            if (root == null)
            {
                return;
            }

            // With no highlight left, every box is cleared at once; otherwise the tree brings its
            // boxes in line with the model's highlights.
            if (noneLeft)
            {
                root.ClearHighlightState();
            }
            else
            {
                root.SyncHighlightState(true);
            }

            treeView.Invalidate();
        }

        protected override void MoveHighlightToTop()
        {
            base.MoveHighlightToTop();
            Model.MoveHighlightToTop(_viewMode);
        }

        private void ViewChanged(object sender, EventArgs e) =>
            EventEntryPoint(() =>
            {
                // CheckedChanged fires both for the button losing the check and for the one
                // gaining it; only the newly checked button leads to a rebuild.
                if (sender is not RadioButton button || !button.Checked)
                {
                    return;
                }

                var mode = button == radioInflowsOutflows ? ViewMode.InflowsOutflows : ViewMode.InputsOutputs;
                // On a cancelled build, the button of the view still shown is checked again, so
                // the buttons match the tree.
                if (ShowTree(mode, _groupBySheet, true))
                {
                    // Grouping by sheet changes only the flows view.
                    chkGroupBySheet.Enabled = mode == ViewMode.InflowsOutflows;
                }
                else
                {
                    (_viewMode == ViewMode.InflowsOutflows ? radioInflowsOutflows : radioInputsOutputs).Checked = true;
                }
            });

        private void GroupBySheetChanged(object sender, EventArgs e) =>
            EventEntryPoint(() =>
            {
                // A cancelled build puts the box back to the grouping still shown.
                if (!ShowTree(_viewMode, chkGroupBySheet.Checked, true))
                {
                    chkGroupBySheet.Checked = _groupBySheet;
                }
            });

        private void BtnRefresh_Click(object sender, EventArgs e) => EntryPoint(RefreshModel);

        private void BtnClose_Click(object sender, EventArgs e) => Close();

        private void TreeView_SelectionChanged(object sender, EventArgs e) => EventEntryPoint(SelectOnSheet);

        private void TreeView_KeyDown(object sender, KeyEventArgs e) => EntryPoint(() => KeyDownHandler(sender, e));

        /// <summary>
        /// Puts the focus on the tree so that keys and incremental search work there at once.
        /// </summary>
        private void ResultsForm_Load(object sender, EventArgs e) => ActiveControl = treeView;

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // There is nothing to decide if an earlier handler cancelled the close, or if the
            // model no longer belongs to this window.
            if (e.Cancel || Model.Form != this)
            {
                return;
            }

            // With no user close or no Excel to ask in, the window simply lets go of the model.
            if (e.CloseReason != CloseReason.UserClosing || App.ExcelApp == null)
            {
                // Closed by Excel or with the other windows: the colours stay for Restore and Keep.
                Model.Form = null;
                return;
            }

            // Without coloured cells there is nothing to keep, so no question is asked.
            if (Model.HighlightCount() == 0)
            {
                return;
            }

            // Yes keeps the model and its colours, and No lets the colours be removed. Cancel, or
            // closing the message box, keeps the window open.
            switch (MessageBox.Show(this, "Do you want to keep the calculation flow colors in the cells?\n\n" +
                                          "Yes keeps them until you restore or keep them from the ribbon; No restores the cells' own colors now.",
                        "IxnoLor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
            {
                case DialogResult.Yes:
                    // The model leaves the window: Manager keeps it for Restore and Keep.
                    Model.Form = null;
                    break;
                case DialogResult.No:
                    // The window's Closed handler removes the colours.
                    break;
                default:
                    e.Cancel = true;
                    break;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Closed has run by now (Manager removed the colours or kept the model): a model that
            // still holds colours no longer has a window to refresh.
            if (Model.Form == this)
            {
                Model.Form = null;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            // The column is left alone while the form is hidden. For example, a form widened from
            // 500 to 600 pixels makes a 320-pixel first column 420 wide, and Count stays 60.
            if (Visible)
            {
                // Only the first column takes up the change in width.
                treeView.Columns[0].Width += Width - OldSize.Width;
            }

            base.OnResize(e);
        }

        /// <summary>
        /// Matches the nodes of an old and a new tree by TreeItem's own equality, which also pairs
        /// the sheet and kind nodes when grouping by sheet swaps their nesting.
        /// </summary>
        private class TreeItemComparer : IEqualityComparer<object>
        {
            public new bool Equals(object? x, object? y) => x is TreeItem a && y is TreeItem b ? a.Equals(b) : object.Equals(x, y);

            /// <summary>
            /// Every object gets the same hash, so each match is decided by Equals alone, comparing
            /// a node with every candidate.
            /// </summary>
            public int GetHashCode(object obj) => 0;
        }

        /// <summary>The screen tip of the cell type nodes.</summary>
        private class CellTypeToolTips : IToolTipProvider
        {
            /// <summary>
            /// Only cell type nodes carry a tip; sheet nodes and any other node show an empty one.
            /// </summary>
            public string GetToolTip(TreeNodeAdv node, NodeControl nodeControl) =>
                (node.Tag as CellTypeItem)?.ToolTip ?? "";
        }

        #region Designer

        private IContainer components;
        private TreeViewAdv treeView;
        private TreeColumn colMain;
        private TreeColumn colCount;
        private NodeCheckBox nodeCheck;
        private NodeTextBox nodeMain;
        private NodeTextBox nodeCount;
        private RadioButton radioInputsOutputs;
        private RadioButton radioInflowsOutflows;
        private CheckBox chkGroupBySheet;
        private Button btnRefresh;
        private Button btnClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            treeView = new TreeViewAdv();
            colMain = new TreeColumn();
            colCount = new TreeColumn();
            nodeCheck = new NodeCheckBox();
            nodeMain = new NodeTextBox();
            nodeCount = new NodeTextBox();
            radioInputsOutputs = new RadioButton();
            radioInflowsOutflows = new RadioButton();
            chkGroupBySheet = new CheckBox();
            btnRefresh = new Button();
            btnClose = new Button();
            SuspendLayout();
            //
            // radioInputsOutputs
            //
            radioInputsOutputs.AutoSize = true;
            radioInputsOutputs.Checked = true;
            radioInputsOutputs.Location = new Point(8, 6);
            radioInputsOutputs.Name = "radioInputsOutputs";
            radioInputsOutputs.TabIndex = 0;
            radioInputsOutputs.TabStop = true;
            radioInputsOutputs.Text = "&Inputs / outputs";
            radioInputsOutputs.UseVisualStyleBackColor = true;
            radioInputsOutputs.CheckedChanged += new EventHandler(ViewChanged);
            //
            // radioInflowsOutflows
            //
            radioInflowsOutflows.AutoSize = true;
            radioInflowsOutflows.Location = new Point(130, 6);
            radioInflowsOutflows.Name = "radioInflowsOutflows";
            radioInflowsOutflows.TabIndex = 1;
            radioInflowsOutflows.Text = "In&flows / outflows";
            radioInflowsOutflows.UseVisualStyleBackColor = true;
            radioInflowsOutflows.CheckedChanged += new EventHandler(ViewChanged);
            //
            // chkGroupBySheet
            //
            chkGroupBySheet.AutoSize = true;
            chkGroupBySheet.Location = new Point(265, 6);
            chkGroupBySheet.Name = "chkGroupBySheet";
            chkGroupBySheet.TabIndex = 2;
            chkGroupBySheet.Text = "&Group by sheet";
            chkGroupBySheet.UseVisualStyleBackColor = true;
            chkGroupBySheet.CheckedChanged += new EventHandler(GroupBySheetChanged);
            //
            // treeView
            //
            treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeView.BackColor = SystemColors.Window;
            treeView.BorderStyle = BorderStyle.FixedSingle;
            treeView.Columns.Add(colMain);
            treeView.Columns.Add(colCount);
            treeView.FullRowSelect = true;
            treeView.Location = new Point(6, 32);
            treeView.Name = "treeView";
            treeView.NodeControls.Add(nodeCheck);
            treeView.NodeControls.Add(nodeMain);
            treeView.NodeControls.Add(nodeCount);
            treeView.SelectionMode = TreeSelectionMode.Multi;
            treeView.ShowNodeToolTips = true;
            treeView.Size = new Size(400, 280);
            treeView.TabIndex = 3;
            treeView.Text = "TreeView";
            treeView.UseColumns = true;
            treeView.SelectionChanged += new EventHandler(TreeView_SelectionChanged);
            treeView.KeyDown += new KeyEventHandler(TreeView_KeyDown);
            //
            // colMain
            //
            colMain.Header = "Cells";
            colMain.SortOrder = System.Windows.Forms.SortOrder.None;
            colMain.TooltipText = "";
            colMain.Width = 320;
            //
            // colCount
            //
            colCount.Header = "Count";
            colCount.SortOrder = System.Windows.Forms.SortOrder.None;
            colCount.TextAlign = HorizontalAlignment.Right;
            colCount.TooltipText = "Number of blocks";
            colCount.Width = 60;
            //
            // nodeCheck
            //
            nodeCheck.DataPropertyName = "DisplayHighlight";
            nodeCheck.EditEnabled = true;
            nodeCheck.LeftMargin = 0;
            nodeCheck.ParentColumn = colMain;
            //
            // nodeMain
            //
            nodeMain.DataPropertyName = "Display";
            nodeMain.IncrementalSearchEnabled = true;
            nodeMain.LeftMargin = 3;
            nodeMain.ParentColumn = colMain;
            nodeMain.Trimming = StringTrimming.EllipsisCharacter;
            //
            // nodeCount
            //
            nodeCount.DataPropertyName = "DisplayCount";
            nodeCount.LeftMargin = 3;
            nodeCount.ParentColumn = colCount;
            nodeCount.TextAlign = HorizontalAlignment.Right;
            nodeCount.Trimming = StringTrimming.EllipsisCharacter;
            //
            // btnRefresh
            //
            btnRefresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnRefresh.Location = new Point(6, 318);
            btnRefresh.Name = "btnRefresh";
            btnRefresh.Size = new Size(76, 24);
            btnRefresh.TabIndex = 4;
            btnRefresh.Text = "&Refresh";
            btnRefresh.UseVisualStyleBackColor = true;
            btnRefresh.Click += new EventHandler(BtnRefresh_Click);
            //
            // btnClose
            //
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(330, 318);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(76, 24);
            btnClose.TabIndex = 5;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += new EventHandler(BtnClose_Click);
            //
            // ResultsForm
            //
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = btnClose;
            ClientSize = new Size(412, 348);
            Controls.Add(radioInputsOutputs);
            Controls.Add(radioInflowsOutflows);
            Controls.Add(chkGroupBySheet);
            Controls.Add(treeView);
            Controls.Add(btnRefresh);
            Controls.Add(btnClose);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimumSize = new Size(300, 200);
            Name = "ResultsForm";
            Padding = new Padding(2, 1, 2, 3);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "IxnoLor - Calculation Flow";
            Load += new EventHandler(ResultsForm_Load);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
