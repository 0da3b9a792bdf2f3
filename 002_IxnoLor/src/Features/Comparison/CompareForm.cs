/*
 * Drives a two-pane comparison window: a tree of compared items on top and, below, a title and a
 * formula box for each side, with the current tree item mirrored as a selection in Excel. Tree
 * selection flows through UpdateCurrentItem into Model.CurrentItem. UpdateSides then fills and
 * colors the boxes, and HighlightRanges colors the cells; most actions end in RefreshUI, which
 * repeats those steps after a full tree redraw. Sided wrappers map model sides to controls and are
 * swapped together with Model.SidesSwapped, so code indexes controls by model side. Typing in a
 * formula box enters an edit mode that locks the tree and the other side until AcceptEditing
 * writes the formula through FormulaChangeAction or CancelEditing restores the box.
 */
using Lormevia.Common;
using Lormevia.Controls;
using PropStore = Lormevia.Common.PropStore;
using IxnoLor.Features.Formulas;
using IxnoLor.Features.Formulas.Explorer;
using System.Text.Json.Serialization;
using Aga.Controls.Tree;
using IxnoLor.Features.Comparison;
using IxnoLor.Licensing;
using IxnoLor.Properties;
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxnoLor.Features.Comparison
{
    partial class CompareForm : SelectorForm, IFormulaChangeMaster
    {
        /// <summary>
        /// Logger used only to record a failed restore in FormulaChangeAction.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Names one compared item and the side whose formula changed. It serves as an undo tag, as
        /// an entry in UndoData and as the change data handed to an explorer window, and
        /// FormulaChangePossible accepts no other type.
        /// </summary>
        private class FormulaChangeData
        {
            public required TreeItem Item { get; init; }
            public required Side Side { get; init; }
        }

        /// <summary>
        /// Window layout that GetFormParams stores and loads through App.Settings and
        /// ApplyFormParams puts back on the form.
        /// </summary>
        private class CompareFormParams
        {
            /// <summary>
            /// Settings key under which GetFormParams saves and loads this record.
            /// </summary>
            public const string Key = "CompareFormParams";

            public required Size Size { get; init; }
            /// <summary>
            /// Stored under short JSON names; both splitter values are fractions of the available
            /// length rather than pixels, so they still fit after the window size changes.
            /// </summary>
            [JsonPropertyName("MS")]
            public required float MainSplitterPercent { get; init; }
            [JsonPropertyName("BS")]
            public required float BottomSplitterPercent { get; init; }
            [JsonPropertyName("CW")]
            public required int[] ColumnWidths { get; init; }
        }

        protected override string LocationSettingsKey => "CompareFormLocation";

        /// <summary>
        /// Replaced as a whole by Recompare, which is why OnUndoRun and FormulaChangePossible
        /// compare an item's model with this one before acting on it.
        /// </summary>
        public Model Model { get; private set; }
        protected override TreeViewAdv GetTreeView => treeView; // typed access to control in derived class
        /// <summary>
        /// Title boxes, formula boxes and bottom panels indexed by model side; SwapSides swaps each
        /// wrapper so that an index reaches the control currently showing that side.
        /// </summary>
        private Sided<TextBox> _txtTitle;
        private Sided<RichTextBox> _txtFormula;
        private Sided<Panel> _panelBottom;
        /// <summary>
        /// Backing field of EditMode; other code goes through the property, whose setter does the
        /// locking.
        /// </summary>
        private bool _editMode;
        /// <summary>
        /// Characters that UpdateSides puts before the displayed text on each side: 1 when the text
        /// is wrapped in quotes, else 0. It shifts highlight positions, and StartEditing uses it to
        /// know when to strip the quotes.
        /// </summary>
        private Sided<int> _formulaOffset;
        /// <summary>
        /// Control that started the current edit; focus returns to it after the edit is accepted or
        /// cancelled.
        /// </summary>
        private Control _editSender;
        /// <summary>
        /// Caret in the formula box before an edit started, restored by CancelEditing when the edit
        /// began in that same box.
        /// </summary>
        private int _selectionStartBeforeEdit;
        /// <summary>
        /// Text in the box when editing began, without any added quotes; Ctrl+Z cancels the edit
        /// only while the box still holds exactly this text.
        /// </summary>
        private string _textAtEditStart;

        /// <summary>
        /// Expects a model whose root has at least one child, since the first child is selected and
        /// expanded at the end and First throws on an empty list.
        /// </summary>
        public CompareForm(Model model)
            : base(null, App.Window.Handle) // owner only for stacking, not parent
        {
            InitializeComponent();

            if (!ExplorerOptions.SmallFont)
            {
                // only change the fonts it's not changed already in the form designer

                // change initial font to the user-selected one before the param file is loaded in EntryPoint
                treeView.Font = ExplorerOptions.GetTreeViewFont();
                // Both titles and the right formula box take the left formula box font, so the two
                // sides render alike.
                txtLeftFormula.Font = ExplorerOptions.GetFormulaBoxFont();
                txtLeftTitle.Font = txtLeftFormula.Font;

                txtRightFormula.Font = txtLeftFormula.Font;
                txtRightTitle.Font = txtLeftFormula.Font;
            }

            ApplyTextScaling();

            // Every undo pushed while the form exists passes through OnUndoPushed, which tags it
            // so that running it later can return to the right item.
            Undo.OnUndoPushed += OnUndoPushed;

            //-------- DPI scaling ---------------------------

            miOptions.Image = App.GetDpiScaledImage("OptionsButton", 16);
            miRecompare.Image = App.GetDpiScaledImage(RibbonId.CompareButton.ToString(), 16);

            miExplorePrecedents.Text = Ribbon.GetLabel(RibbonId.ExplorePrecedentsButton);
            miExploreDependents.Text = Ribbon.GetLabel(RibbonId.ExploreDependentsButton);

            //-------------------------------

            Model = model;
            // A new comparison starts with the right side active, so unswapped the copy button
            // first points to the left.
            Model.ActiveSide = Side.Right;

            // elements that get swapped
            _txtTitle = new Sided<TextBox>(txtLeftTitle, txtRightTitle);
            _txtFormula = new Sided<RichTextBox>(txtLeftFormula, txtRightFormula);
            _panelBottom = new Sided<Panel>(splitBottom.Panel1, splitBottom.Panel2);

            // set the backcolor to be the same for all for nicer painting

            splitMain.Panel1.Padding = new Padding(1);

            // Places each formula box one pixel under its title and fills the rest of its panel;
            // for example, a 99-pixel panel with a 16-pixel title gives an 82-pixel box.
            foreach (Side side in Sides.Both)
            {
                _panelBottom[side].Padding = new Padding(1);

                _txtFormula[side].Location = new Point(_txtFormula[side].Location.X, _txtTitle[side].Bottom + 1);
                _txtFormula[side].Width = _panelBottom[side].Width;
                _txtFormula[side].Height = _panelBottom[side].Height - txtLeftTitle.Height - 1;
            }

            // The tree reads its nodes from the model itself, so Model must be set before any node
            // is selected.
            treeView.Model = Model;

            // The Excel-side sync for this first selection is done in OnLoad, which calls
            // UpdateCurrentItem itself.
            treeView.SelectedNode = treeView.Root.Children.First();
            treeView.SelectedNode.Expand();
        }

        /// <summary>
        /// Points the copy label and tooltip at the screen side that receives the copy, the side
        /// opposite the active model side, translated through the swap. Unswapped with the right
        /// side active, the target is the left and the label reads "&lt;&lt; &amp;Copy". Swapped,
        /// the active right side sits on the left of the screen, so the label reads "&amp;Copy
        /// &gt;&gt;".
        /// </summary>
        private void UpdateCopyButton()
        {
            // Nothing to update while the button is hidden, which is the case in values mode and
            // during the alignment check.
            if (!btnCopy.Visible)
                return;

            var copyTargetScreenSide = Model.SidesSwapped ? Model.ActiveSide : Model.ActiveSide.Opposite();

            btnCopy.Text = copyTargetScreenSide == Side.Left ?
                "<< &Copy" : "&Copy >>";

            tipCopy.SetToolTip(btnCopy, copyTargetScreenSide == Side.Left ?
                "Copy to Left (Ctrl+L)" : "Copy to Right (Ctrl+R)");
        }

        /// <summary>
        /// Sets the title, the buttons and the menu items for the two phases. In the alignment
        /// check, Continue, Align and Cancel are shown. In the normal comparison, Copy takes the
        /// place of the Align button, and only in formulas mode.
        /// </summary>
        private void UpdateVisualStyle()
        {
            var aligning = Model.CheckingAlignment;

            Text = aligning ? "IxnoLor - Checking Alignment" : "IxnoLor - Compare " +
                (Model.Options.Mode == CompareMode.Formulas ? "Formulas" : "Values");

            btnAlign.Visible = aligning;
            btnCancel.Visible = aligning;

            btnCopy.Left = btnAlign.Left;
            btnCopy.Visible = !aligning && Model.Options.Mode == CompareMode.Formulas;
            UpdateCopyButton();

            btnOK.Text = aligning ? "&Continue" : "OK";
            // Escape goes to Cancel during the alignment check and to OK otherwise; the EditMode
            // setter points it at the menu button while an edit is open.
            CancelButton = aligning ? btnCancel : btnOK;

            miExploreDependents.Enabled = !aligning;
            miExplorePrecedents.Enabled = !aligning;
            miExport.Enabled = !aligning;

            // The red notice appears only after a normal comparison whose root reports that it was
            // stopped.
            labelInterruption.Visible = !aligning && Model.Root.WasStopped;
        }

        /// <summary>
        /// Turning edit mode on locks everything that could change the current item or the other
        /// side: the tree, the opposite boxes and the copy button. The menu becomes a plain Cancel
        /// button and OK becomes Enter. Setting the current value again, or any value during the
        /// alignment check, does nothing.
        /// </summary>
        private bool EditMode
        {
            get => _editMode;
            set
            {
                if (value == _editMode || Model.CheckingAlignment)
                    return;

                _editMode = value;
                // The target is the side not being edited; the active side cannot change during an
                // edit, because SwitchActiveSide and UpdateCurrentItem return early in edit mode.
                var targetSide = Model.ActiveSide.Opposite();

                if (value)
                {
                    treeView.Enabled = false;

                    _txtFormula[targetSide].Enabled = false;
                    _txtTitle[targetSide].Enabled = false;

                    btnCopy.Enabled = false;

                    // With no menu attached, a click reaches BtnMenu_Click, which cancels the
                    // edit.
                    btnMenu.Menu = null;
                    btnMenu.Text = "Cancel";
                    btnMenu.Padding = new Padding(0, 0, 0, 0);

                    btnOK.Text = "&Enter";

                    CancelButton = btnMenu;
                }
                else
                {
                    treeView.Enabled = true;

                    // The copy button comes back only when a selected node still has differences,
                    // the same rule that RefreshUI and UpdateCurrentItem apply.
                    btnCopy.Enabled = !Model.CheckingAlignment && Model.Options.Mode is CompareMode.Formulas &&
                        treeView.SelectedNodes.Any(n => ((TreeItem)n.Tag).DiffCount > 0);

                    _txtFormula[targetSide].Enabled = true;
                    _txtTitle[targetSide].Enabled = true;

                    btnMenu.Padding = new Padding(0, 0, 6, 0);
                    btnMenu.Text = "&More";
                    btnMenu.Menu = menuActions;

                    btnOK.Text = "OK";

                    CancelButton = btnOK;
                }
            }
        }

        /// <summary>
        /// Applies the options dialog result either by rebuilding the comparison or by updating the
        /// live model in place; a null result leaves everything as it was.
        /// </summary>
        private void ShowOptions()
        {
            var newOptions = OptionsForm.ShowForm(this);
            if (newOptions == null)
                return;

            // A rebuild is needed when the new options change what gets compared. During the
            // alignment check, only turning the check off counts. Otherwise it takes turning the
            // check on, a mode change, a new comparison style or input handling in formulas mode,
            // or a new tolerance in values mode. Changing only the highlight colors or CopyFormats
            // takes the in-place branch.
            var restartNeeded =
                Model.CheckingAlignment ? !newOptions.CheckAlignment :
                    newOptions.CheckAlignment && !Model.Options.CheckAlignment ||
                    newOptions.Mode != Model.Options.Mode ||
                    Model.Options.Mode == CompareMode.Formulas && newOptions.ComparisonStyle != Model.Options.ComparisonStyle ||
                    Model.Options.Mode == CompareMode.Formulas && newOptions.IgnoreInputs != Model.Options.IgnoreInputs ||
                    Model.Options.Mode == CompareMode.Values && newOptions.ValueTolerance != Model.Options.ValueTolerance;

            if (restartNeeded)
            {
                Recompare(newOptions);
            }
            else
            {
                // FormulaStyle is not copied here; it is assigned last through the property, whose
                // setter acts only when the value differs from Model.Options, so copying it here
                // would skip the relabelling.
                Model.Options.ValueTolerance = newOptions.ValueTolerance;
                Model.Options.IgnoreInputs = newOptions.IgnoreInputs;
                Model.Options.CheckAlignment = newOptions.CheckAlignment;
                Model.Options.CopyFormats = newOptions.CopyFormats;
                Model.Options.Mode = newOptions.Mode;
                Model.Options.ComparisonStyle = newOptions.ComparisonStyle;

                if (Model.Options.HighlightCells != newOptions.HighlightCells ||
                    Model.Options.Highlight != newOptions.Highlight)
                {
                    Model.Options.HighlightCells = newOptions.HighlightCells;
                    Model.Options.Highlight = newOptions.Highlight;

                    // Reapplies highlights for the current selection with the new colors, or
                    // passes no ranges to the base method when highlighting was turned off.
                    if (Model.Options.HighlightCells)
                        HighlightRanges();
                    else
                        HighlightRanges(null, true);
                }

                FormulaStyle = newOptions.FormulaStyle;
            }
        }

        /// <summary>
        /// Changing the style relabels every item in the tree, redraws it and, in formulas mode,
        /// rewrites both formula boxes with their highlights; assigning the current value again
        /// does nothing.
        /// </summary>
        public override FormulaStyle FormulaStyle
        {
            get => Model.Options.FormulaStyle;
            set
            {
                if (value != Model.Options.FormulaStyle)
                {
                    Model.Options.FormulaStyle = value;

                    foreach (var item in TreeHelpers.DeepList(Model.Root))
                        item.UpdateLabels();

                    treeView.FullUpdate();

                    if (Model.Options.Mode == CompareMode.Formulas)
                        UpdateSides();
                }
            }
        }

        /// <summary>
        /// Builds a fresh model from the same job spec with the given or current options, keeps the
        /// active side and swap state, and loads it into the tree. Throws a message before anything
        /// changes when the reference workbook, sheet or range is no longer valid.
        /// </summary>
        private void Recompare(Options? options = null)
        {
            if (!Model.Spec.IsValid())
                throw new MessageException($"The {(Model.Spec is WorkbookJobSpec ? "workbook" : Model.Spec is WorksheetJobSpec ? "worksheet" : "range")} set as reference is no longer valid.") { Owner = this };

            // Cell highlights of the old model are dropped first; UpdateCurrentItem applies new
            // ones for the new model.
            HighlightRanges(null, true);

            var newModel = new Model(Model.Spec, options ?? Model.Options) { ActiveSide = Model.ActiveSide, SidesSwapped = Model.SidesSwapped };

            // When the alignment phase is unchanged, ResetModel gets a comparer that matches old
            // and new nodes by the TreeItem they carry; a null comparer marks a change of phase.
            var comparer = newModel.CheckingAlignment == Model.CheckingAlignment ? ProjectionEqualityComparer<object>.Create(item => item as TreeItem) : null;

            Model = newModel;
            // Must run after Model is replaced, because it reads the new CheckingAlignment and
            // Options.
            UpdateVisualStyle();
            treeView.ResetModel(Model, comparer);
            UpdateCurrentItem();

            // can't undo automatic align or a recompare
            if (comparer is null)
            {
                Undo.Clear();
                UndoData.Clear();
            }
            else
                Undo.MoveAllInto(Undo);

            // Multi-item undo actions are invalidated, so running one later takes the full
            // Recompare path in OnUndoRun.
            foreach (var undoItem in Undo.AllActions().OfType<UndoMultipleItems>())
                undoItem.InvalidateModel();
        }

        /// <summary>
        /// Renders the current item into both bottom panes. Frame and title colors mark the active
        /// side, and a formula box is white only when that side is editable and its cell exists.
        /// With updateFormulas, the titles and texts are also rewritten and the unmatched parts are
        /// colored red; SwitchActiveSide passes false to recolor only.
        /// </summary>
        private void UpdateSides(bool updateFormulas = true)
        {
            var item = Model.CurrentItem;
            var display = item.DisplayData;
            // Red parts are computed only outside edit mode and the alignment check, for an item
            // with differences and text on both sides. When one side's cell is missing, each side
            // is marked in full, so a 5-character text gets one part starting at 0 with length 5;
            // otherwise StringMatch returns the unmatched parts of the two formulas.
            Sided<List<StringPart>> highlights =
                updateFormulas && !Model.CheckingAlignment && !EditMode && item.DiffCount > 0 &&
                display.Left != null && display.Right != null
                ? !item.Data.Left.Exists || !item.Data.Right.Exists
                    ? new(s => [new(0, display[s].Length)])
                    : StringMatch.GetUnmatchedParts(
                        display.Select<IMatchString>(d => new FormulaString(d)), out _)
                : default;

            foreach (var side in Sides.Both)
            {
                var formula = !Model.CheckingAlignment && Model.Options.Mode == CompareMode.Formulas && item.FormulaEditable(side);

                _panelBottom[side].BackColor = Model.ActiveSide == side ? SystemColors.Highlight : SystemColors.WindowFrame;

                _txtTitle[side].BackColor = Model.ActiveSide == side ? SystemColors.GradientInactiveCaption : SystemColors.Control;
                _txtTitle[side].ForeColor = Model.ActiveSide == side ? SystemColors.ActiveCaptionText : SystemColors.WindowText;

                _txtFormula[side].BackColor = formula && item.Data[side].Exists ? SystemColors.Window : SystemColors.Control;

                if (updateFormulas)
                {
                    _txtTitle[side].Text = item.Title[side] ?? "";

                    // A side showing the model's different-inputs label is wrapped in quotes, and
                    // an offset of 1 moves each highlight past the opening quote.
                    if (item.Data[side].Exists && display[side] == Model.DifferentInputsLabel)
                    {
                        _txtFormula[side].Text = "\"" + display[side] + "\"";
                        _formulaOffset[side] = 1;
                    }
                    else
                    {
                        _txtFormula[side].Text = display[side] ?? "";
                        _formulaOffset[side] = 0;
                    }

                    if (highlights[side] != null)
                    {
                        // Each part is selected and painted red in turn; with offset 1, a part at
                        // 3 of length 2 colors the characters at index 4 and 5.
                        foreach (var part in highlights[side])
                        {
                            _txtFormula[side].SelectionStart = part.Start + _formulaOffset[side];
                            _txtFormula[side].SelectionLength = part.Length;
                            _txtFormula[side].SelectionColor = Color.Red;
                        }

                        // Clearing the length before the caret moves keeps the last red part from
                        // staying selected.
                        _txtFormula[side].SelectionLength = 0;
                    }

                    // The caret is left at the end of the text, and StartEditing takes this
                    // position as its starting caret.
                    _txtFormula[side].SelectionStart = _txtFormula[side].Text.Length;
                }

                // Read-only follows the same editability rule as the background, so values mode,
                // the alignment check and non-editable items block typing.
                _txtTitle[side].ReadOnly = !formula;
                _txtFormula[side].ReadOnly = !formula;
            }
        }

        /// <summary>
        /// When the option is on, collects the cells of the selected block, difference and
        /// alignment items on both sides and hands them to the base overload; selected nodes of
        /// other kinds add nothing.
        /// </summary>
        private void HighlightRanges()
        {
            if (!Model.Options.HighlightCells)
                return;

            List<ColoredRange> ranges = [];

            foreach (var node in treeView.SelectedNodes)
            {
                var item = node.Tag as TreeItem;

                if (item is BlockItem or DiffItem or AlignmentDiff)
                {
                    foreach (var side in Sides.Both)
                    {
                        // An alignment difference is colored only on a side that has extra lines,
                        // so a side with 0 gets no color.
                        if (item is AlignmentDiff { ExtraLines: var extraLines } && extraLines[side] <= 0)
                            continue;

                        // While sides are swapped, the color comes from the other side's entry.
                        var actualSide = Model.SidesSwapped ? side.Opposite() : side;
                        if (item.FastRange[side] != null)
                            ranges.Add(new(item.FastRange[side], new ExcelColor(Model.Options.Highlight[actualSide], false, true)));
                    }
                }
            }

            HighlightRanges(ranges, true);
        }

        /// <summary>
        /// Makes the tree's current node the model's current item and brings the rest in line with
        /// it: menu and button states, the active side, both panes, the cell highlights and finally
        /// the selection in Excel. Ignored in edit mode, where the tree is disabled anyway.
        /// </summary>
        private void UpdateCurrentItem()
        {
            if (EditMode)
                return;

            var item = (TreeItem)treeView.CurrentNode.Tag;
            Model.CurrentItem = item;

            miEditFormula.Enabled = !Model.CheckingAlignment && Model.Options.Mode is CompareMode.Formulas && (Model.CurrentItem.FormulaEditable(Side.Left) || Model.CurrentItem.FormulaEditable(Side.Right));

            // Only the nearest task item at or above the current one is synced with Excel, not the
            // whole tree.
            if (item.ThisAndUp().FirstOrDefault(i => i is TaskItem) is TaskItem task)
                task.SyncWithExcel();

            var highlightedNodeSelected = treeView.SelectedNodes.Any(n => ((TreeItem)n.Tag).DiffCount > 0);

            btnAlign.Enabled = highlightedNodeSelected && Model.CheckingAlignment;
            btnCopy.Enabled = highlightedNodeSelected && !Model.CheckingAlignment && Model.Options.Mode == CompareMode.Formulas;

            // The active side flips when it has no sheet or book but the other side has one, or
            // when an alignment difference has extra lines only on the other side, for example 0
            // on the active side and 2 on the opposite one.
            if (item.ExcelSheetOrBook[Model.ActiveSide] == null && item.ExcelSheetOrBook[Model.ActiveSide.Opposite()] != null ||
                item is AlignmentDiff { ExtraLines: var extraLines } && extraLines[Model.ActiveSide] == 0 && extraLines[Model.ActiveSide.Opposite()] > 0)
                Model.ActiveSide = Model.ActiveSide.Opposite();

            UpdateSides();
            UpdateCopyButton();
            HighlightRanges();

            dynamic activeSheet = item.ExcelSheetOrBook[Model.ActiveSide];

            // From here the Excel selection is mirrored. The side-by-side path needs both sides to
            // be valid sheets in differently named workbooks, Excel 2013 or later, and both ranges
            // present and valid; otherwise a plain SelectOnSheet is used. An active target that is
            // neither a valid sheet nor a valid workbook stops without selecting anything.
            bool simpleSelect = !ExcelSheet.IsValidSheet(activeSheet);
            if (simpleSelect && !ExcelBook.IsValid(activeSheet))
                return;

            dynamic oppositeSheet = item.ExcelSheetOrBook[Model.ActiveSide.Opposite()];

            simpleSelect = simpleSelect || !App.Excel.Is2013Plus || !ExcelSheet.IsValidSheet(oppositeSheet);

            Microsoft.Office.Interop.Excel.Workbook? selectedWb = null;
            Microsoft.Office.Interop.Excel.Workbook? oppositeWb = null;

            if (!simpleSelect)
            {
                selectedWb = (Microsoft.Office.Interop.Excel.Workbook)activeSheet.Parent;
                oppositeWb = (Microsoft.Office.Interop.Excel.Workbook)oppositeSheet.Parent;
                simpleSelect = selectedWb.Name == oppositeWb.Name;
            }

            var activeRange = item.FastRange[Model.ActiveSide];
            var oppositeRange = item.FastRange[Model.ActiveSide.Opposite()];

            if (!simpleSelect)
                simpleSelect = activeRange == null || oppositeRange == null ||
                    item.ExcelRange[Model.ActiveSide] == null || item.ExcelRange[Model.ActiveSide.Opposite()] == null ||
                    !activeRange.IsValid() || !oppositeRange.IsValid();

            if (simpleSelect)
            {
                SelectOnSheet();
                return;
            }

            // The opposite workbook is switched to the item's sheet and its range unhidden before
            // the active side is selected.
            if (oppositeWb.ActiveSheet.Name != oppositeSheet.Name)
                ExcelSheet.SafeSelect(oppositeSheet);

            Unhide(oppositeRange);
            SelectOnSheet();

            ExpandOutline(oppositeRange);
            ExpandOutline(activeRange);

            var window = selectedWb.Windows.Cast<Microsoft.Office.Interop.Excel.Window>().FirstOrDefault();
            if (window != null)
            {
                var windowOpposite = oppositeWb.Windows.Cast<Microsoft.Office.Interop.Excel.Window>().FirstOrDefault();
                if (windowOpposite != null)
                {
                    // Both windows take the lower zoom when they share a split row or column, so
                    // 100 and 85 both become 85. Scroll positions are copied from the active
                    // window for each split axis that matches.
                    var splitZoom = Math.Min((double)windowOpposite.Zoom, (double)window.Zoom);

                    // same region view
                    if (window.SplitRow == windowOpposite.SplitRow || window.SplitColumn == windowOpposite.SplitColumn)
                    {
                        if (windowOpposite.Zoom != splitZoom)
                            windowOpposite.Zoom = splitZoom;

                        if (window.Zoom != splitZoom)
                            window.Zoom = splitZoom;
                    }

                    // scrolled in the same rows/columns
                    if (window.SplitRow == windowOpposite.SplitRow)
                        windowOpposite.ScrollRow = window.ScrollRow;

                    if (window.SplitColumn == windowOpposite.SplitColumn)
                        windowOpposite.ScrollColumn = window.ScrollColumn;
                }
            }
        }

        /// <summary>
        /// Makes the other side active, activating that side's workbook first when selectOnSheet is
        /// set; if activation fails, it throws before the side changes. Only colors are refreshed,
        /// not the formula texts.
        /// </summary>
        private void SwitchActiveSide(bool selectOnSheet = true)
        {
            if (EditMode)
                return;

            // Picks the workbook of the side that is about to become active.
            var targetWorkbook = Model.ActiveSide == Side.Left ? Model.Spec.RightWorkbook : Model.Spec.LeftWorkbook;
            if (selectOnSheet && !targetWorkbook.SafeActivate())
                throw new MessageException("Cannot activate the required workbook. It may have been closed.") { Owner = this };

            Model.ActiveSide = Model.ActiveSide.Opposite();
            UpdateSides(false);
            UpdateCopyButton();

            if (selectOnSheet)
                SelectOnSheet();
        }

        /// <summary>
        /// Copies the selected items into targetSide through the model, which records the change in
        /// Undo, then refreshes and reselects on the sheet. Values mode throws, and an empty
        /// selection does nothing.
        /// </summary>
        private void CopyData(Side targetSide)
        {
            if (Model.Options.Mode == CompareMode.Values)
                throw new NotSupportedException();

            if (treeView.SelectedNodes.Count == 0)
                return;

            // When formats are copied too, the existing highlights are removed first; RefreshUI
            // puts them back afterwards.
            if (Model.Options.CopyFormats)
                HighlightRanges(null, true);

            Model.CopyData(targetSide, treeView.SelectedNodes.Select(n => (TreeItem)n.Tag), Undo);
            RefreshUI(true);
        }

        /// <summary>
        /// Moves focus from a formula or title box to the matching box on the other side; focus
        /// anywhere else is left alone.
        /// </summary>
        private void FocusOppositeTextbox()
        {
            var current = this.ActiveLeafControl();

            foreach (var side in Sides.Both)
            {
                if (current == _txtFormula[side])
                {
                    _txtFormula[side.Opposite()].Focus();
                    return;
                }

                if (current == _txtTitle[side])
                {
                    _txtTitle[side.Opposite()].Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// Handles the form's keyboard shortcuts, each gated by the Enabled state of its menu item
        /// or button, and passes anything else to the base handler with Handled reset. In edit mode
        /// only Escape, and Ctrl+Z while the text is still unchanged, are taken; every other key
        /// goes through to the box.
        /// </summary>
        protected override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Handled)
                return;

            // suppresses resorting column for example
            e.Handled = true;

            if (EditMode)
            {
                if (e.KeyData == Keys.Escape ||
                    e.KeyData == (Keys.Z | Keys.Control) && _txtFormula[Model.ActiveSide].Text == _textAtEditStart)
                    CancelEditing();
                else
                    e.Handled = false;
            }
            else if (e.KeyData == Keys.F2)
            {
                if (miEditFormula.Enabled)
                    StartEditing(this.ActiveLeafControl());
            }
            else if (e.KeyData == (Keys.Alt | Keys.R))
            {
                if (miRecompare.Enabled)
                    Recompare(Model.Options);
            }
            else if (e.KeyData == (Keys.Alt | Keys.O))
            {
                if (miOptions.Enabled)
                    ShowOptions();
            }
            else if (e.KeyData == (Keys.Control | Keys.Tab))
            {
                if (miSwitch.Enabled)
                {
                    SwitchActiveSide();
                    FocusOppositeTextbox();
                }
            }
            else if (e.KeyData == (Keys.Control | Keys.S))
            {
                if (miSwap.Enabled)
                {
                    SwapSides();
                    FocusOppositeTextbox();
                }
            }
            else if (e.KeyData == (Keys.Alt | Keys.X))
            {
                if (miExport.Enabled)
                    Export();
            }
            else if (e.KeyData is (Keys.Control | Keys.L) or (Keys.Control | Keys.R))
            {
                // L or R names a screen side, which maps to the other model side while swapped;
                // for example, swapped Ctrl+L copies into the right model side.
                var startSide = e.KeyCode == Keys.L ? Side.Left : Side.Right;
                var targetSide = Model.SidesSwapped ? startSide.Opposite() : startSide;

                if (btnCopy.Visible && btnCopy.Enabled)
                    CopyData(targetSide);
            }
            else if (ShortcutManager.MatchesMainCommand(e, RibbonId.ExplorePrecedentsButton))
            {
                if (miExplorePrecedents.Enabled)
                    OpenFormulaExplorerForm(LaunchType.Precedents);
            }
            else if (ShortcutManager.MatchesMainCommand(e, RibbonId.ExploreDependentsButton))
            {
                if (miExploreDependents.Enabled)
                    OpenFormulaExplorerForm(LaunchType.Dependents);
            }
            else
            {
                e.Handled = false;

                base.KeyDownHandler(sender, e);
            }
        }

        /// <summary>
        /// Opens the formula explorer for the active side of the selected items. Several ranges go
        /// as one multi launch. A single range goes as a selection launch, which carries the
        /// opposite side's formula for comparison when both sides have formulas and differ. Any
        /// selected range that is no longer valid stops the whole launch with a message.
        /// </summary>
        private void OpenFormulaExplorerForm(LaunchType launchType)
        {
            if (treeView.CurrentNode == null)
                return;

            var side = Model.ActiveSide;

            var rangeStore = new FastRangeStore();

            foreach (TreeNodeAdv node in treeView.SelectedNodes)
                if (node.Tag is TreeItem item && item.ExcelRange[side] is { } range)
                {
                    if (!ExcelRange.IsValid(range))
                        throw new MessageException("Selected range is no longer valid.");

                    // A range whose first cell holds a formula is reduced to its top-left cell,
                    // range[1, 1] in Excel's 1-based indexing; other ranges are passed whole.
                    rangeStore.Add(new FastRange(item.Data[side].Cell.FormulaR1C1?.StartsWith("=") == true ? range[1, 1] : range));
                }

            if (rangeStore.Count <= 0)
                return;

            var rng = rangeStore.First();

            var currentItem = Model.CurrentItem;

            var focused = this.ActiveLeafControl();

            LaunchParams launch;
            if (rangeStore.Count > 1)
                launch = new MultiLaunch(launchType, rangeStore, new SheetContext(rng), App.Window.Handle);
            else
            {
                var selectionLaunch = new SelectionLaunch(launchType, rng.ExcelRange, null);

                if (currentItem.Data.Left.Cell.FormulaA1 != null && currentItem.Data.Right.Cell.FormulaA1 != null && currentItem.DiffCount > 0)
                {
                    selectionLaunch.SetComparisonFormula(currentItem.Data[side.Opposite()].Cell.FormulaA1, currentItem.Data[side.Opposite()].Cell.FormulaR1C1, Model.Options.FormulaStyle.IsLocal);
                    selectionLaunch.CustomTitle = currentItem.Title[side];
                }

                launch = selectionLaunch;
            }

            launch.FormulaStyle = Model.Options.FormulaStyle;

            // the explorer performs negotiation on duplicate forms so we can't assume it's a new one being opened
            if (Formulas.Manager.ExploreCells(launch, this) is ExplorerForm explorer && explorer.Formula == currentItem.DisplayData[side])
            {
                // When the explorer shows the same formula as this form, the caret is carried over
                // and FormulaChangeData is attached, so edits made there come back through
                // FormulaChangePossible and FormulaChangeAction.
                if (focused == _txtFormula[side])
                    explorer.FormulaCaret = _txtFormula[side].SelectionStart;

                explorer.ExternalFormulaChangeData = new FormulaChangeData { Side = side, Item = currentItem };
            }
        }

        /// <summary>
        /// Toggles which model side is drawn on which half of the screen. The three Sided wrappers
        /// are swapped together so that indexing by model side reaches the control now showing that
        /// side, and every item label is rebuilt before the UI refresh.
        /// </summary>
        private void SwapSides()
        {
            Model.SidesSwapped = !Model.SidesSwapped;

            _txtFormula = _txtFormula.Swap();
            _txtTitle = _txtTitle.Swap();
            _panelBottom = _panelBottom.Swap();

            foreach (TreeItem child in Model.Root.DeepList())
                child.UpdateLabels();

            if (!Model.CheckingAlignment)
                UpdateCopyButton();

            RefreshUI(false);
        }

        /// <summary>
        /// No report is generated when the licence check fails.
        /// </summary>
        private void Export()
        {
            if (Licensing.Manager.LicenceOrNag(NagOption.LicenceRequired, 1))
                Report.Generate(Model);
        }

        /// <summary>
        /// Does a full redraw followed by the same per-item updates as UpdateCurrentItem, without
        /// changing the current item or the active side; reselect also repeats the Excel selection.
        /// </summary>
        private void RefreshUI(bool reselect)
        {
            treeView.FullUpdate();

            UpdateSides();
            UpdateCopyButton();
            HighlightRanges();

            var highlightedNodeSelected = treeView.SelectedNodes.Any(n => ((TreeItem)n.Tag).DiffCount > 0);

            btnAlign.Enabled = highlightedNodeSelected && Model.CheckingAlignment;
            btnCopy.Enabled = highlightedNodeSelected && !Model.CheckingAlignment && Model.Options.Mode == CompareMode.Formulas;

            miEditFormula.Enabled = !Model.CheckingAlignment && Model.Options.Mode is CompareMode.Formulas && (Model.CurrentItem.FormulaEditable(Side.Left) || Model.CurrentItem.FormulaEditable(Side.Right));

            if (reselect)
                SelectOnSheet();
        }

        #region Editing

        /// <summary>
        /// Enters edit mode on the active side's formula box. If only the other side is editable
        /// and the edit did not start from the active box, it switches sides first; otherwise a
        /// non-editable active side means no edit.
        /// </summary>
        private void StartEditing(Control sender, KeyPressEventArgs? trigger = null)
        {
            // respect which side is editable and prefer the current side first
            if (!Model.CurrentItem.FormulaEditable(Model.ActiveSide))
            {
                // only switch if the clicked text box belongs to the non-editable side, value mode has a dummy text box for the opposite side for example

                if (sender != _txtFormula[Model.ActiveSide] && Model.CurrentItem.FormulaEditable(Model.ActiveSide.Opposite()))
                    SwitchActiveSide();
                else
                    return;
            }

            _editSender = sender;

            var tb = _txtFormula[Model.ActiveSide];
            tb.Focus();

            tb.BackColor = SystemColors.Window;

            _textAtEditStart = tb.Text;
            var start = tb.SelectionStart;

            // The caret is stored here only when editing starts from elsewhere; for a key in the
            // box itself, TxtFormula_KeyDown has already stored it.
            if (sender != tb)
                _selectionStartBeforeEdit = start;

            // A side without a cell starts with an empty box or with just the typed character; the
            // key is marked handled so it is not inserted a second time.
            if (!Model.CurrentItem.Data[Model.ActiveSide].Exists)
            {
                _textAtEditStart = trigger?.KeyChar.ToString() ?? "";
                if (trigger != null)
                    trigger.Handled = true;

                tb.Text = _textAtEditStart;
                tb.SelectionStart = _textAtEditStart.Length;
            }
            else if (_formulaOffset[Model.ActiveSide] > 0)
            {
                // Quoted text loses its quotes before editing. A box holding "abc" (5 characters)
                // with the caret at 4 becomes abc with the caret at 3, clamped to the range 0 to
                // 3.
                if (_textAtEditStart.StartsWith("\""))
                {
                    _textAtEditStart = _textAtEditStart.Substring(1);
                    start--;
                }
                if (_textAtEditStart.EndsWith("\""))
                    _textAtEditStart = _textAtEditStart.Substring(0, _textAtEditStart.Length - 1);

                start = Math.Max(0, Math.Min(start, _textAtEditStart.Length));

                tb.Text = _textAtEditStart;
                tb.SelectionStart = start;
            }

            EditMode = true;
        }

        /// <summary>
        /// Accepts a change from another window only while this form is visible and the item
        /// belongs to the current model; items of a replaced model are refused.
        /// </summary>
        public bool FormulaChangePossible(object data) =>
            // we are open and the same model
            data is FormulaChangeData { Item.Model: var model } && Visible && model == Model;

        /// <summary>
        /// Writes newFormula into the item's cells on the given side, updates the model and hands
        /// back an undo action. Throws a message when the cell is gone, when part of an array would
        /// be changed, or when Excel rejects the formula. Both AcceptEditing and an explorer window
        /// holding FormulaChangeData call it.
        /// </summary>
        public void FormulaChangeAction(string newFormula, FormulaStyle style, object bag, out UndoAction undo)
        {
            if (bag is not FormulaChangeData { Item: var item, Side: var side } data)
                throw new UnexpectedException("Supplied incorrect change data.");

            if (!ExcelRange.IsValid(item.FastRange[side]?.ExcelRange))
                throw new MessageException("The cell is not accessible.");

            // Only a definite true or false from HasArray passes; any other result is refused as a
            // partial array change.
            if (item.FastRange[side].ExcelRange.HasArray is not bool isArray)
                throw new MessageException("Cannot change part of an array.");

            // when changing A1 in a range, everything should be offsetted
            var targetRange = item.FastRange[side].Area == 1 || isArray || style.IsR1C1 || !newFormula.StartsWith("=")
                ? item.FastRange[side]
                : item.FastRange[side].SingleCell(0);

            // For a non-array A1 formula on several cells, only the first cell is written. For
            // B2:B4 typed as =A2, B2 gets the formula, Excel's R1C1 form =RC[-1] is read back and
            // set on all three cells, so each cell refers to its own row. oldFormula keeps the
            // first cell's formula for a restore if that second step fails.
            var oldFormula =
                targetRange != item.FastRange[side]
                    ? ExcelRange.GetFormula(targetRange.ExcelRange, ref style) as string
                    : null; // array or non-formula

            FastRangeStore rangeStore = new() { item.FastRange[side] };

            // The undo action is built before any cell is written and becomes runnable only once
            // the outcome is known.
            undo = new RangePropsUndo(rangeStore, new PropStore.RangeProp[] { new PropStore.FormulasProp(FormulaStyle.InvariantR1C1) }) { SelectAfterUndo = item.FastRange[side].ExcelRange, WeakTag = data, Name = "Formula Change", NotificationHandler = this, CanRun = false };

            try
            {
                ExcelRange.SetFormula(targetRange.ExcelRange, newFormula, ref style, isArray ? FormulaType.LegacyArray : FormulaType.Regular);
            }
            catch
            {
                throw new MessageException("Formula is not valid or cannot be updated.");
            }

            if (targetRange != item.FastRange[side])
            {
                try
                {
                    var enteredFormulaR1C1 = (string)ExcelRange.GetFormulaR1C1(targetRange.ExcelRange, style.IsLocal); // need to use what Excel produced

                    ExcelRange.SetFormulaR1C1(item.FastRange[side].ExcelRange, enteredFormulaR1C1, style.IsLocal, FormulaType.Regular);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // "undo" the failed action
                        ExcelRange.SetFormula(targetRange.ExcelRange, oldFormula, ref style);
                    }
                    catch (Exception ex2)
                    {
                        // If the restore also fails, the cells stay changed, so the undo action is
                        // made runnable to let the user take the change back.
                        undo.CanRun = true;

                        log.Error("Failed to restore cell formula that was already changed.", ex2);
                    }

                    throw new MessageException("Formula cannot be updated across the entire block of cells.", ex);
                }
            }

            undo.CanRun = true;

            // Recorded in UndoData; OnUndoRun removes it again when this change is undone.
            UndoData.Add(data);

            Model.UpdateFormula(data.Side, data.Item);

            // In edit mode the caller refreshes after leaving it; a change from another window is
            // refreshed here without raising events.
            if (!EditMode)
                this.WithoutEvents(() => RefreshUI(false));
        }

        /// <summary>
        /// Commits the edited text for the current item, and treats an unchanged text on an
        /// existing cell as a cancel. On failure the undo action is rolled back, edit mode stays on
        /// and the exception propagates. On success the undo is pushed, and the caret stays where
        /// it was unless Excel changed the text beyond letter case, in which case it goes to the
        /// end.
        /// </summary>
        private void AcceptEditing()
        {
            var formulaBox = _txtFormula[Model.ActiveSide];
            var formula = formulaBox.Text;

            if (formula == Model.CurrentItem.DisplayData[Model.ActiveSide] && Model.CurrentItem.Data[Model.ActiveSide].Exists)
            {
                // protect from accidental exit-enter with no changes
                CancelEditing();

                return;
            }

            var caret = formulaBox.SelectionStart;

            FormulaChangeData data = new() { Item = Model.CurrentItem, Side = Model.ActiveSide };

            UndoAction? undo = null;
            try
            {
                FormulaChangeAction(formula, Model.Options.FormulaStyle, data, out undo);
                EditMode = false;
                RefreshUI(false);
            }
            catch
            {
                undo?.RollBack();
                // Restores edit mode when the failure came after it was turned off; otherwise the
                // setter ignores the unchanged value.
                EditMode = true;
                throw;
            }
            // Pushed only after success; OnUndoPushed then finds WeakTag already set by
            // FormulaChangeAction and leaves the action as it is.
            Undo.Push(undo);

            formulaBox.SelectionStart = formula.Equals(formulaBox.Text, StringComparison.OrdinalIgnoreCase) ? caret : formulaBox.Text.Length;

            _editSender?.Focus();
        }

        /// <summary>
        /// Leaves edit mode and rewrites both boxes from the model, discarding the typed text; the
        /// caret returns to its old place only when editing began in the formula box itself.
        /// </summary>
        private void CancelEditing()
        {
            if (!EditMode)
                return;

            EditMode = false;
            UpdateSides();

            if (_editSender == _txtFormula[Model.ActiveSide])
                _txtFormula[Model.ActiveSide].SelectionStart = _selectionStartBeforeEdit;

            _editSender?.Focus();
        }

        #endregion Editing

        /// <summary>
        /// Returns the stored layout when loading and one exists, and the current layout otherwise;
        /// save writes whichever was chosen. Splitters are kept as fractions: a distance of 205 on
        /// a 310-pixel container with a 4-pixel splitter gives 205/306, about 0.67.
        /// </summary>
        protected override object GetFormParams(bool load, bool save)
        {
            var pm = load ? App.Settings.Load<CompareFormParams>(CompareFormParams.Key) : null;

            if (pm is null)
            {
                pm = new CompareFormParams
                {
                    Size = Size,
                    MainSplitterPercent = (float)splitMain.SplitterDistance / (splitMain.Height - splitMain.SplitterWidth),
                    BottomSplitterPercent = (float)splitBottom.SplitterDistance / (splitBottom.Width - splitBottom.SplitterWidth),
                    ColumnWidths = treeView.Columns.Select(c => c.Width).ToArray()
                };
            }

            if (save)
                App.Settings.Save(pm, CompareFormParams.Key);

            return pm;
        }

        /// <summary>
        /// Column widths are restored only when the stored count matches the tree's columns.
        /// Splitter fractions are turned back into pixels for the current size, so 0.67 of 396
        /// gives 265.
        /// </summary>
        protected override void ApplyFormParams(object? formParams)
        {

            if (formParams is not CompareFormParams pm)
                throw new UnexpectedException("Incorrect parameter type");

            Size = pm.Size;

            if (treeView.Columns.Count == pm.ColumnWidths.Length)
            {
                for (var i = 0; i < pm.ColumnWidths.Length; i++)
                    treeView.Columns[i].Width = pm.ColumnWidths[i];
            }

            splitMain.SplitterDistance = (int)((splitMain.Height - splitMain.SplitterWidth) * pm.MainSplitterPercent);
            splitBottom.SplitterDistance = (int)((splitBottom.Width - splitBottom.SplitterWidth) * pm.BottomSplitterPercent);
        }

        #region Event handlers

        /// <summary>
        /// Skipped in the designer. At run time the first full sync with Excel happens here, and
        /// events are enabled only after that setup.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (DesignMode)
                return;

            EntryPoint(() =>
            {
                UpdateVisualStyle();

                History.AddForm(this);

                this.ActiveControl = treeView;
                UpdateCurrentItem();

                EventsEnabled = true;
            });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            EntryPoint(() =>
            {
                // invalidate because this is a change from the outside and a recompare will be needed upon undo anyway
                foreach (var item in Undo.AllActions().OfType<UndoMultipleItems>())
                    item.InvalidateModel();
            });

            base.OnFormClosed(e);
        }

        /// <summary>
        /// The whole width change goes to the first column, so growing the form by 50 pixels widens
        /// the item column by 50; nothing changes while the form is hidden.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (Visible)
                treeView.Columns[0].Width += Width - OldSize.Width;

            base.OnResize(e);
        }

        /// <summary>
        /// When the user returns to the form outside edit mode, the model is resynced with Excel
        /// without events and the UI refreshed. A range job syncs the whole job; other jobs sync
        /// only the current item's task.
        /// </summary>
        protected override void OnUserFocusIn()
        {
            if (!EditMode)
            {
                this.WithoutEvents(() =>
                {
                    // news always comes for all items at once so sync the entire tree
                    if (Model.JobType == JobType.Range)
                        Model.Job.SyncWithExcel();
                    else if (Model.CurrentItem.ThisAndUp().FirstOrDefault(i => i is TaskItem) is TaskItem task)
                        task.SyncWithExcel();

                    RefreshUI(false);
                });
            }

            base.OnUserFocusIn();
        }

        protected override void OnUserFocusOut()
        {
            // in case it's reactivated and one project isn't changed and the other gets changed, the second would be missed by lazy evaluation
            foreach (TaskItem child in TreeHelpers.VerticalSearch(Model.Root, i => i is TaskItem))
                child.IsSynced = false;

            base.OnUserFocusOut();
        }

        /// <summary>
        /// Tags each new undo action so OnUndoRun can return to it. A formula change from elsewhere
        /// with no tag gets FormulaChangeData for the current item and side; any other untagged
        /// action gets the current tree node.
        /// </summary>
        private void OnUndoPushed(UndoAction action)
        {
            if (action.IncludesFormulaChanges && action.WeakTag == null)
            {
                var data = new FormulaChangeData { Item = Model.CurrentItem, Side = Model.ActiveSide };
                UndoData.Add(data);

                // take this opportunity to update the formulas so we don't have to during active use where it causes selection issues
                // all actions from an unsynced model are invalidated anyway upon undo so no need to synchronize in the opposite direction
                action.WeakTag = data;
                Model.UpdateFormula(data.Side, data.Item);
                RefreshUI(false);
            }

            if (action.WeakTag == null)
                action.WeakTag = treeView.CurrentNode;
        }

        /// <summary>
        /// After the base undo, works out what to show. An invalidated multi-item action forces a
        /// full recompare. A formula change updates that item's formula in the current model and
        /// makes its side active. A node tag selects that node if it still belongs to this tree.
        /// </summary>
        protected override void OnUndoRun(UndoAction action)
        {
            base.OnUndoRun(action);

            this.WithoutEvents(() =>
            {
                TreeNodeAdv? node = null;

                if (action is UndoMultipleItems { ModelInvalidated: true })
                {
                    // do a full recompare since important data not stored
                    Recompare(null);
                }
                else if (action.WeakTag is FormulaChangeData data)
                {
                    UndoData.Remove(data);

                    if (data.Item.Model == Model)
                    {
                        Model.UpdateFormula(data.Side, data.Item);

                        // to select the node
                        node = treeView.FindNodeByTag(data.Item);
                        if (node != null && Model.ActiveSide != data.Side)
                            Model.ActiveSide = data.Side;
                    }
                }
                else if (action.WeakTag is TreeNodeAdv taggedNode && treeView.IsMyNode(taggedNode))
                    node = taggedNode;

                if (node != null)
                {
                    // An already selected node or an inactive form only needs a refresh, which
                    // reselects on the sheet only when the form is active; otherwise the node is
                    // selected and UpdateCurrentItem is called directly.
                    if (treeView.SelectedNode == node || !IsActive)
                        RefreshUI(IsActive);
                    else
                    {
                        treeView.SelectedNode = node;
                        treeView.FullUpdate();
                        UpdateCurrentItem();
                    }
                }
            });
        }

        private void MiEditFormula_Click(object sender, EventArgs e)
        {
            if (!EditMode)
                EventEntryPoint(() => StartEditing(this.ActiveLeafControl()));
        }

        /// <summary>
        /// Focus entering a box on the inactive side makes that side active.
        /// </summary>
        private void TxtFormula_Enter(object sender, EventArgs e)
        {
            if (Model.ActiveSide != (sender == _txtFormula[Side.Left] || sender == _txtTitle[Side.Left] ? Side.Left : Side.Right))
                EventEntryPoint(() => SwitchActiveSide());
        }

        /// <summary>
        /// A text change outside edit mode starts editing, with the changed box as the sender.
        /// </summary>
        private void TxtFormula_TextChanged(object sender, EventArgs e)
        {
            if (!EditMode)
                EventEntryPoint(() => StartEditing((Control)sender));
        }

        /// <summary>
        /// A printable key starts editing and is passed on, so for a missing cell it becomes the
        /// first character of the new text.
        /// </summary>
        private void TxtFormula_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!EditMode && !char.IsControl(e.KeyChar))
                EventEntryPoint(() => StartEditing((Control)sender, e));
        }

        /// <summary>
        /// Stores the caret before each key outside edit mode for CancelEditing, and lets Alt+Enter
        /// insert a line break into an editable box.
        /// </summary>
        private void TxtFormula_KeyDown(object sender, KeyEventArgs e)
        {
            var rtb = (RichTextBox)sender;

            if (!EditMode)
                _selectionStartBeforeEdit = rtb.SelectionStart;

            if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return && !rtb.ReadOnly)
            {
                e.Handled = true;
                rtb.SelectedText = "\n";
            }
        }

        /// <summary>
        /// When several nodes are selected, double-click narrows the selection to the current node
        /// before opening its precedents.
        /// </summary>
        private void TxtFormula_DoubleClick(object sender, EventArgs e)
        {
            if (miExplorePrecedents.Enabled)
                EntryPoint(() =>
                {
                    if (treeView.SelectedNodes.Count > 1)
                        treeView.SelectedNode = treeView.CurrentNode;

                    OpenFormulaExplorerForm(LaunchType.Precedents);
                });
        }

        private void TreeView_SelectionChanged(object sender, EventArgs e) => EventEntryPoint(UpdateCurrentItem);

        private void ExpandCollapseAll_Click(object sender, EventArgs e) => EventEntryPoint(ExpandCollapseAll);
        private void Reselect_Click(object sender, EventArgs e) => EventEntryPoint(SelectOnSheet);

        private void CompareForm_KeyDown(object sender, KeyEventArgs e) => EventEntryPoint(() => KeyDownHandler(sender, e));

        private void SwitchSide_Click(object sender, EventArgs e) => EventEntryPoint(() => SwitchActiveSide());
        private void SwapSides_Click(object sender, EventArgs e) => EventEntryPoint(SwapSides);

        /// <summary>
        /// Both explore menu items share this handler, and the sender decides the direction.
        /// </summary>
        private void Explore_Click(object sender, EventArgs e) => EventEntryPoint(() => OpenFormulaExplorerForm(sender == miExplorePrecedents ? LaunchType.Precedents : LaunchType.Dependents));

        private void GoBack_Click(object sender, EventArgs e) => EventEntryPoint(GoBackToExcel);

        private void Export_Click(object sender, EventArgs e) => EventEntryPoint(Export);

        #endregion Event handlers

        #region Form controls event handlers

        /// <summary>
        /// During the alignment check OK acts as Continue: the check is turned off and the
        /// comparison rebuilt. In edit mode it accepts the edit; otherwise it closes the form.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (Model.CheckingAlignment)
            {
                EventEntryPoint(() =>
                {
                    Model.Options.CheckAlignment = false;
                    Recompare();
                });
            }
            else if (EditMode)
                EventEntryPoint(AcceptEditing);
            else
                Close();
        }

        private void BtnMenu_Click(object sender, EventArgs e)
        {
            if (EditMode)
                EventEntryPoint(CancelEditing); // needs to be explicit to get triggered, ESC not forwarded to this button in edit modes
        }

        private void BtnCancel_Click(object sender, EventArgs e) => Close();

        /// <summary>
        /// Aligns the selected items with undo. It rebuilds the comparison when the model was
        /// invalidated or no differences remain; otherwise it refreshes and reselects.
        /// </summary>
        private void BtnAlign_Click(object sender, EventArgs e)
        {
            EventEntryPoint(() =>
            {
                if (treeView.SelectedNodes.Count != 0 && Licensing.Manager.LicenceOrNag(NagOption.LicenceRequired, 1))
                {
                    Model.Align(treeView.SelectedNodes.Select(n => (TreeItem)n.Tag), Undo);

                    if (Model.Invalidated || Model.Job.DiffCount == 0)
                        Recompare();
                    else
                        RefreshUI(true);
                }
            });
        }

        private void BtnCopy_Click(object sender, EventArgs e)
        {
            EventEntryPoint(() =>
            {
                // The same mapping as the button label gives the screen side the arrow shows;
                // CopyData takes it as a model side.
                var startSide = Model.SidesSwapped ? Model.ActiveSide : Model.ActiveSide.Opposite();
                // Either way the target works out to the side opposite the active one: an active
                // Right gives Left with or without a swap.
                CopyData(Model.SidesSwapped ? startSide.Opposite() : startSide);
            });
        }

        private void BtnOptions_Click(object sender, EventArgs e) => EventEntryPoint(ShowOptions);
        private void Recompare_Click(object sender, EventArgs e) => EventEntryPoint(() => Recompare());

        /// <summary>
        /// Shortcut texts are reread from ShortcutManager each time the menu opens, so changed main
        /// shortcuts are shown.
        /// </summary>
        private void MenuActions_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            EventEntryPoint(() =>
            {
                miExplorePrecedents.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.ExplorePrecedentsButton).Keys.GetWindowsKeys();
                miExploreDependents.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.ExploreDependentsButton).Keys.GetWindowsKeys();

                miGoBack.ShortcutKeys = ShortcutManager.MainShortcut(RibbonId.GoBackButton).Keys.GetWindowsKeys();
            });
        }

        private void TreeView_DrawControl(object sender, Aga.Controls.Tree.NodeControls.DrawEventArgs e)
        {
            // change text color for nodes without differences to gray, it's optically a bit more pleasing and it's also useful for identifying items without diffs
            if (e.Node.Tag is TreeItem { DiffCount: 0 } && e.Node != treeView.Root.Children.FirstOrDefault())
            {
                // The first root node is never greyed, and rows drawn as selected or active use
                // the theme's highlighted grey instead of GrayText.
                e.TextColor =
                    (e.Context.DrawSelection == DrawSelectionMode.FullRowSelect || e.Context.DrawSelection == DrawSelectionMode.Active) ? ColorTheme.HighlightedGreyText : SystemColors.GrayText;
            }
        }
        #endregion
    }
}
