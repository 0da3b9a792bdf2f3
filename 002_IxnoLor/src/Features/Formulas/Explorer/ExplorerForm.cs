/*
 * Shows a spreadsheet formula as a tree of elements above an editable text box holding the formula
 * text, and keeps the tree selection, the text highlighting and the selected range on the sheet in
 * step. A Model built from launch parameters supplies the element tree: SetModel binds it to the
 * tree view, and SetupFormulaBox fills the text box, records the unedited text and, when a
 * comparison formula exists, computes the parts that differ. Selecting a node runs SelectOnSheet,
 * which re-highlights the text. Placing the caret in the text walks the element tree down to the
 * element under it and selects that node. Typing enters edit mode; accepting writes the formula,
 * pushes an undo action tagged with the current node path and rebuilds the model. Window size,
 * splitter and column width, order and alignment are saved and restored as one settings object,
 * with a fallback that reads older separate keys and deletes them on the next save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Aga.Controls.Tree.NodeControls;
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Features.Comparison;
using log4net;

using Range = Microsoft.Office.Interop.Excel.Range;

namespace IxnoLor.Features.Formulas.Explorer
{
    internal class ExplorerForm : FormulaForm
    {
        /* Explorer form flow:
         * Create model a launch formula explorer with a seed cell
         * Model works to create a tree view model where the nodes reference elements
         * Form binds node columns via NodeControls to element object properties (DisplayValue etc.)
         * This way the view updates automatically when the model does
         * Model class handles get/set of element properties from the spreadsheet (Element Root)
         * Underlying Element Parent/Children tree structure is converted into Node Parent/Children structure
         * on bind (Element.BindParentIn)
         */

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        /// <summary>
        /// Set in OnLoad. The FormulaStyle setter ignores style changes until then, so assignments
        /// made while the form is being built don't rebuild the view.
        /// </summary>
        private bool _loaded;
        private Model _model;
        /// <summary>
        /// Number of characters the text box shows before the formula proper: 1 for array formulas
        /// wrapped in the locale's left brace, otherwise 0. Every conversion between text box
        /// positions and element positions adds or subtracts it.
        /// </summary>
        private int _formulaOffset;
        /// <summary>
        /// Text box contents, braces included, as last set by SetupFormulaBox. CancelEditing
        /// restores it, and caret-to-tree mapping runs only while the box still equals it.
        /// </summary>
        private string _uneditedFormula;
        /// <summary>
        /// Character ranges of the formula without braces that don't match the comparison formula.
        /// It is null when no comparison was ever set, and HighlightFormula colors these ranges
        /// red.
        /// </summary>
        private List<StringPart>? _diffs;

        // Edit mode
        private bool _editMode;
        /// <summary>
        /// Full paths of external workbooks already offered for opening. The set is created on
        /// first use, so each path is asked about at most once per form.
        /// </summary>
        private HashSet<string> _alreadyAsked;
        /// <summary>
        /// Control that started the current edit: the text box, the tree view or the active leaf
        /// control when started from the menu. Focus returns to it after accepting or cancelling.
        /// </summary>
        private Control? _editSender;
        /// <summary>
        /// Written when editing starts from another control, or on each key down in the text box
        /// outside edit mode. CancelEditing restores it only when the text box itself started the
        /// edit.
        /// </summary>
        private int _selectionStartBeforeEdit; // Used to know where the selected ExcelRange is in relation to the old caret position
        /// <summary>
        /// Holds the formula without array braces. Ctrl+Z while the text still equals this value
        /// cancels editing instead of undoing inside the box.
        /// </summary>
        private string _textAtEditStart; // To check if text changed after user action

        /// <summary>
        /// Tag attached to formula-changing undo actions. It holds the path of the node that was
        /// current at change time, so undo can reselect it. The same instance goes into UndoData
        /// and into the action's WeakTag, and OnUndoRun removes it by reference.
        /// </summary>
        private class FormulaChangeData
        {
            /// <summary>
            /// Built from the current node's element. The code reads it as possibly null when no
            /// node was current.
            /// </summary>
            public required IndexPath IndexPath;
        }

        /// <summary>
        /// Layout read from the controls as the designer set them, before any saved settings are
        /// applied. Reset Columns starts from a copy of it.
        /// </summary>
        private readonly ExplorerFormParams _defaultParams;

        /// <summary>
        /// Set when GetFormParams filled the settings from the older per-value keys, so that a
        /// later save deletes those keys.
        /// </summary>
        private bool _legacyParamsLocation;

        // Columns
        private readonly Collection<TreeColumn> _columns = new();

        /// <summary>
        /// These overrides expose this form's menu, tree view and menu items to the base class.
        /// </summary>
        protected override ContextMenuStrip MenuMore => menuActions;

        protected override TreeViewAdv GetTreeView => treeView;

        protected override ToolStripMenuItem ExplorePrecedentsMenuItem => miExplorePrecedents;

        protected override ToolStripMenuItem ExploreDependentsMenuItem => miExploreDependents;

        protected override ToolStripMenuItem GoBackMenuItem => miGoBack;

        protected override ToolStripMenuItem RefreshMenuItem => miRefresh;

        protected override ToolStripMenuItem ExpandAllMenuItem => miExpandAll;

        protected override ToolStripMenuItem ReselectMenuItem => miReselect;

        /// <summary>
        /// The model's display formula without array braces. It throws when the model has none.
        /// </summary>
        public string Formula => _model.DisplayFormula ?? throw new UnexpectedException("Model not valid");

        private SelectionLaunch Params => _model.LaunchParams;

        /// <summary>
        /// Order matters here. The column list is captured before _defaultParams because
        /// GetFormParams reads widths and order from it, and SetModel runs after both. The initial
        /// red highlighting runs only when a comparison produced _diffs.
        /// </summary>
        public ExplorerForm(ModelessForm parent, Model model)
          : base(parent, model.LaunchParams)
        {
            InitializeComponent();

            // Change window font
            if (!ExplorerOptions.SmallFont)
            {
                treeView.Font = ExplorerOptions.GetTreeViewFont();
                txtFormula.Font = ExplorerOptions.GetFormulaBoxFont();
            }

            ApplyTextScaling();

            // Formula changes pushed to the undo stack by other code reach OnUndoPushed, which
            // rebuilds this view.
            Undo.OnUndoPushed += OnUndoPushed;

            // Set up tree view
            miExplorePrecedents.Text = Ribbon.GetLabel(RibbonId.ExplorePrecedentsButton);
            miExploreDependents.Text = Ribbon.GetLabel(RibbonId.ExploreDependentsButton);
            chkPrecise.Visible = false;

            // The value column tooltip comes from the element bound to the node; nodes without an
            // Element tag get none.
            nodeValue.ToolTipProvider = new TreeViewToolTipProvider(n => (n.Tag as Element)?.DisplayValueToolTip);

            // Setup columns share
            foreach (TreeColumn col in treeView.Columns)
            {
                // _columns keeps the designer order permanently. Its indices identify columns in
                // saved widths, alignment bits and order, even after the user reorders
                // treeView.Columns.
                _columns.Add(col);
            }

            // With load and save both false, this is the designer layout rather than the stored
            // one.
            _defaultParams = (ExplorerFormParams)GetFormParams(load: false, save: false);
            SetModel(model);
            if (_diffs != null)
            {
                HighlightFormula();
            }
        }

        /// <summary>
        /// Turning edit mode on disables the tree, the precise box and Refresh, detaches the More
        /// menu and relabels the two buttons Cancel and Enter. Turning it off restores all of
        /// these. Setting the current value again does nothing. BtnOK_Click and BtnMenu_Click read
        /// this flag to choose between accept/close and cancel.
        /// </summary>
        private bool EditMode
        {
            get => _editMode;
            set
            {
                if (value == _editMode)
                {
                    return;
                }

                _editMode = value;
                if (value)
                {
                    treeView.Enabled = false;
                    chkPrecise.Enabled = false;
                    miRefresh.Enabled = false;
                    btnMenu.Menu = null;
                    btnMenu.Text = "Cancel";
                    btnMenu.Padding = new Padding(0);
                    btnOK.Text = "&Enter";
                }
                else
                {
                    treeView.Enabled = true;
                    chkPrecise.Enabled = true;
                    btnMenu.Padding = new Padding(0, 0, 6, 0);
                    btnMenu.Text = "&More";
                    btnMenu.Menu = menuActions;
                    miRefresh.Enabled = true;
                    btnOK.Text = "OK";
                }
            }
        }

        /// <summary>
        /// Replaces the model, refills the formula box, title and precise box, then rebinds the
        /// tree, using each node object cast to Element as its tag. The precise box is visible only
        /// when the model reports possible imprecision, and its checked state is the inverse of
        /// that flag.
        /// </summary>
        [MemberNotNull(nameof(_model))]
        [MemberNotNull(nameof(_uneditedFormula))]
        private void SetModel(Model model)
        {
            _model = model;
            SetupFormulaBox();

            if (!string.IsNullOrEmpty(Params.CustomTitle))
            {
                Text = "IxnoLor - " + Params.CustomTitle;
            }

            chkPrecise.Visible = model.MayBeImprecise;
            chkPrecise.Checked = !_model.MayBeImprecise;
            treeView.ResetModel(model, n => n as Element);
        }

        [MemberNotNull(nameof(_uneditedFormula))]
        private void SetupFormulaBox()
        {
            // Editing is allowed only when the displayed formula is correct and is not a table
            // formula. Array formulas are editable only on unprotected sheets. The read-only state
            // and the grey background follow from this.
            miEditFormula.Enabled = _model.DisplayFormulaCorrect
                && ((_model.FormulaType != FormulaType.Array) || !_model.RootRange.Worksheet.ProtectContents)
                && (_model.FormulaType != FormulaType.Table);
            txtFormula.ReadOnly = !miEditFormula.Enabled;
            txtFormula.BackColor = miEditFormula.Enabled ? SystemColors.Window : SystemColors.Control;
            if (_model.FormulaType == FormulaType.Array)
            {
                // Array formulas are shown inside the locale's braces, and the offset of 1 shifts
                // every position in the box. For example, an element starting at formula index 3
                // sits at box index 4.
                txtFormula.Text = _model.DisplayStyle.Locale.LeftBrace + Formula + _model.DisplayStyle.Locale.RightBrace;
                _formulaOffset = 1;
            }
            else
            {
                txtFormula.Text = Formula;
                _formulaOffset = 0;
            }

            // Stored after the braces are added, so it compares directly with txtFormula.Text.
            _uneditedFormula = txtFormula.Text;

            string? comparisonFormula = Params.ComparisonFormula(_model.DisplayStyle);
            if (comparisonFormula != null)
            {
                // Differences are computed on the formula without braces, passing 2000 as given
                // and no cancellation. Only the unmatched parts of the left side, which is this
                // form's formula, are kept.
                _diffs = StringMatch.GetUnmatchedParts(
                    new Sided<IMatchString>(new FormulaString(Formula), new FormulaString(comparisonFormula)),
                    out _,
                    2000,
                    default(CancellationToken)).Left;
            }
        }

        /// <summary>
        /// Re-highlights the formula for the new tree selection before the base selects on the
        /// sheet. Explore Location is then enabled only when a selected range was left.
        /// </summary>
        protected override void SelectOnSheet()
        {
            HighlightFormula();
            base.SelectOnSheet();
            miExploreLocation.Enabled = LastSelectedRange != null;
        }

        /// <summary>
        /// Maps the caret to an element and selects its node. Starting at the model root, it scans
        /// the children for an explicit one whose displayed span contains the caret, descends into
        /// it and restarts at that element's first child, for at most maxDepth levels. A caret at
        /// or before the formula start leaves the root selected.
        /// </summary>
        private void SelectFromFormulaBox(bool allowMultiSelect = false, int maxDepth = int.MaxValue)
        {
            // Selection DOWN the chain, limited to the given depth
            Element root = _model.Root;

            Element? el;

            // Removes the brace offset so the position compares with DisplayPositionInRoot.
            int selectionStart = txtFormula.SelectionStart - _formulaOffset;
            if (selectionStart > 0)
            {
                // When the caret is at the very end, the loop is skipped. The first explicit
                // element in root.DeepList(true) is taken, and the code descends to it only if its
                // span reaches the end position.
                if (selectionStart == Formula.Length)
                {
                    el = root.DeepList(true)!.First(e => e.IsExplicit); ;
                    if (el.DisplayPositionInRoot.Start <= selectionStart && el.DisplayPositionInRoot.End >= selectionStart)
                    {
                        root = el;
                    }
                }
                else
                {
                    int walk = 0;
                    int depth = 0;

                    // Span bounds are inclusive, so a caret just after an element still picks it;
                    // for example, caret 4 picks an element spanning 2 to 4. When siblings touch
                    // at the caret, the first in child order wins. The loop ends when no child
                    // matches or the depth limit is reached.
                    while (walk < root.Children.Count && depth < maxDepth)
                    {
                        el = root.Children[walk++];

                        if (el.IsExplicit)
                        {
                            if (el.DisplayPositionInRoot.Start <= selectionStart
                                && el.DisplayPositionInRoot.End >= selectionStart)
                            {
                                root = el;
                                walk = 0;
                                depth++;
                            }
                        }
                    }
                }

                // Backtrack hidden cells or operator ranges (:) with only cell (and no function/id) children
                while (root.Parent != null
                    && (root.IsHidden
                    || (root.Parent.IsRangeExpressionRange
                        && !root.Parent.Children.Any(c => c.IsFunction || c.IsDefinedName))))
                {
                    // For example, a caret inside a plain range expression selects the range node
                    // rather than one of its cell operands.
                    root = root.Parent;
                }
            }

            TreeNodeAdv node = treeView.FindNodeByTag(root);

            // Control key: Union multiple selections up to the common parent
            if (allowMultiSelect && root.Parent != null && ModifierKeys.HasFlag(Keys.Control))
            {
                if (treeView.Root.Children[0].IsSelected)
                {
                    // Deselect as any valid selection makes the file root unselectable
                    treeView.Root.Children[0].IsSelected = false;
                }

                // If the node or an ancestor is already selected, that node becomes current and no
                // selection is added. Otherwise the node joins the selection inside
                // BeginUpdate/EndUpdate, so the tree repaints once.
                TreeNodeAdv? commonNode = node.SelectedSelfOrParent();
                if (commonNode == null)
                {
                    treeView.BeginUpdate();
                    try
                    {
                        node.IsSelected = true;
                        treeView.CurrentNode = node;
                        treeView.EnsureVisible(node); // Might scroll horizontally to highlighted cell
                    }
                    finally
                    {
                        treeView.EndUpdate();
                    }
                }
                else
                {
                    treeView.CurrentNode = commonNode; // > Treeview.SelectChanged event launches SelectOnSheet.
                    treeView.EnsureVisible(commonNode);
                }
            }
            else
            {
                // Without Ctrl, this replaces the whole tree selection.
                treeView.SelectedNode = node; // > Treeview.SelectChanged event launches SelectOnSheet.
            }

            // Select in formula text box (as it was before outside events reset it in SelectOnSheet)
            int selectionBefore = txtFormula.SelectionStart;
            int lengthBefore = txtFormula.SelectionLength;
            SelectOnSheet();

            // Restore selection
            txtFormula.SelectionStart = selectionBefore;
            txtFormula.SelectionLength = lengthBefore;
        }

        /// <summary>
        /// Rebuilds the model from the active cell as a precedents launch with the current
        /// parameters. The precise box value is used when the box is visible, otherwise the global
        /// option. The build runs inside an ExcelState scope for screen updating and the status
        /// bar, with this form's events suppressed so resetting controls doesn't re-enter handlers.
        /// It throws a message exception when the cell is no longer valid.
        /// </summary>
        public override void RefreshModel(bool reselect = true)
        {
            this.WithoutEvents(() =>
            {
                if (!_model.ActiveCell.IsValid())
                {
                    throw new MessageException("The cell is no longer accessible.");
                }

                using (ExcelState state = new(StateFlags.ScreenUpdating | StateFlags.StatusBar))
                {
                    SetModel(new Model(new SelectionLaunch(LaunchType.Precedents, _model.ActiveCell.ExcelRange!, Params),
                        chkPrecise.Visible ? chkPrecise.Checked : ExplorerOptions.PreciseEvaluation));
                }

                if (reselect)
                {
                    SelectOnSheet();
                }
            });
        }

        /// <summary>
        /// Looks up the element at the stored path in the current model and selects its node if
        /// both still exist. A null or stale path leaves the selection unchanged, but the sheet
        /// selection and highlighting are still refreshed.
        /// </summary>
        public void SelectByPath(IndexPath? path)
        {
            this.WithoutEvents(() =>
            {
                if (path != null)
                {
                    Element? element = _model.FindItem(path);
                    if (element != null)
                    {
                        TreeNodeAdv? node = treeView.FindNodeByTag(element);
                        if (node != null)
                        {
                            treeView.SelectedNode = node;
                        }
                    }
                }

                SelectOnSheet(); // Since the GoBack and Reselect operation changes no element properties, highlighting the formula must be done explicitly
            });
        }

        // Focus explorer and ensure no editing is ongoing
        public int FormulaCaret
        {
            set
            {
                // Ignored when negative, past the end of the text or while editing. The value is a
                // formula position without braces; for example, 0 on an array formula puts the
                // caret at box index 1. Events are suppressed so the box's SelectionChanged
                // doesn't run the mapping a second time.
                if (value >= 0 && value + _formulaOffset <= txtFormula.Text.Length && !EditMode)
                {
                    this.WithoutEvents(() =>
                    {
                        txtFormula.SelectionStart = value + _formulaOffset;
                        SelectFromFormulaBox(allowMultiSelect: false);
                    });
                }
            }
        }

        /// <summary>
        /// Opaque value set from outside and passed to a parent IFormulaChangeMaster when an edit
        /// is accepted, both when asking whether it can make the change and when making it.
        /// </summary>
        public object? ExternalFormulaChangeData
        {
            private get;
            set;
        }

        // Defines the formula type shown in the TextBox
        public override FormulaStyle FormulaStyle
        {
            get => _model.DisplayStyle;
            set
            {
                // The change is ignored before load, during editing or when the style is the same.
                // Otherwise the tree redraws in the new style, and the box text, offset and
                // differences are rebuilt.
                if (_loaded && !EditMode && value != _model.DisplayStyle)
                {
                    this.WithoutEvents(() =>
                    {
                        _model.DisplayStyle = value;
                        treeView.FullUpdate();
                        SetupFormulaBox();
                        HighlightFormula();
                    });
                }
            }
        }

        /// <summary>
        /// Resets the whole text to regular window text, colors differences red, then marks
        /// selected explicit elements blue and underlined. Finally it puts the caret after the
        /// current element, or at the end for the root, with nothing selected. Box repainting is
        /// locked throughout and unlocked in finally, and failures are logged rather than thrown.
        /// It is skipped in edit mode so the user's text keeps its caret.
        /// </summary>
        private void HighlightFormula()
        {
            if (_editMode)
            {
                return;
            }

            try
            {
                WinAPI.LockWindowUpdate(txtFormula.Handle);

                // Reset formatting
                Font font = txtFormula.Font;
                txtFormula.SelectionStart = 0;
                txtFormula.SelectionLength = txtFormula.Text.Length;
                txtFormula.SelectionColor = SystemColors.WindowText;
                txtFormula.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Regular);

                // Differences
                if (_diffs != null)
                {
                    foreach (StringPart diff in _diffs)
                    {
                        txtFormula.SelectionStart = diff.Start + _formulaOffset;
                        txtFormula.SelectionLength = diff.Length;
                        txtFormula.SelectionColor = Color.Red;
                    }
                }

                // Highlight multiple explicit selections (sort order is important for colors when overlapping)
                IEnumerable<Element?> explicitSelections = treeView.SelectedNodes
                    .Select(n => ((Element)n.Tag).ExplicitElement)
                    .Where(e => e.DisplayPositionInRoot.Length > 0);

                // Later selections overwrite earlier ones' formatting where spans overlap.
                // Zero-length spans were filtered out above.
                foreach (Element el in explicitSelections)
                {
                    txtFormula.SelectionStart = el.DisplayPositionInRoot.Start + _formulaOffset;
                    txtFormula.SelectionLength = el.DisplayPositionInRoot.Length;
                    txtFormula.SelectionColor = Color.Blue;
                    txtFormula.SelectionFont = new Font(font.FontFamily, font.Size, FontStyle.Underline);
                }

                // Place the caret after the current element
                Element? caretEl = treeView.CurrentNode?.Tag is Element rawElement
                    ? rawElement.ExplicitElement
                    : null;

                if (caretEl != null)
                {
                    txtFormula.SelectionStart = caretEl.Parent == null ? txtFormula.Text.Length : caretEl.DisplayPositionInRoot.End + _formulaOffset;
                }

                txtFormula.SelectionLength = 0;
            }
            catch (Exception e)
            {
                log.Warn("Exception while formatting formula string", e);
            }
            finally
            {
                WinAPI.LockWindowUpdate(IntPtr.Zero);
            }
        }

        /// <summary>
        /// When the current element references an external workbook with a known path, the user is
        /// asked whether to open it. A path already asked about yields Cancel without a prompt,
        /// whatever the earlier answer. On OK the workbook is opened and the model rebuilt; an
        /// opening failure becomes a message exception owned by this form.
        /// </summary>
        private void OpenAnyExternalLink()
        {
            Element? e = treeView.CurrentNode?.Tag as Element;

            if (e is { Reference: { IsExternal: true, Path.Length: > 0 }})
            {
                _alreadyAsked ??= new HashSet<string>();
                string path = Path.Combine(e.Reference.Path, e.Reference.Book);
                DialogResult res = !_alreadyAsked.Contains(path) 
                    ? MessageBox.Show(this, "Open " + e.Reference.Book + "?", "IxnoLor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
                    : DialogResult.Cancel;

                _alreadyAsked.Add(path);
                if (res == DialogResult.OK)
                {
                    try
                    {
                        App.ExcelApp.Workbooks.Open(path);
                    }
                    catch (Exception e2)
                    {
                        throw new MessageException(e2.Message) { Owner = this };
                    }

                    RefreshModel();
                }
            }
        }

        private void TreeView_SelectionChanged(object? sender, EventArgs? e)
        {
            EventEntryPoint(() =>
            {
                SelectOnSheet();
                OpenAnyExternalLink();
            });
        }

        // Selection and edit both trigger this event, but cursor shift does not
        private void TxtFormula_SelectionChanged(object sender, EventArgs args)
        {
            // Caret mapping runs only with events enabled, outside edit mode, with no text
            // selected and while the text is unchanged. These conditions keep box positions in
            // line with the model's spans.
            if (EventsEnabled && !EditMode && txtFormula.SelectionLength == 0 && txtFormula.Text == _uneditedFormula)
            {
                EventEntryPoint(() => 
                {
                    SelectFromFormulaBox(allowMultiSelect: true);
                    OpenAnyExternalLink();
                });
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _loaded = true;
        }

        /// <summary>
        /// Rebuilds with the new precision setting. The box is kept visible even if the new model
        /// no longer reports imprecision, and focus returns to the tree.
        /// </summary>
        private void PreciseBox_CheckedChanged(object? sender, EventArgs? e)
        {
            EventEntryPoint(() =>
            {
                RefreshModel();
                chkPrecise.Visible = true;
                ActiveControl = treeView;
            });
        }

        /// <summary>
        /// Bold comes from the element. Grey text uses the theme's highlighted grey on active or
        /// full-row selections so it stays readable against the highlight, and the system grey
        /// elsewhere.
        /// </summary>
        private void TreeView_DrawControl(object? sender, DrawEventArgs? e)
        {
            if (e?.Node.Tag is Element el)
            {
                if (el.DisplayBold)
                {
                    e.Font = new Font(e.Font, FontStyle.Bold);
                }

                if (el.DisplayGrey)
                {
                    e.TextColor = e.Context.DrawSelection == DrawSelectionMode.Active
                        || e.Context.DrawSelection == DrawSelectionMode.FullRowSelect
                        ? ColorTheme.HighlightedGreyText
                        : SystemColors.GrayText;
                }
            }
        }

        /// <summary>
        /// Clicking any header except the designer's first toggles it between left and right; any
        /// alignment other than left becomes left. The new alignment is copied to the single node
        /// control bound to that column, so the cells follow the header.
        /// </summary>
        private void TreeView_ColumnClicked(object? sender, TreeColumnEventArgs? e)
        {
            // The nodes change alignment (but not the leftmost column)
            if (e.Column != _columns[0])
            {
                EventEntryPoint(() =>
                {
                    e.Column.TextAlign = e.Column.TextAlign != HorizontalAlignment.Left ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                    if (treeView.NodeControls.Single(nc => nc.ParentColumn == e.Column) is BaseTextControl bt)
                    {
                        bt.TextAlign = e.Column.TextAlign;
                    }
                });
            }
        }

        /// <summary>
        /// In edit mode this button reads Enter and accepts the edit; otherwise it closes the form.
        /// </summary>
        private void BtnOK_Click(object? sender, EventArgs? e)
        {
            if (EditMode)
            {
                EventEntryPoint(AcceptEditing);
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// In edit mode this button reads Cancel; outside it, the attached menu handles the click.
        /// </summary>
        private void BtnMenu_Click(object? sender, EventArgs? e)
        {
            if (EditMode)
            {
                EventEntryPoint(CancelEditing);
            }
        }

        /// <summary>
        /// Enters edit mode with the array braces stripped from the text, so the user edits the
        /// bare formula. The selection start moves left by the brace length and is clamped to the
        /// new text; for example, "{=A1}" with caret 3 becomes "=A1" with caret 2. The original
        /// caret is stored here only when another control started the edit.
        /// </summary>
        private void StartEditing(Control sender)
        {
            _editSender = sender;

            txtFormula.Focus();
            _textAtEditStart = txtFormula.Text;
            int selectionStart = txtFormula.SelectionStart;
            int selectionLength = txtFormula.SelectionLength;
            if (!ReferenceEquals(sender, txtFormula))
            {
                _selectionStartBeforeEdit = selectionStart;
            }

            if (_formulaOffset > 0)
            {
                string s = _model.DisplayStyle.Locale[LocalePart.LeftBrace];
                if (_textAtEditStart.StartsWith(s))
                {
                    _textAtEditStart = _textAtEditStart.Substring(s.Length);
                    selectionStart -= s.Length;
                }

                s = _model.DisplayStyle.Locale[LocalePart.RightBrace];
                if (_textAtEditStart.EndsWith(s))
                {
                    _textAtEditStart = _textAtEditStart.Substring(0, _textAtEditStart.Length - s.Length);
                }

                // A caret before the left brace would become -1 and is clamped to 0.
                selectionStart = Math.Max(0, Math.Min(selectionStart, _textAtEditStart.Length));
            }

            txtFormula.Text = _textAtEditStart;
            txtFormula.SelectionStart = selectionStart;
            txtFormula.SelectionLength = selectionLength;
            EditMode = true;
        }

        // Changes the formula with special cases depending on the selected formula type
        // Propagate any exception thrown for the explorer to display as an error message
        private void AcceptEditing()
        {
            // The bare text still equals the model's formula, so nothing is written; the form just
            // leaves edit mode.
            if (txtFormula.Text == Formula)
            {
                CancelEditing();
                return;
            }

            // Captured now because the refresh below rebuilds the text box. It is restored with
            // the offset added afterwards.
            int selectionStart = txtFormula.SelectionStart;
            var uData = new FormulaChangeData
            {
                IndexPath = treeView.CurrentNode?.Tag is Element e ? IndexPath.Build(e)! : null
            };

            UndoAction? undoAction = null;
            try
            {
                // When the parent accepts the change data, it performs the change and returns its
                // own undo action. That action is queued with an empty action carrying this form's
                // tag and notification handler, so undoing the queue also tells this form.
                if (Parent is IFormulaChangeMaster master && master.FormulaChangePossible(ExternalFormulaChangeData))
                {
                    // Parent can change formula: do that and save this form's undo action as well in case the parent failed on undo
                    master.FormulaChangeAction(txtFormula.Text, _model.DisplayStyle, ExternalFormulaChangeData, out undoAction);
                    undoAction = new UndoActionQueue
                    {
                        undoAction,
                        // Weak tag lets parent know this is one of its own actions and not one we define to be undone by the parent externally
                        new SimpleUndoAction(() => { }) { WeakTag = uData, NotificationHandler = this },
                    };
                }
                else
                {
                    // Array formulas are written to the whole array range, others only to the root
                    // cell. The previous formula is read in the display style first so undo can
                    // restore it in the same style. Any failure becomes one message, which
                    // mentions sheet protection when the range is on a protected sheet.
                    Range range = _model.FormulaType == FormulaType.Array
                        ? _model.RootRange.ExcelRangeOrThrow
                        : _model.RootCell;

                    string previousFormula;
                    try
                    {
                        previousFormula = (string)_model.RootCell.GetFormula(_model.DisplayStyle);
                        range.SetFormula(txtFormula.Text, _model.DisplayStyle, _model.FormulaType);
                    }
                    catch
                    {
                        throw new MessageException("Formula is not valid or cannot be updated"
                                                   + (ExcelRange.IsOnProtectedSheet(range) ? " due to sheet protection." : "."));
                    }

                    undoAction = new UndoFormulaChange
                    {
                        Range = _model.FormulaType == FormulaType.Array ? _model.RootRange.ExcelRange : _model.RootCell,
                        Formula = previousFormula,
                        Style = _model.DisplayStyle,
                        Type = _model.FormulaType,
                        Name = "Formula Change",
                        WeakTag = uData
                    };
                }

                // Edit mode is left before the model is rebuilt from the changed cell. If the
                // write, the refresh or anything before them throws, any undo action already built
                // is rolled back and edit mode is restored so the user's text remains. The
                // exception then propagates.
                EditMode = false;
                RefreshModel(reselect: false);
            }
            catch
            {
                undoAction?.RollBack();
                EditMode = true;
                throw;
            }

            // The tag is registered and the action pushed only after success. Because WeakTag is
            // already set, OnUndoPushed ignores this action.
            UndoData.Add(uData);
            Undo.Push(undoAction);

            // The caret returns to where the user was editing. The descent is limited to the depth
            // of the previously current node so the selection lands at a comparable level, and it
            // is unlimited when no node was current.
            txtFormula.SelectionStart = selectionStart + _formulaOffset;
            SelectFromFormulaBox(allowMultiSelect: false, uData.IndexPath?.Indices.Length ?? int.MaxValue);

            // Reset focus after possible toolstrip operation etc.
            _editSender?.Focus();
        }

        /// <summary>
        /// Handles formula-changing undo actions that arrive without a tag, such as changes made
        /// elsewhere. They are tagged with the current node path so undo can reselect it, and the
        /// model is rebuilt to show the change.
        /// </summary>
        private void OnUndoPushed(UndoAction action)
        {
            if (action.IncludesFormulaChanges && action.WeakTag == null)
            {
                var data = new FormulaChangeData
                {
                    IndexPath = treeView.CurrentNode?.Tag is Element e ? IndexPath.Build(e)! : null
                };
                UndoData.Add(data);
                action.WeakTag = data;

                RefreshModel(reselect: false);
            }
        }

        /// <summary>
        /// For actions carrying this form's change data, the data is forgotten, the model rebuilt
        /// and the stored path reselected only when this form is active. Base handling runs for
        /// every action afterwards.
        /// </summary>
        protected override void OnUndoRun(UndoAction action)
        {
            if (action.WeakTag is FormulaChangeData data)
            {
                UndoData.Remove(data);

                RefreshModel(reselect: false);
                if (IsActive)
                {
                    SelectByPath(data.IndexPath);
                }
            }

            base.OnUndoRun(action);
        }

        // Cancels the edit and sets the formula box to non-edit mode
        private void CancelEditing()
        {
            // Edit mode is left first because HighlightFormula returns early while editing.
            // Restoring _uneditedFormula brings back the braces.
            EditMode = false;

            // Restore previous formula (caret loses position)
            txtFormula.Text = _uneditedFormula;
            HighlightFormula();

            // Restore selection after formula set cleared it
            if (ReferenceEquals(_editSender, txtFormula))
            {
                txtFormula.SelectionStart = _selectionStartBeforeEdit;
            }

            // Reset focus after possible toolstrip operation etc.
            _editSender?.Focus();
        }

        /// <summary>
        /// Any text change outside edit mode, including the user's first keystroke in the box,
        /// enters edit mode.
        /// </summary>
        private void TxtFormula_TextChanged(object sender, EventArgs e)
        {
            if (!EditMode)
            {
                EventEntryPoint(() =>
                {
                    // Enter edit mode when editing starts
                    StartEditing(sender as Control);
                });
            }
        }

        protected override void KeyDownHandler(object sender, KeyEventArgs e)
        {
            // Keydown at AppForm failed, try alternative actions
            if (e.Handled)
            {
                return;
            }

            // In edit mode, only Escape, or Ctrl+Z while the text still equals its start value, is
            // handled, and it cancels. Every other key passes on to the text box. Outside edit
            // mode, F2 starts editing when allowed and is consumed even when not, and Ctrl+L
            // explores the current location. Other keys go to the base handler with Handled
            // cleared.
            e.Handled = true;
            if (EditMode)
            {
                if (e.KeyData == Keys.Escape || (e.KeyData == (Keys.Z | Keys.Control) && txtFormula.Text == _textAtEditStart))
                {
                    CancelEditing();
                    return;
                }
                else
                {
                    e.Handled = false;
                    return;
                }
            }

            if (e.KeyData == Keys.F2)
            {
                // Allow only with tree view selected
                if (miEditFormula.Enabled)
                {
                    StartEditing(sender as Control);
                }

                return;
            }

            if (e.KeyData == (Keys.Control | Keys.L))
            {
                ExploreCurrentLocation();
                return;
            }

            e.Handled = false;
            base.KeyDownHandler(sender, e);
        }

        private void TxtFormula_KeyDown(object? sender, KeyEventArgs e)
        {
            if (!EditMode)
            {
                // Remembers the caret before a keystroke outside edit mode, so a cancel after
                // typing can return there.
                _selectionStartBeforeEdit = txtFormula.SelectionStart;
            }

            // Apparently the form text box consumes Alt+Enter input despite not allowing multiline
            if (e is { Modifiers: Keys.Alt, KeyCode: Keys.Return } && !txtFormula.ReadOnly)
            {
                // Alt+Enter inserts a newline into an editable box, which enters edit mode through
                // TextChanged.
                e.Handled = true;
                txtFormula.SelectedText = "\n";
            }
            else
            {
                EventEntryPoint(() => KeyDownHandler(sender, e));
            }
        }

        private void TreeView_KeyDown(object? sender, KeyEventArgs? e)
        {
            EventEntryPoint(() => KeyDownHandler(sender, e));
        }

        private void TxtFormula_PreviewKeyDown(object? sender, PreviewKeyDownEventArgs? e)
        {
            // Allow edit mode escape key to cancel editing instead of closing the explorer
            if (EditMode && e?.KeyCode == Keys.Escape)
            {
                // Marking Escape as an input key lets KeyDown receive it, so KeyDownHandler
                // cancels the edit.
                e.IsInputKey = true;
            }
        }

        private void ResetColumns_Click(object? sender, EventArgs e)
        {
            EventEntryPoint(() =>
            {
                // Restores the designer widths, order and alignment but keeps the current window
                // size and splitter. The first column absorbs the width difference; for example, a
                // default of 180 with the window 100 px wider gives 280, while 200 px narrower
                // gives -20, which is raised to the column minimum.
                ExplorerFormParams p = _defaultParams.Clone();
                p.ColumnWidths[0] = Math.Max(colElement.MinColumnWidth, p.ColumnWidths[0] + Size.Width - p.Size.Width);
                p.Size = Size;
                p.SplitterDistance = splitMain.SplitterDistance;
                ApplyFormParams(p);
            });
        }

        private void EditFormula_Click(object? sender, EventArgs e)
        {
            if (!EditMode)
            {
                // Editing starts from the focused leaf control, so focus returns there afterwards.
                EventEntryPoint(() => StartEditing(this.ActiveLeafControl()));
            }
        }

        private void ExploreLocation_Click(object? sender, EventArgs e)
        {
            EventEntryPoint(ExploreCurrentLocation);
        }

        /// <summary>
        /// Loads stored settings when asked. If none are found, or when not loading, it builds them
        /// from the live controls, indexed by designer column. Here order[i] is designer column i's
        /// position in the displayed list. Alignment bit i-1 is set when column i is not left
        /// aligned, and the first column has no bit. For example, with Value and Location right
        /// aligned the bits give 2 + 4 = 6.
        /// </summary>
        protected override object GetFormParams(bool load, bool save)
        {
            ExplorerFormParams? p = null;
            if (load)
            {
                p = App.Settings.Load<ExplorerFormParams?>(ExplorerFormParams.Key);
            }

            if (p == null)
            {
                int alignmentBits = 0;
                int[] widths = new int[_columns.Count];
                int[] order = new int[_columns.Count];
                for (int i = 0; i < _columns.Count; i++)
                {
                  widths[i] = _columns[i].Width;
                  order[i] = treeView.Columns.IndexOf(_columns[i]);
                  if (i > 0)
                  {
                    alignmentBits |= (_columns[i].TextAlign != HorizontalAlignment.Left ? 1 : 0) << (i - 1);
                  }
                }

                p = new ExplorerFormParams
                {
                  Size = Size,
                  SplitterDistance = splitMain.SplitterDistance,
                  ColumnWidths = widths,
                  ColumnAlignment = alignmentBits,
                  ColumnOrder = order
                };

                // Fall back to the legacy settings location
                if (load)
                {
                    using IDisposableObjectStore store = App.SettingsStore(ObjectStoreMode.Read);

                    p.Size = new Size(store.Load("Width", p.Size.Width), store.Load("Height", p.Size.Height));
                    p.SplitterDistance = store.Load("Splitter", p.SplitterDistance);
                    p.ColumnAlignment = store.Load("ColumnAlignment", p.ColumnAlignment);
                    string? columnOrder = store.Load("ColumnOrder", (string?)null);
                    if (columnOrder != null)
                    {
                        p.ColumnOrder = columnOrder.Split('.').Select(i => Convert.ToInt32(i)).ToArray();
                    }

                    for (int i = 0; i < p.ColumnWidths.Length; i++)
                    {
                        p.ColumnWidths[i] = store.Load($"Column{i}", p.ColumnWidths[i]);
                    }

                    _legacyParamsLocation = true;
                }
            }

            if (save)
            {
                // The whole object is saved under its key. If the values came from legacy keys,
                // those keys are then deleted.
                App.Settings.Save(p, ExplorerFormParams.Key);

                // Remove the settings from the legacy location
                if (_legacyParamsLocation)
                {
                    using IDisposableObjectStore store = App.SettingsStore(ObjectStoreMode.Write);

                    store.Delete("Width", "Height", "Splitter", "ColumnOrder", "ColumnAlignment");
                    for (int i = 0; i < p.ColumnWidths.Length; i++)
                    {
                        store.Delete("Column" + i);
                    }
                }
            }

            return p;
        }

        /// <summary>
        /// Applies size, splitter, widths and alignment by designer index. Column order is applied
        /// only when it has one in-range entry per column, in which case the column at designer
        /// index ColumnOrder[i] is appended at position i; otherwise the current order stays. A
        /// clear alignment bit means left, so a value of 6 sets Info left and Value and Location
        /// right.
        /// </summary>
        protected override void ApplyFormParams(object formParams)
        {
            if (formParams is not ExplorerFormParams p) 
                throw new UnexpectedException("Incorrect form params");

            Size = p.Size;
            splitMain.SplitterDistance = p.SplitterDistance;

            bool orderCorrect = p.ColumnOrder.Length == _columns.Count && p.ColumnOrder.All(i => i >= 0 && i < _columns.Count);
            if (orderCorrect)
            {
                treeView.Columns.Clear();
            }

            for (int i = 0; i < _columns.Count; i++)
            {
                _columns[i].Width = p.ColumnWidths[i];

                if (i > 0)
                {
                    _columns[i].TextAlign = ((p.ColumnAlignment & (1 << (i - 1))) == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right);
                }

                if (orderCorrect)
                {
                    treeView.Columns.Add(_columns[p.ColumnOrder[i]]);
                }
            }

            // Sync binding text alignment
            foreach (NodeControl nc in treeView.NodeControls)
            {
                // Node controls copy their column's alignment so the cell text follows the header.
                if (nc is BaseTextControl bt)
                {
                    bt.TextAlign = nc.ParentColumn.TextAlign;
                }
            }
        }

        #pragma warning disable IDE1006
        /// <summary>
        /// Layout stored as one settings object under Key, with its arrays indexed in designer
        /// column order. Clone copies the arrays, so edits to the copy leave _defaultParams
        /// untouched.
        /// </summary>
        private class ExplorerFormParams
        {
            public const string Key = "ExplorerFormParams";

            public required Size Size { get; set; }
            public required int[] ColumnWidths { get; set; }
            public required int[] ColumnOrder { get; set; }
            public required int ColumnAlignment { get; set; }
            public required int SplitterDistance { get; set; }

            public ExplorerFormParams Clone()
            {
                return new ExplorerFormParams
                {
                    Size = Size,
                    ColumnWidths = (int[])ColumnWidths.Clone(),
                    ColumnOrder = (int[])ColumnOrder.Clone(),
                    ColumnAlignment = ColumnAlignment,
                    SplitterDistance = SplitterDistance
                };
            }
        }
        #pragma warning restore IDE1006

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1507:CodeMustNotContainMultipleBlankLinesInARow", Justification = "Reviewed.")]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            btnOK = new Button();
            splitMain = new SplitContainer();
            treeView = new TreeViewAdv();
            colElement = new TreeColumn();
            colInfo = new TreeColumn();
            colValue = new TreeColumn();
            colLocation = new TreeColumn();
            nodeElement = new NodeTextBox();
            nodeInfo = new NodeTextBox();
            nodeLocation = new NodeTextBox();
            nodeValue = new NodeTextBox();
            txtFormula = new RichTextBoxCtrlFix();
            chkPrecise = new CheckBox();
            menuActions = new ContextMenuStrip(components);
            miEditFormula = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            miExplorePrecedents = new ToolStripMenuItem();
            miExploreDependents = new ToolStripMenuItem();
            miGoBack = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            miRefresh = new ToolStripMenuItem();
            miReselect = new ToolStripMenuItem();
            miExpandAll = new ToolStripMenuItem();
            miExploreLocation = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            miResetColumns = new ToolStripMenuItem();
            btnMenu = new MenuButton();
            ((ISupportInitialize)splitMain).BeginInit();
            splitMain.Panel1.SuspendLayout();
            splitMain.Panel2.SuspendLayout();
            splitMain.SuspendLayout();
            menuActions.SuspendLayout();
            SuspendLayout();
            // 
            // btnOK
            // 
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new System.Drawing.Point(443, 282);
            btnOK.Margin = new Padding(5, 1, 3, 2);
            btnOK.Name = "btnOK";
            btnOK.Size = new System.Drawing.Size(76, 24);
            btnOK.TabIndex = 4;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += BtnOK_Click;
            // 
            // splitMain
            // 
            splitMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            splitMain.BorderStyle = BorderStyle.FixedSingle;
            splitMain.Location = new System.Drawing.Point(6, 7);
            splitMain.Margin = new Padding(4, 6, 4, 3);
            splitMain.Name = "splitMain";
            splitMain.Orientation = Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            splitMain.Panel1.Controls.Add(treeView);
            // 
            // splitMain.Panel2
            // 
            splitMain.Panel2.Controls.Add(txtFormula);
            splitMain.Size = new System.Drawing.Size(512, 271);
            splitMain.SplitterDistance = 211;
            splitMain.TabIndex = 0;
            splitMain.TabStop = false;
            // 
            // treeView
            // 
            treeView.AllowColumnReorder = true;
            treeView.BackColor = SystemColors.Window;
            treeView.BackColor2 = SystemColors.Window;
            treeView.BackgroundPaintMode = default(BackgroundPaintMode);
            treeView.BorderStyle = BorderStyle.None;
            treeView.CausesValidation = false;
            treeView.ColumnHeaderHeight = 19;
            treeView.Columns.Add(colElement);
            treeView.Columns.Add(colInfo);
            treeView.Columns.Add(colValue);
            treeView.Columns.Add(colLocation);
            treeView.CurrentNode = null;
            treeView.DefaultToolTipProvider = null;
            treeView.Dock = DockStyle.Fill;
            treeView.DragDropMarkColor = Color.Black;
            treeView.FullRowSelect = true;
            treeView.HighlightColorActive = SystemColors.Highlight;
            treeView.HighlightColorInactive = SystemColors.ButtonFace;
            treeView.LineColor = SystemColors.ControlDark;
            treeView.Location = new System.Drawing.Point(0, 0);
            treeView.Model = null;
            treeView.Name = "treeView";
            treeView.NodeControls.Add(nodeElement);
            treeView.NodeControls.Add(nodeInfo);
            treeView.NodeControls.Add(nodeLocation);
            treeView.NodeControls.Add(nodeValue);
            treeView.OnVisibleOverride = null;
            treeView.SelectedNode = null;
            treeView.SelectionMode = TreeSelectionMode.Multi;
            treeView.ShowNodeToolTips = true;
            treeView.Size = new System.Drawing.Size(510, 209);
            treeView.TabIndex = 0;
            treeView.UseColumns = true;
            treeView.ColumnClicked += TreeView_ColumnClicked;
            treeView.SelectionChanged += TreeView_SelectionChanged;
            treeView.DrawControl += TreeView_DrawControl;
            treeView.KeyDown += TreeView_KeyDown;
            // 
            // colElement
            // 
            colElement.Header = "Element";
            colElement.MinColumnWidth = 30;
            colElement.SortOrder = SortOrder.None;
            colElement.TooltipText = null;
            colElement.Width = 180;
            // 
            // colInfo
            // 
            colInfo.Header = "Info";
            colInfo.SortOrder = SortOrder.None;
            colInfo.TooltipText = "Click to change alignment";
            colInfo.Width = 100;
            // 
            // colValue
            // 
            colValue.Header = "Value";
            colValue.SortOrder = SortOrder.None;
            colValue.TextAlign = HorizontalAlignment.Right;
            colValue.TooltipText = "Click to change alignment";
            colValue.Width = 120;
            // 
            // colLocation
            // 
            colLocation.Header = "Location";
            colLocation.SortOrder = SortOrder.None;
            colLocation.TextAlign = HorizontalAlignment.Right;
            colLocation.TooltipText = "Click to change alignment";
            colLocation.Width = 100;
            // 
            // nodeElement
            // 
            nodeElement.DataPropertyName = "DisplayElement";
            nodeElement.IncrementalSearchEnabled = true;
            nodeElement.LeftMargin = 0;
            nodeElement.ParentColumn = colElement;
            nodeElement.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // nodeInfo
            // 
            nodeInfo.DataPropertyName = "DisplayInfo";
            nodeInfo.IncrementalSearchEnabled = true;
            nodeInfo.LeftMargin = 3;
            nodeInfo.ParentColumn = colInfo;
            nodeInfo.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // nodeLocation
            // 
            nodeLocation.DataPropertyName = "DisplayLocation";
            nodeLocation.IncrementalSearchEnabled = true;
            nodeLocation.LeftMargin = 2;
            nodeLocation.ParentColumn = colLocation;
            nodeLocation.TextAlign = HorizontalAlignment.Right;
            nodeLocation.Trimming = StringTrimming.EllipsisCharacter;
            // 
            // nodeValue
            // 
            nodeValue.DataPropertyName = "DisplayValue";
            nodeValue.IncrementalSearchEnabled = true;
            nodeValue.LeftMargin = 2;
            nodeValue.ParentColumn = colValue;
            nodeValue.TextAlign = HorizontalAlignment.Right;
            nodeValue.Trimming = StringTrimming.EllipsisCharacter;
            nodeValue.TrimMultiLine = true;
            // 
            // txtFormula
            // 
            txtFormula.BackColor = SystemColors.Window;
            txtFormula.BorderStyle = BorderStyle.None;
            txtFormula.Dock = DockStyle.Fill;
            txtFormula.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            txtFormula.Location = new System.Drawing.Point(0, 0);
            txtFormula.Name = "txtFormula";
            txtFormula.ScrollBars = RichTextBoxScrollBars.Vertical;
            txtFormula.Size = new System.Drawing.Size(510, 54);
            txtFormula.TabIndex = 0;
            txtFormula.Text = "";
            txtFormula.SelectionChanged += TxtFormula_SelectionChanged;
            txtFormula.TextChanged += TxtFormula_TextChanged;
            txtFormula.KeyDown += TxtFormula_KeyDown;
            txtFormula.PreviewKeyDown += TxtFormula_PreviewKeyDown;
            // 
            // chkPrecise
            // 
            chkPrecise.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            chkPrecise.AutoSize = true;
            chkPrecise.Location = new System.Drawing.Point(6, 286);
            chkPrecise.Margin = new Padding(4, 3, 3, 3);
            chkPrecise.Name = "chkPrecise";
            chkPrecise.Size = new System.Drawing.Size(121, 19);
            chkPrecise.TabIndex = 1;
            chkPrecise.Text = "&Precise evaluation";
            chkPrecise.UseVisualStyleBackColor = true;
            chkPrecise.CheckedChanged += PreciseBox_CheckedChanged;
            // 
            // menuActions
            // 
            menuActions.Items.AddRange(new ToolStripItem[] {
            miEditFormula,
            toolStripSeparator3,
            miExplorePrecedents,
            miExploreDependents,
            miGoBack,
            toolStripSeparator1,
            miRefresh,
            miReselect,
            miExpandAll,
            miExploreLocation,
            toolStripSeparator2,
            miResetColumns});
            menuActions.Name = "actionsMenu";
            menuActions.Size = new System.Drawing.Size(245, 220);
            // 
            // miEditFormula
            // 
            miEditFormula.Name = "miEditFormula";
            miEditFormula.ShortcutKeys = Keys.F2;
            miEditFormula.Size = new System.Drawing.Size(244, 22);
            miEditFormula.Text = "Edit &Formula";
            miEditFormula.Click += EditFormula_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new System.Drawing.Size(241, 6);
            // 
            // miExplorePrecedents
            // 
            miExplorePrecedents.Name = "miExplorePrecedents";
            miExplorePrecedents.Size = new System.Drawing.Size(244, 22);
            miExplorePrecedents.Text = "Explore &Precedents";
            // 
            // miExploreDependents
            // 
            miExploreDependents.Name = "miExploreDependents";
            miExploreDependents.Size = new System.Drawing.Size(244, 22);
            miExploreDependents.Text = "Explore &Dependents";
            // 
            // miGoBack
            // 
            miGoBack.Name = "miGoBack";
            miGoBack.Size = new System.Drawing.Size(244, 22);
            miGoBack.Text = "Go to &Excel and Back";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new System.Drawing.Size(241, 6);
            // 
            // miRefresh
            // 
            miRefresh.Name = "miRefresh";
            miRefresh.ShortcutKeys = Keys.R | Keys.Alt;
            miRefresh.Size = new System.Drawing.Size(244, 22);
            miRefresh.Text = "&Refresh";
            // 
            // miReselect
            // 
            miReselect.Name = "miReselect";
            miReselect.ShortcutKeys = Keys.S | Keys.Alt;
            miReselect.Size = new System.Drawing.Size(244, 22);
            miReselect.Text = "Re&select";
            // 
            // miExpandAll
            // 
            miExpandAll.Name = "miExpandAll";
            miExpandAll.ShortcutKeys = Keys.Z | Keys.Alt;
            miExpandAll.Size = new System.Drawing.Size(244, 22);
            miExpandAll.Text = "Expa&nd/Collapse All";
            // 
            // miExploreLocation
            // 
            miExploreLocation.Name = "miExploreLocation";
            miExploreLocation.ShortcutKeys = Keys.L | Keys.Control;
            miExploreLocation.Size = new System.Drawing.Size(244, 22);
            miExploreLocation.Text = "Explore Current &Location";
            miExploreLocation.Click += ExploreLocation_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new System.Drawing.Size(241, 6);
            // 
            // miResetColumns
            // 
            miResetColumns.Name = "miResetColumns";
            miResetColumns.Size = new System.Drawing.Size(244, 22);
            miResetColumns.Text = "Reset &Columns";
            miResetColumns.Click += ResetColumns_Click;
            // 
            // btnMenu
            // 
            btnMenu.AccessibleName = "More";
            btnMenu.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnMenu.ArrowDirection = ArrowDirection.Down;
            btnMenu.ArrowHeight = 4;
            btnMenu.ArrowVisible = true;
            btnMenu.Location = new System.Drawing.Point(359, 282);
            btnMenu.Margin = new Padding(5, 1, 3, 2);
            btnMenu.Menu = menuActions;
            btnMenu.Name = "btnMenu";
            btnMenu.Padding = new Padding(0, 0, 6, 0);
            btnMenu.Size = new System.Drawing.Size(76, 24);
            btnMenu.TabIndex = 2;
            btnMenu.Text = "&More";
            btnMenu.UseVisualStyleBackColor = true;
            btnMenu.Click += BtnMenu_Click;
            // 
            // ExplorerForm
            // 
            AcceptButton = btnOK;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(524, 311);
            Controls.Add(btnMenu);
            Controls.Add(chkPrecise);
            Controls.Add(btnOK);
            Controls.Add(splitMain);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(220, 117);
            Name = "ExplorerForm";
            Padding = new Padding(2, 1, 2, 3);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "IxnoLor";
            splitMain.Panel1.ResumeLayout(false);
            splitMain.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitMain).EndInit();
            splitMain.ResumeLayout(false);
            menuActions.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Owns the context menu created with it and is disposed in Dispose.
        /// </summary>
        private IContainer components;
        private Button btnOK;
        private TreeColumn colElement;
        private TreeColumn colInfo;
        private TreeColumn colLocation;
        private TreeColumn colValue;
        private NodeTextBox nodeElement;
        private NodeTextBox nodeLocation;
        private NodeTextBox nodeValue;
        private SplitContainer splitMain;
        /// <summary>
        /// Multi-selection is enabled for this tree, which Ctrl selection and the multiple
        /// highlights in the formula text rely on.
        /// </summary>
        private TreeViewAdv treeView;
        private CheckBox chkPrecise;
        private NodeTextBox nodeInfo;
        /// <summary>
        /// Rich text box whose per-character colors and fonts carry the difference and selection
        /// highlighting.
        /// </summary>
        private RichTextBoxCtrlFix txtFormula;
        private ContextMenuStrip menuActions;
        private ToolStripMenuItem miExplorePrecedents;
        private ToolStripMenuItem miExploreDependents;
        private ToolStripMenuItem miGoBack;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem miRefresh;
        private MenuButton btnMenu;
        private ToolStripMenuItem miExpandAll;
        private ToolStripMenuItem miReselect;
        private ToolStripMenuItem miResetColumns;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem miEditFormula;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem miExploreLocation;
        #endregion
    }
}
