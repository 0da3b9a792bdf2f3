/*
 * Shows a tool window with a tree of the cells that depend on, or feed, a set of source cells in
 * Excel, built from a Model. The constructor builds the controls and then calls SetModel, which
 * binds the model to the tree. SetModel runs again each time RefreshModel builds a new model from
 * the form's LaunchParams. Selection changes in the tree call SelectOnSheet. The group checkbox
 * regroups the existing model in place and keeps the selection where it can. Window size, column
 * widths and Count alignment are stored in app settings under one key.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace IxnoLor.Features.Formulas.Dependents;

using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Lormevia.Common;
using Lormevia.Controls;
using Excel = Microsoft.Office.Interop.Excel;

internal class DependentsForm : FormulaForm
{
    /// <summary>
    /// Current model behind the tree; SetModel replaces it on every refresh, and FormulaStyle reads
    /// and writes through it.
    /// </summary>
    Model _model;

    private IContainer components = null!;
    private Button btnOK = null!;
    private TreeViewAdv treeView = null!;
    private TreeColumn colMain = null!;
    private NodeTextBox nodeMain = null!;
    private TreeColumn colCount = null!;
    private NodeTextBox nodeCount = null!;
    private Label lblMessage = null!;
    private ToolTip toolTip = null!;
    private CheckBox chkGroup = null!;
    private ContextMenuStrip menuActions = null!;
    private ToolStripMenuItem miExplorePrecedents = null!;
    private ToolStripMenuItem miExploreDependents = null!;
    private ToolStripMenuItem miGoBack = null!;
    private ToolStripSeparator toolStripSeparator1 = null!;
    private ToolStripMenuItem miRefresh = null!;
    private ToolStripMenuItem miExpandAll = null!;
    private MenuButton btnMenu = null!;
    private ToolStripMenuItem miReselect = null!;

    /// <summary>
    /// The base form reaches the tree, the More menu and its items through these overrides.
    /// </summary>
    protected override TreeViewAdv GetTreeView => treeView;
    protected override ContextMenuStrip MenuMore => menuActions;
    protected override ToolStripMenuItem ExplorePrecedentsMenuItem => miExplorePrecedents;
    protected override ToolStripMenuItem ExploreDependentsMenuItem => miExploreDependents;
    protected override ToolStripMenuItem GoBackMenuItem => miGoBack;
    protected override ToolStripMenuItem RefreshMenuItem => miRefresh;
    protected override ToolStripMenuItem ExpandAllMenuItem => miExpandAll;
    protected override ToolStripMenuItem ReselectMenuItem => miReselect;

    public DependentsForm(ModelessForm parent, Model model)
        : base(parent, model.LaunchParams)
    {
        InitializeComponent();
        // Replace designer-set, hard-coded font with optionally scaled system font, for consistency
        if (!ExplorerOptions.SmallFont)
            treeView.Font = ExplorerOptions.GetTreeViewFont();
        ApplyTextScaling();
        // Each node's tooltip comes from its TreeItem's ToolTip; a node whose Tag is not a
        // TreeItem gets null.
        treeView.DefaultToolTipProvider = new TreeViewToolTipProvider(n => (n.Tag as TreeItem)?.ToolTip);
        treeView.ShowNodeToolTips = true;
        SetModel(model);
    }

    /// <summary>
    /// Tells the compiler that _model is set after this call, which the constructor relies on.
    /// </summary>
    [MemberNotNull(nameof(_model))]
    void SetModel(Model model)
    {
        _model = model;
        // The title says Dependents only for that launch type and Precedents for any other.
        Text = "IxnoLor - " + (LaunchParams.LaunchType == LaunchType.Dependents ? "Dependents" : "Precedents");

        // The saved grouping option overrides the model's own setting each time a model is bound;
        // the checkbox is shown only when the model has at least one sheet.
        model.GroupBySheet = ExplorerOptions.GroupDependentsBySheet;
        chkGroup.Checked = model.GroupBySheet;
        chkGroup.Visible = model.AtLeastOneSheet;

        // When both flags are set, the interruption text and tooltip win over the hidden-sheets
        // ones.
        lblMessage.Visible = model.Incomplete || model.HiddenSheets;
        if (model.Incomplete || model.HiddenSheets)
        {
            lblMessage.Text = "Incomplete data " + (!model.Incomplete ? "(hidden sheets)" : "(interruption)");
            lblMessage.ForeColor = Color.Red;
            string descr = !model.Incomplete
                ? @"Cells may be missing due to hidden sheets in one of the open and protected workbooks."
                : @"Not all of the relevant cells have been identified due to interruption.";
            toolTip.SetToolTip(lblMessage, descr);
            // The label starts where the checkbox does and shifts right by the checkbox width when
            // the checkbox is visible, so the two do not overlap.
            lblMessage.Left = chkGroup.Left;
            if (model.AtLeastOneSheet)
                lblMessage.Left += chkGroup.Width;
        }

        // After rebinding, only top-level items marked Expanded are expanded here; deeper levels
        // are left as the tree puts them.
        treeView.ResetModel(model, item => item as TreeItem, ignoreSelection: true);
        foreach (TreeItem item in model.Root.Children)
        {
            if (item.Expanded)
                treeView.FindNodeByTag(item)!.Expand();
        }
    }

    /// <summary>
    /// Updates cells' formulae for the specified formula style.
    /// </summary>
    public override FormulaStyle FormulaStyle
    {
        get => _model.FormulaStyle;
        set
        {
            // Setting the same style again does nothing; a change redraws every node with the new
            // formulae.
            if (value != _model.FormulaStyle)
            {
                _model.FormulaStyle = value;
                treeView.FullUpdate();
            }
        }
    }

    protected override void OpenChildForm(LaunchType launchType)
    {
        // From a dependents form, opening precedents for exactly one selected item that has a
        // range first moves Excel's selection to that range's top-left cell, before the base opens
        // the child form.
        if (_model.LaunchParams.LaunchType == LaunchType.Dependents
            && launchType == LaunchType.Precedents
            && treeView.SelectedNodes.Count == 1
            && treeView.SelectedNode.Tag is TreeItem item
            && item.Range is { } range)
        {
            if (ExcelRange.IsValid(range))
                ExcelRange.SafeSelect((Excel.Range)range.Cells[1, 1]);
        }
        base.OpenChildForm(launchType);
    }

    public override void RefreshModel(bool reselect = true) => this.WithoutEvents(() =>
    {
        // Every source must still be valid, or the refresh stops with a user message before any
        // model is built.
        if (LaunchParams.Sources.Any(s => !s.IsValid()))
        {
            throw new MessageException("The source cells are no longer accessible.");
        }

        SetModel(Model.Build(LaunchParams));

        if (reselect)
        {
            SelectOnSheet();
        }
    });

    protected override void ExpandCollapseAll()
    {
        base.ExpandCollapseAll();

        // Expanding multi-root sources "hole" node causes Excel selection to be moved to the sources.
        // To prevent this, the "hole" node is re-collapsed when the tree is expanded entirely.
        if (_model.MultiRootSources != null && treeView.SelectedNodes.Count == 1 && treeView.SelectedNode.Tag == _model.Root)
            treeView.FindNodeByTag(_model.MultiRootSources)!.Collapse();
    }

    protected override object GetFormParams(bool load, bool save)
    {
        // Settings are read only when load is true; with nothing saved, or when not loading,
        // defaults come from the current size, the column widths and the Count column's alignment
        // (Right becomes 1, anything else 0).
        var loaded = load ? IxnoLor.App.Settings.Load<ResultsFormParams>(ResultsFormParams.Key) : null;

        if (loaded == null)
        {
            // Initial parameters
            loaded = new ResultsFormParams
            {
                Size = Size,
                ColumnWidths = treeView.Columns.Select(c => c.Width).ToArray(),
                ColumnAlignment = treeView.Columns[1].TextAlign == HorizontalAlignment.Right ? 1 : 0,
            };
        }

        if (save)
        {
            // Saving writes whichever params were loaded or built, so a first save stores the
            // current layout.
            IxnoLor.App.Settings.Save(loaded, ResultsFormParams.Key);
        }

        return loaded;
    }

    protected override void ApplyFormParams(object formParams)
    {
        if (formParams is not ResultsFormParams p)
            throw new UnexpectedException("Incorrect form params");

        Size = p.Size;

        // Saved widths are applied only when their count matches the tree's columns, so an array
        // from a different column layout is skipped; alignment 0 means Left and any other value
        // Right.
        if (treeView.Columns.Count == p.ColumnWidths.Length)
        {
            for (int i = 0; i < p.ColumnWidths.Length; i++)
                treeView.Columns[i].Width = p.ColumnWidths[i];
        }

        treeView.Columns[1].TextAlign = p.ColumnAlignment == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    }

    void TreeView_SelectionChanged(object sender, EventArgs e) => EventEntryPoint(()
        => SelectOnSheet());

    void TreeView_ColumnClicked(object sender, TreeColumnEventArgs e)
    {
        // Clicks on the first column are ignored; clicking another column toggles its alignment
        // between Left and Right.
        if (e.Column.Index > 0)
        {
            EventEntryPoint(() =>
            {
                e.Column.TextAlign = e.Column.TextAlign == HorizontalAlignment.Left ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                // Single throws unless exactly one node control belongs to the clicked column;
                // that control's text alignment is set to match the header.
                if (treeView.NodeControls.Single(nc => nc.ParentColumn == e.Column) is BaseTextControl counter)
                    counter.TextAlign = e.Column.TextAlign; // also affects computed, non-displayed rows (because of ResetModel)
            });
        }
    }

    void ChkGroup_CheckedChanged(object sender, EventArgs e) => EventEntryPoint(() =>
    {
        // The selected node is remembered before the regroup so the same item can be found again
        // among the rebuilt nodes.
        TreeNodeAdv? prevSelected = treeView.SelectedNode;
        _model.GroupBySheet = chkGroup.Checked;
        _model.Refresh();
        ExplorerOptions.GroupDependentsBySheet = chkGroup.Checked;

        // If no node carries the previous tag, the first top-level node is selected instead, and
        // Excel's selection follows.
        TreeNodeAdv node = treeView.FindNodeByTag(prevSelected?.Tag)
            ?? treeView.Root.Children.First();
        treeView.SelectedNode = node;
        SelectOnSheet();
    });

    private void TreeView_KeyDown(object sender, KeyEventArgs e) => EventEntryPoint(()
        => KeyDownHandler(sender, e));

    void BtnOK_Click(object sender, EventArgs e) => Close();

    /// <summary>
    /// Saved form layout; the short JSON names CW and CA keep the stored settings entry compact.
    /// </summary>
    private class ResultsFormParams
    {
        public const string Key = "DependentsFormParams";

        public required Size Size { get; init; }

        [JsonPropertyName("CW")]
        public required int[] ColumnWidths { get; init; }

        [JsonPropertyName("CA")]
        public required int ColumnAlignment { get; init; }
    }

    /// <summary>
    /// Releases resources.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        // Disposes the designer's component container, which owns the tooltip and the actions
        // menu, before the base form disposes.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Visual Studio autogenerated form initialization. Reflects control positions in
    /// design (screen) resolution before transform to current screen resolution
    /// and then to logical resolution.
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
        lblMessage = new Label();
        toolTip = new ToolTip(components);
        chkGroup = new CheckBox();
        menuActions = new ContextMenuStrip(components);
        miExplorePrecedents = new ToolStripMenuItem();
        miExploreDependents = new ToolStripMenuItem();
        miGoBack = new ToolStripMenuItem();
        toolStripSeparator1 = new ToolStripSeparator();
        miRefresh = new ToolStripMenuItem();
        miReselect = new ToolStripMenuItem();
        miExpandAll = new ToolStripMenuItem();
        btnMenu = new MenuButton();
        menuActions.SuspendLayout();
        SuspendLayout();
        // 
        // btnOK
        // 
        btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnOK.DialogResult = DialogResult.OK;
        btnOK.Location = new Point(418, 260);
        btnOK.Margin = new Padding(5, 1, 3, 2);
        btnOK.Name = "btnOK";
        btnOK.Size = new Size(76, 24);
        btnOK.TabIndex = 4;
        btnOK.Text = "OK";
        btnOK.UseVisualStyleBackColor = true;
        btnOK.Click += BtnOK_Click;
        // 
        // treeView
        // 
        treeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        treeView.BackColor = SystemColors.Window;
        treeView.BackColor2 = SystemColors.Window;
        treeView.BackgroundPaintMode = BackgroundPaintMode.None;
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
        treeView.Size = new Size(487, 249);
        treeView.TabIndex = 0;
        treeView.Text = "TreeView";
        treeView.UseColumns = true;
        treeView.ColumnClicked += TreeView_ColumnClicked;
        treeView.SelectionChanged += TreeView_SelectionChanged;
        treeView.KeyDown += TreeView_KeyDown;
        // 
        // colMain
        // 
        colMain.Header = "Range";
        colMain.SortOrder = SortOrder.None;
        colMain.TooltipText = null;
        colMain.Width = 315;
        // 
        // colCount
        // 
        colCount.Header = "Count";
        colCount.SortOrder = SortOrder.None;
        colCount.TextAlign = HorizontalAlignment.Right;
        colCount.TooltipText = "Click to change alignment";
        colCount.Width = 60;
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
        nodeCount.IncrementalSearchEnabled = true;
        nodeCount.LeftMargin = 3;
        nodeCount.ParentColumn = colCount;
        nodeCount.TextAlign = HorizontalAlignment.Right;
        nodeCount.Trimming = StringTrimming.EllipsisCharacter;
        // 
        // lblMessage
        // 
        lblMessage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        lblMessage.AutoSize = true;
        lblMessage.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 204);
        lblMessage.ForeColor = SystemColors.ControlText;
        lblMessage.Location = new Point(118, 263);
        lblMessage.MinimumSize = new Size(160, 0);
        lblMessage.Name = "lblMessage";
        lblMessage.Size = new Size(177, 15);
        lblMessage.TabIndex = 2;
        lblMessage.Text = "Incomplete data (hidden sheets)";
        toolTip.SetToolTip(lblMessage, "Not all of the relevant cells have been identified due to user interruption.");
        // 
        // chkGroup
        // 
        chkGroup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        chkGroup.AutoSize = true;
        chkGroup.Location = new Point(6, 264);
        chkGroup.Margin = new Padding(4, 3, 3, 3);
        chkGroup.Name = "chkGroup";
        chkGroup.Size = new Size(106, 19);
        chkGroup.TabIndex = 1;
        chkGroup.Text = "&Group by sheet";
        chkGroup.UseVisualStyleBackColor = true;
        chkGroup.CheckedChanged += ChkGroup_CheckedChanged;
        // 
        // menuActions
        // 
        menuActions.Items.AddRange(new ToolStripItem[] { miExplorePrecedents, miExploreDependents, miGoBack, toolStripSeparator1, miRefresh, miReselect, miExpandAll });
        menuActions.Name = "actionsMenu";
        menuActions.Size = new Size(218, 142);
        // 
        // miExplorePrecedents
        // 
        miExplorePrecedents.Name = "miExplorePrecedents";
        miExplorePrecedents.Size = new Size(217, 22);
        miExplorePrecedents.Text = "Explore &Precedents";
        // 
        // miExploreDependents
        // 
        miExploreDependents.Name = "miExploreDependents";
        miExploreDependents.Size = new Size(217, 22);
        miExploreDependents.Text = "Explore &Dependents";
        // 
        // miGoBack
        // 
        miGoBack.Name = "miGoBack";
        miGoBack.Size = new Size(217, 22);
        miGoBack.Text = "Go to &Excel and Back";
        // 
        // toolStripSeparator1
        // 
        toolStripSeparator1.Name = "toolStripSeparator1";
        toolStripSeparator1.Size = new Size(214, 6);
        // 
        // miRefresh
        // 
        miRefresh.Name = "miRefresh";
        miRefresh.ShortcutKeys = Keys.R | Keys.Alt;
        miRefresh.Size = new Size(217, 22);
        miRefresh.Text = "&Refresh";
        // 
        // miReselect
        // 
        miReselect.Name = "miReselect";
        miReselect.ShortcutKeys = Keys.S | Keys.Alt;
        miReselect.Size = new Size(217, 22);
        miReselect.Text = "Re&select";
        // 
        // miExpandAll
        // 
        miExpandAll.Name = "miExpandAll";
        miExpandAll.ShortcutKeys = Keys.Z | Keys.Alt;
        miExpandAll.Size = new Size(217, 22);
        miExpandAll.Text = "Expa&nd/Collapse All";
        // 
        // btnMenu
        // 
        btnMenu.AccessibleName = "More";
        btnMenu.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        btnMenu.ArrowDirection = ArrowDirection.Down;
        btnMenu.ArrowHeight = 4;
        btnMenu.ArrowVisible = true;
        btnMenu.Location = new Point(334, 260);
        btnMenu.Margin = new Padding(5, 1, 3, 2);
        btnMenu.Menu = menuActions;
        btnMenu.Name = "btnMenu";
        btnMenu.Padding = new Padding(0, 0, 6, 0);
        btnMenu.Size = new Size(76, 24);
        btnMenu.TabIndex = 3;
        btnMenu.Text = "&More";
        btnMenu.UseVisualStyleBackColor = true;
        // 
        // DependentsForm
        // 
        AcceptButton = btnOK;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(499, 289);
        Controls.Add(btnMenu);
        Controls.Add(chkGroup);
        Controls.Add(btnOK);
        Controls.Add(treeView);
        Controls.Add(lblMessage);
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        MinimumSize = new Size(180, 150);
        Name = "DependentsForm";
        Padding = new Padding(2, 1, 2, 3);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = "IxnoLor - ";
        menuActions.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
