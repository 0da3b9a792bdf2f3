/*
 * Shows an Excel range and its areas as a tree in a tool window, with one top node for the whole
 * range and a child per area, built by ExploreLocationModel with the parent's formula style. The
 * constructor picks the first selected node and records the index and corner in PositionMemory.
 * Selection changes select on the sheet and report the current area's index and remembered corner
 * back to the parent selector form. Window size and column widths are stored in and restored from
 * App.Settings under a fixed key.
 */
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Lormevia.Common;
using IxnoLor.Features.Formulas;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace IxnoLor.Features
{
    internal class ExploreLocationForm : SelectorForm
    {
        /// <summary>
        /// Persisted layout: column widths are kept as fractions of the form width, rounded to two
        /// decimals and serialized under the short name "CWR".
        /// </summary>
        class RangeAreasFormParams
        {
            public const string Key = nameof(RangeAreasFormParams);

            public required Size Size { get; init; }
            [JsonPropertyName("CWR")] public required double[] ColumnWidthRatios { get; init; }
        }

        private readonly ExploreLocationModel _model;
        private IContainer components;
        private Button btnOK;
        private TreeViewAdv treeView;
        private TreeColumn colMain;
        private NodeTextBox nodeMain;
        private TreeColumn colCount;
        private NodeTextBox nodeCount;
        private ToolTip toolTip;

        public ExploreLocationForm(SelectorForm parent, nint excelWindow, Range range, bool navigatingByArea, int index, ArrowFlags corner)
            : base(parent, excelWindow)
        {
            InitializeComponent();

            // The options font replaces the designer font unless small font is chosen, and text
            // scaling runs after that so it sees the final font.
            if (!ExplorerOptions.SmallFont)
            {
                treeView.Font = ExplorerOptions.GetTreeViewFont();
            }
            ApplyTextScaling();

            _model = new ExploreLocationModel(range, parent.FormulaStyle);
            treeView.Model = _model;

            // The model has one top node for the whole range; it is expanded only when it has area
            // children.
            TreeNodeAdv root = treeView.Root.Children.First();
            if (root.Children.Count > 0)
            {
                root.Expand();
            }

            // Only non-default positions are recorded; index 0 with corner 0 adds nothing.
            if (index > 0 || corner != 0)
            {
                PositionMemory[range] = (index, corner);
            }

            // The index check keeps a stale index from reading past the areas; the tree node and
            // model item are taken at the same index, so both child lists must be in the same
            // order.
            if (navigatingByArea && root.Children.Count > 0 && index < root.Children.Count)
            {
                TreeNodeAdv node = root.Children[index];
                ExploreLocationItem item = _model.Root.Children[index];

                treeView.SelectedNode = node;
                if (corner != 0)
                {
                    PositionMemory[item.Range] = (0, corner);
                }

                LastSelectedRange = item.Range;
            }
            else
            {
                treeView.SelectedNode = root;
                LastSelectedRange = range;
            }
        }

        protected override TreeViewAdv GetTreeView => treeView;

        private void TreeView_KeyDown(object sender, KeyEventArgs e) =>
            EventEntryPoint(() => KeyDownHandler(sender, e));

        private void BtnOK_Click(object sender, EventArgs e) => Close();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (DesignMode) return;

            EntryPoint(() =>
            {
                this.ActiveControl = treeView;

                EventsEnabled = true;
            });
        }

        protected override void ExploreCurrentLocation()
        {
            // Goes on only when two or more nodes are selected and the top node is not one of
            // them.
            if (treeView.Root.Children.First().IsSelected || treeView.SelectedNodes.Count < 2)
            {
                return;
            }

            base.ExploreCurrentLocation();
        }

        public override void UpdateActiveCellPosition(Range range, int index, ArrowFlags corner, bool navigatingByArea)
        {
            base.UpdateActiveCellPosition(range, index, corner, navigatingByArea);

            var parent = (SelectorForm)Parent;

            if (parent.Visible
                && treeView.CurrentNode != null
                && treeView.CurrentNode != treeView.Root.Children.First())
            {
                // CurrentNode.Index is the area's position among its siblings, so the parent
                // learns which area of its range is active.
                parent.UpdateActiveCellPosition(_model.Root.Range, treeView.CurrentNode.Index, corner, true);
            }
        }

        private void TreeView_SelectionChanged(object sender, EventArgs e) => EventEntryPoint(() =>
        {
            SelectOnSheet();

            var parent = (SelectorForm)Parent;

            if (parent.Visible)
            {
                ExploreLocationItem? item = treeView.CurrentNode?.Tag as ExploreLocationItem;
                if (item != null && item != _model.Root)
                {
                    // On a miss, memory stays the default tuple, so the corner passed on is 0.
                    PositionMemory.TryGetValue(item.Range, out var memory);
                    parent.UpdateActiveCellPosition(_model.Root.Range, treeView.CurrentNode!.Index, memory.corner, true);
                }
            }
        });

        public override FormulaStyle FormulaStyle
        {
            get => _model.FormulaStyle;
            set
            {
                // Nothing changes while hidden or when the style is the same; otherwise the model
                // is switched and the tree redrawn.
                if (Visible && value != _model.FormulaStyle)
                {
                    this.WithoutEvents(() =>
                    {
                        _model.FormulaStyle = value;
                        treeView.FullUpdate();
                    });
                }
            }
        }

        protected override void OnResize(EventArgs e)
        {
            if (Visible)
            {
                // Only the Location column absorbs the width change: widening the form from 405 to
                // 505 takes that column from 315 to 415.
                treeView.Columns[0].Width += Width - OldSize.Width;
            }

            base.OnResize(e);
        }

        protected override object? GetFormParams(bool load, bool save)
        {
            // When loading finds nothing, or when not loading, the current layout is used: width
            // 405 with columns 315 and 60 gives ratios 0.78 and 0.15.
            var param = load
                ? App.Settings.Load<RangeAreasFormParams>(RangeAreasFormParams.Key)
                : null;

            param ??= new RangeAreasFormParams
            {
                Size = Size,
                ColumnWidthRatios = [.. treeView.Columns.Select(c => Math.Round((double)c.Width / Width, 2))],
            };

            if (save)
            {
                App.Settings.Save(param, RangeAreasFormParams.Key);
            }

            return param;
        }

        protected override void ApplyFormParams(object? formParams)
        {
            var parameters = formParams as RangeAreasFormParams
                ?? throw new UnexpectedException("Incorrect form params");

            Size = parameters.Size;
            // Ratios are applied only if the column count matches; the cast truncates, so 405 ×
            // 0.78 = 315.9 becomes 315.
            if (treeView.Columns.Count == parameters.ColumnWidthRatios.Length)
            {
                for (int c = 0; c < parameters.ColumnWidthRatios.Length; ++c)
                {
                    treeView.Columns[c].Width = (int)(Size.Width * parameters.ColumnWidthRatios[c]);
                }
            }
        }

        protected override void OnUserFocusIn()
        {
            treeView.FullUpdate();

            base.OnUserFocusIn();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The OK button is both accept and cancel button with DialogResult Cancel, so Enter and
        /// Escape both close the window; multi selection is what lets ExploreCurrentLocation see
        /// several nodes.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            btnOK = new Button();
            treeView = new TreeViewAdv();
            colMain = new TreeColumn();
            colCount = new TreeColumn();
            nodeMain = new NodeTextBox();
            nodeCount = new NodeTextBox();
            toolTip = new ToolTip(components);
            SuspendLayout();
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.Cancel;
            btnOK.Location = new Point(324, 260);
            btnOK.Margin = new Padding(3, 1, 3, 2);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(76, 24);
            btnOK.TabIndex = 3;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += BtnOK_Click;
            treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeView.BackColor = SystemColors.Window;
            treeView.BackColor2 = SystemColors.Window;
            treeView.BackgroundPaintMode = BackgroundPaintMode.Gradient;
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
            treeView.Size = new Size(393, 249);
            treeView.TabIndex = 0;
            treeView.Text = "TreeView";
            treeView.UseColumns = true;
            treeView.SelectionChanged += TreeView_SelectionChanged;
            treeView.KeyDown += TreeView_KeyDown;
            colMain.Header = "Location";
            colMain.SortOrder = SortOrder.None;
            colMain.TooltipText = "";
            colMain.Width = 315;
            colCount.Header = "Cells";
            colCount.SortOrder = SortOrder.None;
            colCount.TextAlign = HorizontalAlignment.Right;
            colCount.TooltipText = "Click to change alignment";
            colCount.Width = 60;
            nodeMain.DataPropertyName = "Label";
            nodeMain.IncrementalSearchEnabled = true;
            nodeMain.LeftMargin = 3;
            nodeMain.ParentColumn = colMain;
            nodeMain.Trimming = StringTrimming.EllipsisCharacter;
            nodeCount.DataPropertyName = "DisplayCount";
            nodeCount.IncrementalSearchEnabled = true;
            nodeCount.LeftMargin = 3;
            nodeCount.ParentColumn = colCount;
            nodeCount.TextAlign = HorizontalAlignment.Right;
            nodeCount.Trimming = StringTrimming.EllipsisCharacter;
            AcceptButton = btnOK;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            CancelButton = btnOK;
            ClientSize = new Size(405, 289);
            Controls.Add(btnOK);
            Controls.Add(treeView);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimumSize = new Size(280, 150);
            Name = "ExploreLocationForm";
            Padding = new Padding(2, 1, 2, 3);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "IxnoLor - Location";
            ResumeLayout(false);
        }
    }
}
