/*
 * Shows a side-by-side comparison of two Excel workbooks, worksheets or ranges: a tree of compared
 * items on top, and below it the selected item's title and formula for each side, with unmatched
 * formula parts in red. A Model built from a job spec and Options drives the whole form; option
 * changes that alter the result rebuild it through Recompare, while cheaper ones are copied onto
 * the existing model. Selecting a node syncs its nearest TaskItem with Excel, redraws both panels
 * through UpdateSides, recolours cells through HighlightRanges and selects the cells on the active
 * side's sheet. Model.ActiveSide names the side the user works on, and _swappedSides only maps
 * model sides onto the left and right panels, so every panel lookup must go through that mapping.
 * In alignment-checking mode OK becomes Continue, an Align button appears, and the explore and
 * export commands are disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Features.Formulas;
using IxnoLor.Features.Formulas.Explorer;
using IxnoLor.Licensing;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Math = System.Math;
using Range = Microsoft.Office.Interop.Excel.Range;
using TextBox = System.Windows.Forms.TextBox;
using Button = System.Windows.Forms.Button;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;
using Font = System.Drawing.Font;
using Aga.Controls.Tree;

namespace IxnoLor.Features.Compare
{
    class CompareForm : SelectorForm
    {
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Title boxes, formula boxes and bottom panels indexed by panel position (Side.Left is the
        /// left-hand panel), not by model side; use the _swappedSides mapping before indexing them
        /// with a model side.
        /// </summary>
        private Sided<TextBox> _txtTitle;
        private Sided<RichTextBox> _txtFormula;
        private Sided<Panel> _panelBottom;
        /// <summary>
        /// When true, model side Left is shown in the right-hand panel and Right in the left-hand
        /// one. Only UpdateSides, HighlightRanges, OnTextBoxEnter and OpenFormulaExplorerForm read
        /// it, so toggling it changes the display and never the Model.
        /// </summary>
        private bool _swappedSides;

        private IContainer components;
        private Button btnOK;
        private TreeColumn colLabel;
        private TreeColumn colCount;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeItem;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeCount;
        private SplitContainer splitMain;
        private TreeViewAdv treeView;
        private SplitContainer splitBottom;
        private RichTextBoxCtrlFix txtLeftFormula;
        private RichTextBoxCtrlFix txtRightFormula;
        private TextBoxCtrlFix txtLeftTitle;
        private TextBoxCtrlFix txtRightTitle;
        private MenuButton btnMenu;
        private ContextMenuStrip menuActions;
        private ToolStripMenuItem miSwitch;
        private ToolStripMenuItem miSwap;
        private ToolStripMenuItem miExport;
        private ToolStripMenuItem miRecompare;
        private Panel panelBottomLeft;
        private Panel panelBottomRight;
        private Panel panelTop;
        private ToolStripMenuItem miGoBack;
        private Label labelInterruption;
        private ToolStripMenuItem miExplorePrecedents;
        private ToolStripMenuItem miExploreDependents;
        private ToolStripSeparator toolStripSeparator1;
        private Button btnCancel;
        private Button btnAlign;
        private ToolStripMenuItem miOptions;
        private ToolStripSeparator toolStripSeparator2;

        #region Properties

        /// <summary>
        /// Settings key under which the base form stores this window's position.
        /// </summary>
        protected override string RegistryLocation => "CompareFormLocation";

        /// <summary>
        /// Replaced wholesale by Recompare, so never cache it across a recompare; the tree view's
        /// Model is reassigned at the same time.
        /// </summary>
        public Model Model { get; private set; }

        protected override TreeViewAdv GetTreeView => treeView;

        #endregion

        #region Constructor

        /// <summary>
        /// Builds the form around an already computed model and always starts with the left side
        /// active and the first top-level node selected and expanded.
        /// </summary>
        public CompareForm(Model model) : base(null, App.Window.Handle)
        {
            InitializeComponent();
            // Turns off the base form's SelectOnUserFocusIn; OnUserFocusIn below does its own
            // syncing and refresh without reselecting cells.
            SelectOnUserFocusIn = false;

            miOptions.Image = (Image)App.GetDpiScaledImage(RibbonId.ExplorerOptionsButton.ToString());
            miRecompare.Image = (Image)App.GetDpiScaledImage(RibbonId.CompareButton.ToString());
            miExplorePrecedents.Text = Ribbon.GetLabel(RibbonId.ExplorePrecedentsButton);
            miExploreDependents.Text = Ribbon.GetLabel(RibbonId.ExploreDependentsButton);

            Model = model;
            Model.ActiveSide = Side.Left;

            // Wrap the designer controls so loops over Sides.Both can index them by side instead
            // of naming each control.
            _txtTitle = new Sided<TextBox>(txtLeftTitle, txtRightTitle);
            _txtFormula = new Sided<RichTextBox>(txtLeftFormula, txtRightFormula);
            _panelBottom = new Sided<Panel>(splitBottom.Panel1, splitBottom.Panel2);

            splitMain.Panel1.Padding = new Padding(1);

            // Place the formula boxes just below the titles
            foreach (var side in Sides.Both)
            {
                // Formula boxes sit under the docked title box and fill the rest of the panel. For
                // example, with a 99-pixel-high panel and a 16-pixel title, the box starts at y =
                // 17 and is 99 - 16 - 1 = 82 pixels high.
                _panelBottom[side].Padding = new Padding(1);

                _txtFormula[side].Location = new Point(_txtFormula[side].Location.X,
                    _txtTitle[side].Bottom + 1);
                _txtFormula[side].Width = _panelBottom[side].Width;
                _txtFormula[side].Height = _panelBottom[side].Height - txtLeftTitle.Height - 1;
            }

            // Attaching the model fills the tree; the selection must be set afterwards because the
            // root's children only exist once the model is in place.
            treeView.Model = Model;

            treeView.SelectedNode = treeView.Root.Children.First();
            treeView.SelectedNode.Expand();
        }

        #endregion

        /// <summary>
        /// Updates the caption, buttons and menu items according to whether alignment
        /// is being checked.
        /// </summary>
        private void UpdateVisualStyle()
        {
            // Called on load and after every Recompare, because the caption, buttons and enabled
            // commands all follow the current model's mode.
            var alignmentMode = Model.CheckingAlignment;

            Text = alignmentMode
                ? "IxnoLor - Checking Alignment"
                : "IxnoLor - Compare " + (Model.Options.Mode == CompareMode.Formulas
                    ? "Formulas" : "Values");

            if (alignmentMode)
            {
                // Expand all groups, since the user will be checking alignment manually
                foreach (var node in treeView.AllNodes)
                    if (node.Tag is GroupItem) node.Expand();
            }

            btnAlign.Visible = alignmentMode;
            btnCancel.Visible = alignmentMode;

            btnOK.Text = alignmentMode ? "&Continue" : "OK";

            // In normal mode Escape goes to OK, which simply closes the form; while checking
            // alignment it goes to Cancel so Escape never triggers Continue.
            CancelButton = alignmentMode ? (IButtonControl)btnCancel : (IButtonControl)btnOK;

            miExploreDependents.Enabled = !alignmentMode;
            miExplorePrecedents.Enabled = !alignmentMode;
            miExport.Enabled = !alignmentMode;

            // The warning only shows when the comparison stopped early and the form is not in
            // alignment mode.
            labelInterruption.Visible = !alignmentMode && Model.Root.WasStopped;
        }

        #region UI Events

        /// <summary>
        /// Runs inside EntryPoint like the other handlers. A null result from the options dialog
        /// means it was cancelled, and nothing changes.
        /// </summary>
        private void BtnOptions_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            var options = OptionsForm.ShowForm(this);
            if (options == null) return;

            // There are a few changes that will require (re-)comparison
            bool recompare;
            // While checking alignment, only turning the check off forces a rebuild. Otherwise a
            // rebuild is needed when the check is turned on, the mode changes, the style or input
            // setting changes in Formulas mode, or the tolerance changes in Values mode.
            if (Model.CheckingAlignment)
            {
                recompare = !options.CheckAlignment;
            }
            else recompare = options.CheckAlignment && !Model.Options.CheckAlignment ||
                             options.Mode != Model.Options.Mode ||
                             Model.Options.Mode == CompareMode.Formulas && (
                                options.ComparisonStyle != Model.Options.ComparisonStyle ||
                                options.IgnoreInputs != Model.Options.IgnoreInputs) ||
                             Model.Options.Mode == CompareMode.Values
                             && options.ValueTolerance != Model.Options.ValueTolerance;

            // A recompare builds a new model from the new options, so the copies below are only
            // made on the cheap path.
            if (recompare) Recompare(options);
            else
            {
                // Cheap changes, just update the model and UI
                Model.Options.ValueTolerance = options.ValueTolerance;
                Model.Options.IgnoreInputs = options.IgnoreInputs;
                Model.Options.CheckAlignment = options.CheckAlignment;
                Model.Options.Mode = options.Mode;
                Model.Options.ComparisonStyle = options.ComparisonStyle;

                // Highlight settings only touch cell colours: reapply them when highlighting is
                // on, or pass null to clear the existing colours when it was switched off.
                if (Model.Options.HighlightCells != options.HighlightCells ||
                    Model.Options.Highlight != options.Highlight)
                {
                    Model.Options.HighlightCells = options.HighlightCells;
                    Model.Options.Highlight = options.Highlight;
                    if (Model.Options.HighlightCells) HighlightRanges();
                    else HighlightRanges(null);
                }
                // Goes through the property setter so labels and formulas are redrawn only when
                // the style really changed.
                ReferenceStyle = options.ReferenceStyle;
            }
        });

        /// <summary>
        /// The reference style is stored in the model's options, so it is carried into each new
        /// model by Recompare.
        /// </summary>
        public override XlReferenceStyle ReferenceStyle
        {
            get => Model.Options.ReferenceStyle;
            set
            {
                // Ignoring an unchanged value skips a full label refresh over every item.
                if (value != Model.Options.ReferenceStyle)
                {
                     Model.Options.ReferenceStyle = value;

                    // Labels may have worksheet refs that need updating
                    foreach (var item in Model.Job.DeepList(true))
                        item.UpdateLabels();

                    treeView.FullUpdate();
                    // Formula text depends on the reference style, so the bottom panels are
                    // redrawn only in Formulas mode.
                    if (Model.Options.Mode == CompareMode.Formulas) UpdateSides();
                }
            }
        }

        /// <summary>
        /// Replaces the model with a fresh comparison of the same spec under the given options,
        /// keeping the active side and, where possible, the selected node.
        /// </summary>
        private void Recompare(Options options)
        {
            // Fails with a user-facing message, owned by this form, when the workbook, worksheet
            // or range being compared has gone; the type of spec picks the word used.
            if (!Model.Spec.IsValid())
                throw new MessageException($"The " +
                    (Model.Spec is WorkbookJobSpec ? "workbook" : Model.Spec is WorksheetJobSpec
                    ? "worksheet" : "range") +
                    " selected for comparison is no longer available.") { Owner = this };

            // Remove old highlights
            HighlightRanges(null);

            // Remembered before the new model replaces the old one, so the code below can tell
            // whether alignment mode flipped.
            var alignment = Model.CheckingAlignment;

            // Expand the same nodes (matching according to their Labels, which persist
            // across different models)
            var oldPath = treeView.GetPath(treeView.CurrentNode);

            var newModel = new Model(Model.Spec, options)
            {
                ActiveSide = Model.ActiveSide
            };

            // UpdateVisualStyle runs before the tree receives the model, so the caption and
            // buttons already reflect the new mode when the tree repopulates.
            Model = newModel;
            UpdateVisualStyle();
            treeView.Model = Model;

            // Undo history is cleared whenever alignment mode changes between the old model and
            // the new one.
            if (Model.CheckingAlignment != alignment) Undo.Clear();

            // If the mode is unchanged, the old selection is found again by comparing labels along
            // its path; otherwise selection restarts at the first top-level node.
            var newSelectedNode = alignment == Model.CheckingAlignment
                ? treeView.FindDeepestMatchingNode(oldPath, ProjectionEqualityComparer<object>.
                    Create(item => (item as TreeItem).Label)) :
                    treeView.Root.Children.First();

            newSelectedNode.Expand();
            treeView.SelectedNode = newSelectedNode;
        }

        /// <summary>
        /// Redraws both bottom panels for the current node. With updateFormulas false only the
        /// panel borders are recoloured, which is enough after switching the active side.
        /// </summary>
        private void UpdateSides(bool updateFormulas = true)
        {
            // Only update the selected item
            var item = treeView.CurrentNode.Tag as TreeItem;

            Sided<List<StringPart>> unmatchedParts;
            // Unmatched parts are computed only when both formulas exist, the item has differences
            // and alignment is not being checked; otherwise default leaves nothing to colour red.
            if (updateFormulas && item.Formula.Left != null && item.Formula.Right != null
                && item.DiffCount > 0 && !Model.CheckingAlignment)
            {
                unmatchedParts = StringMatch.GetUnmatchedParts(item.Formula.
                    Select(f => new FormulaString(f)), out _);
            }
            else unmatchedParts = default(Sided<List<StringPart>>);

            // The loop variable is a model side; sideRight is the panel position that shows it.
            foreach (var sideLeft in Sides.Both)
            {
                // Which panel shows this side? (the panels are swapped when the user
                // swaps sides)
                var sideRight = _swappedSides ? Sides.Opposite(sideLeft) : sideLeft;

                // The active side's panel border takes the highlight colour. For example, with
                // sides swapped and Left active, the right-hand panel is highlighted.
                _panelBottom[sideRight].BackColor = Model.ActiveSide == sideLeft ?
                    SystemColors.Highlight : SystemColors.WindowFrame;

                if (updateFormulas)
                {
                    // Update title
                    var txtTitle = _txtTitle[sideRight];
                    txtTitle.BackColor = Model.ActiveSide == sideLeft
                        ? SystemColors.GradientInactiveCaption : SystemColors.Control;
                    txtTitle.ForeColor = Model.ActiveSide == sideLeft
                        ? SystemColors.ActiveCaptionText : SystemColors.WindowText;
                    // A missing title or formula shows as empty text, and a missing formula also
                    // gets the grey control background.
                    txtTitle.Text = item.Title[sideLeft] ?? "";

                    // Update formula 
                    var txtFormula = _txtFormula[sideRight];
                    txtFormula.Text = item.Formula[sideLeft] ?? "";
                    txtFormula.BackColor = item.Formula[sideLeft] == null
                        ? SystemColors.Control : SystemColors.Window;

                    // Highlight unmatched parts
                    if (unmatchedParts[sideLeft] != null)
                    {
                        foreach (var part in unmatchedParts[sideLeft])
                        {

                            // Each unmatched part is coloured by selecting its character span and
                            // setting the selection colour.
                            txtFormula.SelectionStart = part.Start;
                            txtFormula.SelectionLength = part.Length;
                            txtFormula.SelectionColor = Color.Red;
                        }

                        // Resets the selection so the caret does not stay on the last coloured
                        // part.
                        txtFormula.SelectionStart = 0;
                        txtFormula.SelectionLength = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the coloured cell list for every selected node and hands it to the
        /// HighlightRanges overload that takes a list; passing null elsewhere clears the colours
        /// instead.
        /// </summary>
        private void HighlightRanges()
        {
            if (!Model.Options.HighlightCells) return;

            var ranges = new List<ColoredRange>();
            foreach (var node in treeView.SelectedNodes)
            {
                var item = node.Tag as TreeItem;
                // Only block, difference and alignment-difference items map onto cells worth
                // colouring; other items in the selection are skipped.
                if (item is BlockItem || item is DiffItem || item is AlignmentDiff)
                {
                    foreach (var sideLeft in Sides.Both)
                    {
                        // Use the colour of the panel in which this side is displayed
                        var sideRight = _swappedSides ? Sides.Opposite(sideLeft) : sideLeft;

                        // An alignment difference only has cells on a side that holds extra lines,
                        // so a side with zero or fewer is skipped.
                        if (item is AlignmentDiff diff && diff.ExtraLines[sideLeft] <= 0) continue;

                        if (item.FastRange[sideLeft] != null)
                        {
                            // The colour comes from the panel position, so after swapping sides
                            // each side keeps the colour of the panel it is shown in.
                            ranges.Add(new ColoredRange(item.FastRange[sideLeft],
                                new ExcelColor(Model.Options.Highlight[sideRight], false, true)));
                        }
                    }
                }
            }

            HighlightRanges(ranges);
        }

        /// <summary>
        /// Main refresh path after the user picks a node: sync, redraw panels, recolour cells,
        /// update Align, then move Excel's selection.
        /// </summary>
        private void TreeView_SelectionChanged(object sender, EventArgs e)
        {
            EntryPoint(() =>
            {
                // Make sure the selected item has the latest Excel data, even if it comes from
                // an ancestor
                var item = treeView.CurrentNode.Tag as TreeItem;
                // Syncing walks from the item up to the nearest TaskItem, so a child's data is
                // refreshed through the task that owns it.
                TreeHelpers.ThisAndUp(item).FirstOrDefault(i => i is TaskItem)?.SyncWithExcel();

                UpdateSides();
                HighlightRanges();

                // Align is available only in alignment mode and only if at least one selected node
                // still has differences.
                btnAlign.Enabled = Model.CheckingAlignment &&
                    treeView.SelectedNodes.Any(n => (n.Tag as TreeItem).DiffCount > 0);

                // Switch to the other side if the item only exists there
                var onlyOnOtherSide = item is AlignmentDiff alignmentDiff &&
                    alignmentDiff.ExtraLines[Model.ActiveSide] == 0 &&
                    alignmentDiff.ExtraLines[Sides.Opposite(Model.ActiveSide)] > 0;

                if (item.ExcelSheet[Model.ActiveSide] == null &&
                    item.ExcelSheet[Sides.Opposite(Model.ActiveSide)] != null || onlyOnOtherSide)
                    SwitchActiveSide(false);

                // When both sides are valid ranges in different workbooks, both workbook windows
                // are lined up; otherwise only the active side's cells are selected.
                if (App.IsExcel2013Plus &&
                    item.ExcelRange[Model.ActiveSide] is Range range &&
                    item.ExcelRange[Sides.Opposite(Model.ActiveSide)] is Range range2 &&
                    item.FastRange[Model.ActiveSide] is FastRange fastRange &&
                    item.FastRange[Sides.Opposite(Model.ActiveSide)] is FastRange fastRange2 &&
                    fastRange.BookId != fastRange2.BookId &&
                    ExcelRange.IsValid(range) &&
                    ExcelRange.IsValid(range2))
                {
                    var book1 = fastRange.GetWorkbook();
                    var book2 = fastRange2.GetWorkbook();

                    var win1 = book1.Windows.Cast<Window>().First();
                    var win2 = book2.Windows.Cast<Window>().First();

                    // Show the matching sheet in the other workbook
                    if (book2.ActiveSheet.Name != fastRange2.Worksheet.Name)
                    {
                        // Screen updating is off and the selection is remembered while the other
                        // workbook's sheet is activated.
                        using (new ExcelState(StateFlags.NoScreenUpdating
                            | StateFlags.RememberSelection))
                        {
                            ExcelSheet.SafeActivate(fastRange2.Worksheet);
                        }
                    }

                    // Outlines are expanded on both sides, and the other side's range is unhidden,
                    // so both sets of cells are visible.
                    ExpandOutline(fastRange);
                    ExpandOutline(fastRange2);
                    Unhide(range2);

                    SelectOnSheet(true);

                    // Make zoom and scrolling match (roughly)
                    double zoom = Math.Min(win2.Zoom, win1.Zoom);
                    if (win1.SplitRow == win2.SplitRow ||
                        win1.SplitColumn == win2.SplitColumn)
                    {
                        if (win2.Zoom != zoom) win2.Zoom = zoom;
                        if (win1.Zoom != zoom) win1.Zoom = zoom;
                    }

                    // Scroll positions are copied from the first window to the second only along
                    // an axis where the split matches.
                    if (win1.SplitRow == win2.SplitRow)
                    {
                        win2.ScrollRow = win1.ScrollRow;
                    }

                    if (win1.SplitColumn == win2.SplitColumn)
                    {
                        win2.ScrollColumn = win1.ScrollColumn;
                    }
                }
                else SelectOnSheet(true);
            });
        }

        /// <summary>
        /// Activates the other side's workbook first, so if that fails the exception leaves
        /// ActiveSide unchanged.
        /// </summary>
        private void SwitchActiveSide(bool selectOnSheet = true)
        {
            if (!ExcelBook.SafeActivate(Model.Spec.Workbook[Sides.Opposite(Model.ActiveSide)]))
                throw new MessageException("Cannot activate the required workbook." +
                    " It may have been closed.") { Owner = this };

            Model.ActiveSide = Sides.Opposite(Model.ActiveSide);
            UpdateSides(false);

            if (selectOnSheet) SelectOnSheet(true);
        }

        private void TreeView_DrawControl(object sender, Aga.Controls.Tree.NodeControls.DrawEventArgs e)
        {
            // Items with no differences are drawn in grey, except the first top-level node, which
            // keeps the normal colour even when it shows zero.
            if ((e.Node.Tag as TreeItem).DiffCount == 0 && e.Node != treeView.Root.Children.FirstOrDefault())
                e.TextColor = SystemColors.GrayText;
        }

        /// <summary>
        /// Window size, splitter positions and column widths saved between sessions; the
        /// JsonProperty attributes keep the stored keys short.
        /// </summary>
        private class CompareFormParams : SettingsBase
        {
            protected override string RegistryKey => "CompareFormParams";

            public Size Size { get; set; }
            [JsonProperty("MS")]
            public float MainSplitterPercent { get; set; }
            [JsonProperty("BS")]
            public float BottomSplitterPercent { get; set; }
            [JsonProperty("CW")]
            public int[] ColumnWidths { get; set; }
        }

        /// <summary>
        /// Splitter positions are stored as fractions of the usable length, so they still fit when
        /// the window size changes.
        /// </summary>
        protected override SettingsBase GetFormParams()
        {
            return new CompareFormParams
            {
                Size = Size,
                MainSplitterPercent = (float)splitMain.SplitterDistance
                    / (splitMain.Height - splitMain.SplitterWidth),
                BottomSplitterPercent = (float)splitBottom.SplitterDistance
                    / (splitBottom.Width - splitBottom.SplitterWidth),
                ColumnWidths = treeView.Columns.Select(c => c.Width).ToArray()
            };
        }

        protected override void ApplyFormParams(SettingsBase formParams)
        {
            if (formParams is CompareFormParams p)
            {
                Size = p.Size;

                // Column widths are applied only when the saved count matches the current columns.
                if (treeView.Columns.Count == p.ColumnWidths.Length)
                    for (var i = 0; i < p.ColumnWidths.Length; i++)
                        treeView.Columns[i].Width = p.ColumnWidths[i];

                // Reverses GetFormParams. For example, a 310-pixel-high split with a 4-pixel
                // splitter has 306 usable pixels; a distance of 153 is saved as 0.5 and restored
                // as 203 if the height grows to 410.
                splitMain.SplitterDistance = (int)((splitMain.Height - splitMain.SplitterWidth) * p.MainSplitterPercent);
                splitBottom.SplitterDistance = (int)((splitBottom.Width - splitBottom.SplitterWidth) * p.BottomSplitterPercent);
            }
            else throw new UnexpectedException("Incorrect parameter type");
        }

        /// <summary>
        /// Clicking into a panel makes the side shown there active. For example, with sides swapped
        /// and Right active, the left-hand panel is the active one; entering the right-hand formula
        /// box therefore switches to Left.
        /// </summary>
        private void OnTextBoxEnter(object sender, EventArgs e)
        {
            var leftSelected = _swappedSides ? Model.ActiveSide == Side.Right : Model.ActiveSide == Side.Left;
            if (leftSelected != (sender == _txtFormula[Side.Left] || sender == _txtTitle[Side.Left]))
                EntryPoint(() => SwitchActiveSide());
        }

        /// <summary>
        /// The form receives keys first because KeyPreview is set. Fixed shortcuts are marked
        /// handled even when their menu item is disabled, so the key is not passed on.
        /// </summary>
        private void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.O)
            {
                if (miOptions.Enabled) BtnOptions_Click(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Modifiers == Keys.Control && e.KeyCode == Keys.Tab)
            {
                if (miSwitch.Enabled) SwitchSide_Click(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.S)
            {
                if (miSwap.Enabled) SwapSides_Click(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.X)
            {
                if (miExport.Enabled) Export_Click(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.R)
            {
                if (miRecompare.Enabled) Recompare_Click(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Modifiers != Keys.None) EntryPoint(() =>
            {
                if (Shortcuts.MatchesMainCommand(e, RibbonId.ExplorePrecedentsButton))
                {
                    e.Handled = !miExplorePrecedents.Enabled || OpenFormulaExplorerForm(LaunchType.Precedents);
                }
                else if (Shortcuts.MatchesMainCommand(e, RibbonId.ExploreDependentsButton))
                {
                    e.Handled = !miExploreDependents.Enabled || OpenFormulaExplorerForm(LaunchType.Dependents);
                }
            });

            // After the checks, the event is passed on to the KeyDownHandler overload that takes
            // only the event arguments.
            KeyDownHandler(e);
        }

        /// <summary>
        /// Opens the formula explorer for the active side of the selected nodes and returns true
        /// only if something was launched, which the key handler uses to decide whether the key was
        /// consumed.
        /// </summary>
        private bool OpenFormulaExplorerForm(LaunchType launchType)
        {
            if (treeView.CurrentNode != null)
            {
                var item = treeView.CurrentNode.Tag as TreeItem;
                var ranges = new FastRangeStore();

                foreach (var node in treeView.SelectedNodes)
                {
                    if (node.Tag is TreeItem treeItem)
                    {
                        if (treeItem.ExcelRange[Model.ActiveSide] is Range range)
                        {
                            if (!range.IsValid()) throw new MessageException(
                                "Selected range is no longer valid.");

                            // For formulas, use the top-left cell only; otherwise, use the
                            // whole range
                            ranges.Add(new FastRange(treeItem.Formula[Model.ActiveSide]?.StartsWith("=") ?? false
                                ? range[1, 1] : range));
                        }
                    }
                }

                if (ranges.Count > 0)
                {
                    var firstRange = ranges.First();
                    LaunchParams launch;

                    // Several ranges start a multi-launch; a single range is first selected in
                    // Excel, and the selection launch reads it from there.
                    if (ranges.Count > 1)
                    {
                        launch = new MultiLaunch(launchType, ranges, firstRange, App.Window.Handle);
                    }
                    else
                    {
                        if (!firstRange.ExcelRange.SafeSelect())
                            throw new MessageException("Cannot select required cell.");

                        var selectionLaunch = new SelectionLaunch(launchType);

                        // When both sides have a formula and they differ, the explorer is given
                        // the other side's formula in both reference styles for comparison.
                        if (item.FormulaA1.Left != null && item.FormulaA1.Right != null && item.DiffCount > 0)
                        {
                            selectionLaunch.SetComparisonFormula(
                                item.FormulaA1[Model.ActiveSide.Opposite()],
                                item.FormulaR1C1[Model.ActiveSide.Opposite()]);

                            selectionLaunch.CustomTitle = item.Title[Model.ActiveSide];
                        }
                        launch = selectionLaunch;
                    }
                    launch.ReferenceStyle = ReferenceStyle;

                    if (Manager.ExploreCells(launch, this) is ExplorerForm explorerForm)
                    {
                        // If the explorer shows the same formula as the panel, it opens with the
                        // caret where the panel's caret is; the panel is looked up through the
                        // swap mapping.
                        if (explorerForm.Formula == item.Formula[Model.ActiveSide])
                        {
                            var caret = _txtFormula[_swappedSides
                                ? Sides.Opposite(Model.ActiveSide) : Model.ActiveSide].SelectionStart;
                            explorerForm.FormulaCaret = caret;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        private void SwitchSide_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            SwitchActiveSide();
        });

        /// <summary>
        /// Only the display mapping changes, so the panels are redrawn and the cell colours
        /// recomputed from the new panel colours.
        /// </summary>
        private void SwapSides_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            _swappedSides = !_swappedSides;
            UpdateSides();
            HighlightRanges();
        });

        private void Explore_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            OpenFormulaExplorerForm(sender == miExplorePrecedents ? LaunchType.Precedents
                : LaunchType.Dependents);
        });

        private void GoBack_Click(object sender, EventArgs e) => EntryPoint(GoBackToExcel);

        private void Export_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            // The report is only generated when LicenceManager.LicenceRequired returns true.
            if (LicenceManager.LicenceRequired()) Report.Generate(Model);
        });

        private void Formula_DoubleClick(object sender, EventArgs e)
        {
            if (miExplorePrecedents.Enabled) EntryPoint(() =>
            {
                // Collapses a multi-selection to the current node so the double-clicked formula is
                // explored on its own through the single-range path.
                if (treeView.SelectedNodes.Count > 1) treeView.SelectedNode = treeView.CurrentNode; // Clear other nodes
                OpenFormulaExplorerForm(LaunchType.Precedents);
            });
        }

        protected override void OnResize(EventArgs e)
        {
            // Prevent horizontal scroll bar by extending column
            if (Visible)
                treeView.Columns[0].Width += Width - OldSize.Width;

            base.OnResize(e);
        }

        private void Recompare_Click(object sender, EventArgs e) =>
            EntryPoint(() => Recompare(Model.Options));

        /// <summary>
        /// Shortcut texts are read again each time the menu opens, so they show the current
        /// assignments for those commands.
        /// </summary>
        private void MenuActions_Opening(object sender, CancelEventArgs e) => EntryPoint(() =>
        {
            miExplorePrecedents.ShortcutKeys = Shortcuts.ShortcutKeys(RibbonId.ExplorePrecedentsButton);
            miExploreDependents.ShortcutKeys = Shortcuts.ShortcutKeys(RibbonId.ExploreDependentsButton);
            miGoBack.ShortcutKeys = Shortcuts.ShortcutKeys(RibbonId.GoBackButton);
        });


        protected override void OnUserFocusIn()
        {
            // A range job is synced as a whole; otherwise only the nearest TaskItem above the
            // current node is re-read from Excel.
            if (Model.JobType == JobType.Range)
            {
                Model.Job.SyncWithExcel();
            }
            else if (treeView.CurrentNode.Tag is TreeItem item)
            {
                // Make sure selected item & ancestors are up-to-date
                TreeHelpers.ThisAndUp(item).FirstOrDefault(i => i is TaskItem)?.SyncWithExcel();
            }

            // Refreshes without reselecting cells, so the Excel selection is left as it is.
            RefreshUI(false);

            base.OnUserFocusIn();
        }

        protected override void OnUserFocusOut()
        {
            EntryPoint(() =>
            {
                // On user going to Excel, discard all cached formulas
                foreach (TaskItem item in Model.Job.VerticalSearch(i => i is TaskItem))
                    item.IsSynced = false;
            });

            base.OnUserFocusOut();
        }

        protected override void OnUndo(UndoHolder holder, UndoAction action)
        {
            var oldNode = treeView.SelectedNode;
            base.OnUndo(holder, action);

            // Undo may not trigger the selection change event if the node continues
            // to be there, but the UI will still need updating
            if (treeView.SelectedNode == oldNode) RefreshUI(true);
        }

        private void CompareForm_Load(object sender, EventArgs e)
        {
            UpdateVisualStyle();
            ActiveControl = treeView; // Save keystrokes

            // Once the window is shown, save it in the stack (must be done afterwards because we rely
            // on knowing which actual window it is about)
            History.AddForm(this);
        }
        /// <summary>
        /// In alignment mode this button reads Continue: it turns the alignment check off and
        /// rebuilds into a normal comparison instead of closing.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (Model.CheckingAlignment)
            {
                EntryPoint(() =>
                {
                    Model.Options.CheckAlignment = false;
                    Recompare(Model.Options);
                });
            }
            else Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e) => Close();

        private void BtnAlign_Click(object sender, EventArgs e) => EntryPoint(() =>
        {
            // Nothing happens with an empty selection, or when LicenceManager.LicenceRequired
            // returns false.
            if (treeView.SelectedNodes.Count == 0 || !LicenceManager.LicenceRequired()) return;

            // Alignment changes are recorded through Undo, so OnUndo can revert them.
            Model.Align(treeView.SelectedNodes.Select(n => n.Tag as TreeItem),
                Undo);

            // A rebuild is needed when the model reports itself invalidated or no differences are
            // left.
            if (Model.Invalidated || Model.Job.DiffCount == 0)
            {
                Recompare(Model.Options);
            }
            else
            {
                // Move the selection to the item that could not be aligned
                if (Model.FailedItem != null)
                {
                    var failedNode = treeView.FindNodeByTag(Model.FailedItem);
                    if (failedNode is TreeNodeAdv node && treeView.SelectedNode != node)
                    {
                        treeView.SelectedNode = node;
                        return; // Changing the selection refreshes the UI
                    }
                }

                RefreshUI(true);
            }
        });

        /// <summary>
        /// Same refresh as a selection change, but without syncing with Excel; reselectRange
        /// additionally reselects the cells.
        /// </summary>
        private void RefreshUI(bool reselectRange)
        {
            treeView.FullUpdate();
            UpdateSides();
            HighlightRanges();
            btnAlign.Enabled = Model.CheckingAlignment &&
                treeView.SelectedNodes.Any(n => (n.Tag as TreeItem).DiffCount > 0);

            // Expensive, so do it last
            if (reselectRange) SelectOnSheet(true);
        }

        /// <summary>
        /// Standard designer disposal of the components container, which owns the context menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Double-clicking a node uses the base form's expand-all behaviour.
        /// </summary>
        private void TreeView_NodeMouseDoubleClick(object sender, TreeNodeAdvMouseEventArgs e)
        {
            TreeViewDoubleClickExpandAll(sender, e);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the controls and hooks up every event handler used above; the sample titles and
        /// formulas are replaced by UpdateSides, and the initial CancelButton and caption are reset
        /// by UpdateVisualStyle on load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.btnOK = new Button();
            this.splitMain = new SplitContainer();
            this.panelTop = new Panel();
            this.treeView = new TreeViewAdv();
            this.colLabel = new TreeColumn();
            this.colCount = new TreeColumn();
            this.nodeItem = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.nodeCount = new Aga.Controls.Tree.NodeControls.NodeTextBox();
            this.splitBottom = new SplitContainer();
            this.panelBottomLeft = new Panel();
            this.txtLeftTitle = new TextBoxCtrlFix();
            this.txtLeftFormula = new RichTextBoxCtrlFix();
            this.panelBottomRight = new Panel();
            this.txtRightTitle = new TextBoxCtrlFix();
            this.txtRightFormula = new RichTextBoxCtrlFix();
            this.btnMenu = new MenuButton();
            this.menuActions = new ContextMenuStrip(this.components);
            this.miOptions = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.miExplorePrecedents = new ToolStripMenuItem();
            this.miExploreDependents = new ToolStripMenuItem();
            this.miGoBack = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.miRecompare = new ToolStripMenuItem();
            this.miSwitch = new ToolStripMenuItem();
            this.miSwap = new ToolStripMenuItem();
            this.miExport = new ToolStripMenuItem();
            this.labelInterruption = new Label();
            this.btnAlign = new Button();
            this.btnCancel = new Button();
            ((ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.panelTop.SuspendLayout();
            ((ISupportInitialize)(this.splitBottom)).BeginInit();
            this.splitBottom.Panel1.SuspendLayout();
            this.splitBottom.Panel2.SuspendLayout();
            this.splitBottom.SuspendLayout();
            this.panelBottomLeft.SuspendLayout();
            this.panelBottomRight.SuspendLayout();
            this.menuActions.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.AccessibleName = "OK";
            this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(396, 321);
            this.btnOK.Margin = new Padding(3, 1, 3, 2);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(76, 24);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.BtnOK_Click);
            // 
            // splitMain
            // 
            this.splitMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            this.splitMain.Location = new Point(6, 7);
            this.splitMain.Margin = new Padding(4, 6, 4, 3);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.BackColor = SystemColors.WindowFrame;
            this.splitMain.Panel1.Controls.Add(this.panelTop);
            this.splitMain.Panel1.Padding = new Padding(1);
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.splitBottom);
            this.splitMain.Size = new Size(465, 310);
            this.splitMain.SplitterDistance = 205;
            this.splitMain.TabIndex = 0;
            this.splitMain.TabStop = false;
            // 
            // panelTop
            // 
            this.panelTop.BackColor = SystemColors.Control;
            this.panelTop.Controls.Add(this.treeView);
            this.panelTop.Dock = DockStyle.Fill;
            this.panelTop.Location = new Point(1, 1);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new Size(463, 203);
            this.panelTop.TabIndex = 1;
            // 
            // treeView
            // 
            this.treeView.AllowColumnReorder = true;
            this.treeView.BackColor = SystemColors.Window;
            this.treeView.BackColor2 = SystemColors.Window;
            this.treeView.BackgroundPaintMode = default(BackgroundPaintMode);
            this.treeView.BorderStyle = BorderStyle.None;
            this.treeView.CausesValidation = false;
            this.treeView.Columns.Add(this.colLabel);
            this.treeView.Columns.Add(this.colCount);
            this.treeView.CurrentNode = null;
            this.treeView.DefaultToolTipProvider = null;
            this.treeView.Dock = DockStyle.Fill;
            this.treeView.DragDropMarkColor = Color.Black;
            this.treeView.FullRowSelect = true;
            this.treeView.HighlightColorActive = SystemColors.Highlight;
            this.treeView.HighlightColorInactive = SystemColors.ButtonFace;
            this.treeView.LineColor = SystemColors.ControlDark;
            this.treeView.Location = new Point(0, 0);
            this.treeView.Model = null;
            this.treeView.Name = "treeView";
            this.treeView.NodeControls.Add(this.nodeItem);
            this.treeView.NodeControls.Add(this.nodeCount);
            this.treeView.OnVisibleOverride = null;
            this.treeView.SelectedNode = null;
            this.treeView.SelectionMode = TreeSelectionMode.Multi;
            this.treeView.ShowNodeToolTips = true;
            this.treeView.Size = new Size(463, 203);
            this.treeView.TabIndex = 0;
            this.treeView.UseColumns = true;
            this.treeView.NodeMouseDoubleClick += new EventHandler<TreeNodeAdvMouseEventArgs>(this.TreeView_NodeMouseDoubleClick);
            this.treeView.SelectionChanged += new EventHandler(this.TreeView_SelectionChanged);
            this.treeView.DrawControl += new EventHandler<Aga.Controls.Tree.NodeControls.DrawEventArgs>(this.TreeView_DrawControl);
            // 
            // colLabel
            // 
            this.colLabel.Header = "Item";
            this.colLabel.MinColumnWidth = 30;
            this.colLabel.SortOrder = SortOrder.None;
            this.colLabel.TooltipText = null;
            this.colLabel.Width = 390;
            // 
            // colCount
            // 
            this.colCount.Header = "Differences";
            this.colCount.SortOrder = SortOrder.None;
            this.colCount.TextAlign = HorizontalAlignment.Right;
            this.colCount.TooltipText = "Click to change alignment";
            this.colCount.Width = 120;
            // 
            // nodeItem
            // 
            this.nodeItem.DataPropertyName = "Label";
            this.nodeItem.IncrementalSearchEnabled = true;
            this.nodeItem.LeftMargin = 0;
            this.nodeItem.ParentColumn = this.colLabel;
            this.nodeItem.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // nodeCount
            // 
            this.nodeCount.DataPropertyName = "DisplayCount";
            this.nodeCount.IncrementalSearchEnabled = true;
            this.nodeCount.LeftMargin = 2;
            this.nodeCount.ParentColumn = this.colCount;
            this.nodeCount.TextAlign = HorizontalAlignment.Right;
            this.nodeCount.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // splitBottom
            // 
            this.splitBottom.Dock = DockStyle.Fill;
            this.splitBottom.Location = new Point(0, 0);
            this.splitBottom.Name = "splitBottom";
            // 
            // splitBottom.Panel1
            // 
            this.splitBottom.Panel1.BackColor = SystemColors.Highlight;
            this.splitBottom.Panel1.Controls.Add(this.panelBottomLeft);
            this.splitBottom.Panel1.Padding = new Padding(1);
            // 
            // splitBottom.Panel2
            // 
            this.splitBottom.Panel2.BackColor = SystemColors.WindowFrame;
            this.splitBottom.Panel2.Controls.Add(this.panelBottomRight);
            this.splitBottom.Panel2.Padding = new Padding(1);
            this.splitBottom.Size = new Size(465, 101);
            this.splitBottom.SplitterDistance = 228;
            this.splitBottom.TabIndex = 0;
            this.splitBottom.TabStop = false;
            // 
            // panelBottomLeft
            // 
            this.panelBottomLeft.BackColor = SystemColors.ActiveBorder;
            this.panelBottomLeft.Controls.Add(this.txtLeftTitle);
            this.panelBottomLeft.Controls.Add(this.txtLeftFormula);
            this.panelBottomLeft.Dock = DockStyle.Fill;
            this.panelBottomLeft.Location = new Point(1, 1);
            this.panelBottomLeft.Name = "panelBottomLeft";
            this.panelBottomLeft.Size = new Size(226, 99);
            this.panelBottomLeft.TabIndex = 3;
            // 
            // txtLeftTitle
            // 
            this.txtLeftTitle.BorderStyle = BorderStyle.None;
            this.txtLeftTitle.Dock = DockStyle.Top;
            this.txtLeftTitle.Location = new Point(0, 0);
            this.txtLeftTitle.Margin = new Padding(0);
            this.txtLeftTitle.Name = "txtLeftTitle";
            this.txtLeftTitle.ReadOnly = true;
            this.txtLeftTitle.Size = new Size(226, 16);
            this.txtLeftTitle.TabIndex = 2;
            this.txtLeftTitle.TabStop = false;
            this.txtLeftTitle.Text = "Left Title";
            this.txtLeftTitle.TextAlign = HorizontalAlignment.Center;
            this.txtLeftTitle.Enter += new EventHandler(this.OnTextBoxEnter);
            // 
            // txtLeftFormula
            // 
            this.txtLeftFormula.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            this.txtLeftFormula.BackColor = SystemColors.Window;
            this.txtLeftFormula.BorderStyle = BorderStyle.None;
            this.txtLeftFormula.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtLeftFormula.Location = new Point(0, 17);
            this.txtLeftFormula.Margin = new Padding(0, 1, 0, 0);
            this.txtLeftFormula.Name = "txtLeftFormula";
            this.txtLeftFormula.ReadOnly = true;
            this.txtLeftFormula.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.txtLeftFormula.Size = new Size(227, 80);
            this.txtLeftFormula.TabIndex = 0;
            this.txtLeftFormula.Text = "=A1";
            this.txtLeftFormula.DoubleClick += new EventHandler(this.Formula_DoubleClick);
            this.txtLeftFormula.Enter += new EventHandler(this.OnTextBoxEnter);
            // 
            // panelBottomRight
            // 
            this.panelBottomRight.BackColor = SystemColors.ActiveBorder;
            this.panelBottomRight.Controls.Add(this.txtRightTitle);
            this.panelBottomRight.Controls.Add(this.txtRightFormula);
            this.panelBottomRight.Dock = DockStyle.Fill;
            this.panelBottomRight.Location = new Point(1, 1);
            this.panelBottomRight.Name = "panelBottomRight";
            this.panelBottomRight.Size = new Size(231, 99);
            this.panelBottomRight.TabIndex = 5;
            // 
            // txtRightTitle
            // 
            this.txtRightTitle.BackColor = SystemColors.GradientInactiveCaption;
            this.txtRightTitle.BorderStyle = BorderStyle.None;
            this.txtRightTitle.Dock = DockStyle.Top;
            this.txtRightTitle.ForeColor = SystemColors.ActiveCaptionText;
            this.txtRightTitle.Location = new Point(0, 0);
            this.txtRightTitle.Margin = new Padding(0);
            this.txtRightTitle.Name = "txtRightTitle";
            this.txtRightTitle.ReadOnly = true;
            this.txtRightTitle.Size = new Size(231, 16);
            this.txtRightTitle.TabIndex = 4;
            this.txtRightTitle.TabStop = false;
            this.txtRightTitle.Text = "Right Title";
            this.txtRightTitle.TextAlign = HorizontalAlignment.Center;
            this.txtRightTitle.Enter += new EventHandler(this.OnTextBoxEnter);
            // 
            // txtRightFormula
            // 
            this.txtRightFormula.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                | AnchorStyles.Left | AnchorStyles.Right;
            this.txtRightFormula.BackColor = SystemColors.Window;
            this.txtRightFormula.BorderStyle = BorderStyle.None;
            this.txtRightFormula.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtRightFormula.Location = new Point(0, 17);
            this.txtRightFormula.Margin = new Padding(0, 1, 0, 0);
            this.txtRightFormula.Name = "txtRightFormula";
            this.txtRightFormula.ReadOnly = true;
            this.txtRightFormula.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.txtRightFormula.Size = new Size(231, 80);
            this.txtRightFormula.TabIndex = 0;
            this.txtRightFormula.Text = "=B1";
            this.txtRightFormula.DoubleClick += new EventHandler(this.Formula_DoubleClick);
            this.txtRightFormula.Enter += new EventHandler(this.OnTextBoxEnter);
            // 
            // btnMenu
            // 
            this.btnMenu.AccessibleName = "More";
            this.btnMenu.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnMenu.ArrowDirection = ArrowDirection.Down;
            this.btnMenu.ArrowHeight = 4;
            this.btnMenu.ArrowVisible = true;
            this.btnMenu.Location = new Point(314, 321);
            this.btnMenu.Margin = new Padding(3, 1, 3, 2);
            this.btnMenu.Menu = this.menuActions;
            this.btnMenu.Name = "btnMenu";
            this.btnMenu.Padding = new Padding(0, 0, 6, 0);
            this.btnMenu.Size = new Size(76, 24);
            this.btnMenu.TabIndex = 4;
            this.btnMenu.Text = "&More";
            this.btnMenu.UseVisualStyleBackColor = true;
            // 
            // menuActions
            // 
            this.menuActions.Items.AddRange(new ToolStripItem[] {
                this.miOptions,
                this.toolStripSeparator2,
                this.miExplorePrecedents,
                this.miExploreDependents,
                this.miGoBack,
                this.toolStripSeparator1,
                this.miRecompare,
                this.miSwitch,
                this.miSwap,
                this.miExport});
            this.menuActions.Name = "actionsMenu";
            this.menuActions.Size = new Size(187, 192);
            this.menuActions.Opening += new CancelEventHandler(this.MenuActions_Opening);
            // 
            // miOptions
            // 
            this.miOptions.Name = "miOptions";
            this.miOptions.ShortcutKeys = Keys.Alt | Keys.O;
            this.miOptions.Size = new Size(186, 22);
            this.miOptions.Text = "&Options";
            this.miOptions.Click += new EventHandler(this.BtnOptions_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(183, 6);
            // 
            // miExplorePrecedents
            // 
            this.miExplorePrecedents.Name = "miExplorePrecedents";
            this.miExplorePrecedents.Size = new Size(186, 22);
            this.miExplorePrecedents.Text = "Explore &Precedents";
            this.miExplorePrecedents.Click += new EventHandler(this.Explore_Click);
            // 
            // miExploreDependents
            // 
            this.miExploreDependents.Name = "miExploreDependents";
            this.miExploreDependents.Size = new Size(186, 22);
            this.miExploreDependents.Text = "Explore &Dependents";
            this.miExploreDependents.Click += new EventHandler(this.Explore_Click);
            // 
            // miGoBack
            // 
            this.miGoBack.Name = "miGoBack";
            this.miGoBack.Size = new Size(186, 22);
            this.miGoBack.Text = "Go to &Excel and Back";
            this.miGoBack.Click += new EventHandler(this.GoBack_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(183, 6);
            // 
            // miRecompare
            // 
            this.miRecompare.Name = "miRecompare";
            this.miRecompare.ShortcutKeys = Keys.Alt | Keys.R;
            this.miRecompare.Size = new Size(186, 22);
            this.miRecompare.Text = "&Recompare";
            this.miRecompare.Click += new EventHandler(this.Recompare_Click);
            // 
            // miSwitch
            // 
            this.miSwitch.Name = "miSwitch";
            this.miSwitch.ShortcutKeys = Keys.Control | Keys.Tab;
            this.miSwitch.Size = new Size(186, 22);
            this.miSwitch.Text = "S&witch Side";
            this.miSwitch.Click += new EventHandler(this.SwitchSide_Click);
            // 
            // miSwap
            // 
            this.miSwap.Name = "miSwap";
            this.miSwap.ShortcutKeys = Keys.Alt | Keys.S;
            this.miSwap.Size = new Size(186, 22);
            this.miSwap.Text = "&Swap Sides";
            this.miSwap.Click += new EventHandler(this.SwapSides_Click);
            // 
            // miExport
            // 
            this.miExport.Name = "miExport";
            this.miExport.ShortcutKeys = Keys.Alt | Keys.X;
            this.miExport.Size = new Size(186, 22);
            this.miExport.Text = "E&xport...";
            this.miExport.Click += new EventHandler(this.Export_Click);
            // 
            // labelInterruption
            // 
            this.labelInterruption.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.labelInterruption.AutoSize = true;
            this.labelInterruption.ForeColor = Color.Red;
            this.labelInterruption.Location = new Point(5, 325);
            this.labelInterruption.Margin = new Padding(3, 0, 3, 7);
            this.labelInterruption.Name = "labelInterruption";
            this.labelInterruption.Size = new Size(133, 15);
            this.labelInterruption.TabIndex = 2;
            this.labelInterruption.Text = "Incomplete comparison";
            // 
            // btnAlign
            // 
            this.btnAlign.AccessibleName = "Align";
            this.btnAlign.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnAlign.Location = new Point(5, 321);
            this.btnAlign.Margin = new Padding(3, 1, 3, 2);
            this.btnAlign.Name = "btnAlign";
            this.btnAlign.Size = new Size(76, 24);
            this.btnAlign.TabIndex = 1;
            this.btnAlign.Text = "&Align";
            this.btnAlign.UseVisualStyleBackColor = true;
            this.btnAlign.Click += new EventHandler(this.BtnAlign_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.AccessibleName = "Cancel";
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(87, 321);
            this.btnCancel.Margin = new Padding(3, 1, 3, 2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(76, 24);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.BtnCancel_Click);
            // 
            // CompareForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(477, 350);
            this.Controls.Add(this.btnAlign);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.labelInterruption);
            this.Controls.Add(this.btnMenu);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.btnOK);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(400, 117);
            this.Name = "CompareForm";
            this.Padding = new Padding(2, 1, 2, 3);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "IxnoLor - Compare Formulas";
            this.Load += new EventHandler(this.CompareForm_Load);
            this.KeyDown += new KeyEventHandler(this.KeyDownHandler);
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.panelTop.ResumeLayout(false);
            this.splitBottom.Panel1.ResumeLayout(false);
            this.splitBottom.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitBottom)).EndInit();
            this.splitBottom.ResumeLayout(false);
            this.panelBottomLeft.ResumeLayout(false);
            this.panelBottomLeft.PerformLayout();
            this.panelBottomRight.ResumeLayout(false);
            this.panelBottomRight.PerformLayout();
            this.menuActions.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
