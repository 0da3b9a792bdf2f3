/*
 * Shows a dialog where the user picks a scope and a narrower-or-equal focus area for calculation
 * flow analysis, each one of the JobType values. The constructor loads the saved choices and
 * clamps them to what Excel offers now: open workbooks, selected worksheets and the selected
 * range. It disables the radios that cannot apply. While EventsEnabled is false, the radio
 * handlers ignore the Checked changes the constructor makes. After that, ScopeChanged and
 * FocusChanged keep focus at or below scope in JobType order and refresh which radios and
 * textboxes are enabled. OK_Click saves the choices and builds the Scope result from the fields
 * and the textbox texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Features.Formulas;
using Microsoft.Office.Interop.Excel;
using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;

namespace IxnoLor.Features.CalcFlow;

internal partial class ScopeForm : Form, IEventController
{
    private readonly FormData _data;
    private JobType _scope;
    private JobType _focus;
    /// <summary>
    /// Holds the selected worksheets, or is empty when any of them fails ExcelSheet.IsValid. Its
    /// count gates the Worksheet and Range focus radios.
    /// </summary>
    private readonly List<Worksheet> _worksheets;
    private readonly Range? _range;
    /// <summary>
    /// Stays false until the end of the constructor, so the CheckedChanged handlers skip the
    /// constructor's own radio updates.
    /// </summary>
    public bool EventsEnabled { get; set; }

    /// <summary>
    /// The default arm sends Range, and any other value, to the range radio; the two mappers and
    /// JobTypeToTextbox below follow the same pattern.
    /// </summary>
    private RadioButton JobTypeToScopeRadio(JobType j) => j switch {
        JobType.AllWorkbooks    => radioScopeAllWorkbooks,
        JobType.Workbook        => radioScopeWorkbook,
        JobType.Worksheet       => radioScopeWorksheet,
        _                       => radioScopeRange
    };

    private RadioButton JobTypeToFocusRadio(JobType j) => j switch {
        JobType.AllWorkbooks    => radioFocusAllWorkbooks,
        JobType.Workbook        => radioFocusWorkbook,
        JobType.Worksheet       => radioFocusWorksheet,
        _                       => radioFocusRange
    };

    private TextBox JobTypeToTextbox(JobType j) => j switch {
        JobType.AllWorkbooks    => txtAllBooks,
        JobType.Workbook        => txtWorkbook,
        JobType.Worksheet       => txtWorksheet,
        _                       => txtRange
    };

    /// <summary>
    /// Maps a radio from either column to its JobType; any unmatched button yields AllWorkbooks.
    /// </summary>
    private JobType RadioToJobType(RadioButton button) =>
        button == radioScopeWorkbook || button == radioFocusWorkbook ? JobType.Workbook :
        button == radioScopeWorksheet || button == radioFocusWorksheet ? JobType.Worksheet :
        button == radioScopeRange || button == radioFocusRange ? JobType.Range :
        JobType.AllWorkbooks;

    public ScopeForm()
    {
        InitializeComponent();
        Icon = App.Icon;
        // Only the width can change: the maximum height equals the starting height.
        MaximumSize = new(3000, Height);
        MinimumSize = Size;

        // When loading fails, defaults to Workbook scope with Worksheet focus and removes any
        // entry stored under "FlowScopeForm".
        if (!App.Settings.TryLoad<FormData>("FlowScopeForm2", out var data)) {
            data = new() {Scope = JobType.Workbook, Focus = JobType.Worksheet};
            App.Settings.Delete("FlowScopeForm");
        }
        _data = data;
        // A stored width of 0 or one below the minimum is raised to the minimum width.
        _data.Width = Math.Max(_data.Width, MinimumSize.Width);
        Width = _data.Width;
        _scope = _data.Scope;
        _focus = _data.Focus;

        // Throws a MessageException when no workbook is active, so the dialog never opens.
        _activeBookContext = new(App.ExcelApp.ActiveWorkbook ?? throw new MessageException(
            "Nothing to analyze. Open and activate a workbook first."));
        txtWorkbook.Text = _activeBookContext.BookName;
        // With one open workbook, All workbooks is dropped; the matching focus radio is then
        // disabled by EnableDisableFocusRadios because it lies above the scope.
        if (App.ExcelApp.Workbooks.Count == 1) {
            if (_scope == JobType.AllWorkbooks) _scope = JobType.Workbook;
            if (_focus == JobType.AllWorkbooks) _focus = JobType.Workbook;
            radioScopeAllWorkbooks.Enabled = false;
        } else {
            txtAllBooks.Text = string.Join(", ", App.ExcelApp.Workbooks.Cast<Workbook>()
                .Select(w => w.Name).ToArray());
        }

        _worksheets = App.ExcelApp.ActiveWindow.SelectedSheets.OfType<Worksheet>().ToList();
        if (_worksheets.Count == 0 || _worksheets.Any(w => !ExcelSheet.IsValid(w))) {
            _worksheets.Clear();
            // Without usable sheets, any Worksheet or Range choice falls back to Workbook.
            if (_scope <= JobType.Worksheet) _scope = JobType.Workbook;
            if (_focus <= JobType.Worksheet) _focus = JobType.Workbook;
            radioScopeWorksheet.Enabled = false;
            radioScopeRange.Enabled = false;
        } else if (_worksheets.Count == 1) {
            txtWorksheet.Text = _worksheets[0].Name;
        } else {
            // Two sheets "A" and "B" show as "A; B", and both Worksheet labels become plural.
            txtWorksheet.Text = string.Join("; ", _worksheets.Select(w => w.Name).ToArray());
            radioScopeWorksheet.Text += "s";
            radioFocusWorksheet.Text += "s";
        }

        // Is null when the selection is not a Range.
        _range = App.ExcelApp.Selection as Range;
        var isValidRange = _range != null && ExcelRange.IsValid(_range);
        if (isValidRange) {
            var style = new FormulaStyle(App.ExcelApp.ReferenceStyle, ExplorerOptions.ShowLocalFormulas);
            txtRange.Text = ExcelRange.GetReference(_range, ref style, _activeBookContext).Formula;
        }
        // A single cell is not offered as a range. Scope falls back to Workbook and focus to
        // Worksheet.
        if (!isValidRange || _range!.CountLarge == 1) {
            if (_scope == JobType.Range) _scope = JobType.Workbook;
            if (_focus == JobType.Range) _focus = JobType.Worksheet;
            radioScopeRange.Enabled = false;
        }

        // Checks exactly one radio per column to match the clamped _scope and _focus.
        foreach (var i in EnumUtils.GetValues<JobType>()) {
            JobTypeToScopeRadio(i).Checked = i == _scope;
            JobTypeToFocusRadio(i).Checked = i == _focus;
        }

        EnableDisableFocusRadios();
        EnableDisableTextboxes();
        App.ExcelApp.Cursor = XlMousePointer.xlDefault;
        EventsEnabled = true;
    }

    private void OK_Click(object sender, EventArgs e) =>
        ErrorHandler.EntryPoint(() => {
            _data.Width = Width;
            _data.Scope = _scope;
            _data.Focus = _focus;
            App.Settings.Save(_data, "FlowScopeForm2");
            // Builds the result from both JobTypes plus the text shown in their textboxes.
            Scope = new(_scope, _focus, _activeBookContext, _worksheets, _range, JobTypeToTextbox(_scope).Text,
                JobTypeToTextbox(_focus).Text);
        });

    private void EnableDisableFocusRadios()
    {
        // Example: with scope Worksheet and sheets selected, only Worksheet and Range are enabled,
        // and Range only while the Range scope radio is enabled.
        foreach (var j in EnumUtils.GetValues<JobType>())
            JobTypeToFocusRadio(j).Enabled = j <= _scope && (j > JobType.Worksheet || _worksheets.Count > 0)
                && (j != JobType.Range || radioScopeRange.Enabled);
    }

    private void EnableDisableTextboxes()
    {
        // Only the textboxes for the current scope and focus stay enabled.
        foreach (var j in EnumUtils.GetValues<JobType>())
            JobTypeToTextbox(j).Enabled = j == _focus || j == _scope;
    }

    private void ScopeChanged(object sender, EventArgs e)
    {
        // CheckedChanged also fires on the radio being unchecked; only the newly checked one is
        // handled.
        if (!EventsEnabled || sender is not RadioButton button || !button.Checked) return;
        _scope = RadioToJobType(button);
        // Narrowing the scope below the focus pulls the focus down with it. Checking that radio
        // raises FocusChanged, which refreshes the textboxes, so the else branch does it only when
        // focus is unchanged.
        if (_scope < _focus) {
            _focus = _scope;
            JobTypeToFocusRadio(_focus).Checked = true;
        } else {
            EnableDisableTextboxes();
        }
        EnableDisableFocusRadios();
    }

    private void FocusChanged(object sender, EventArgs e)
    {
        if (!EventsEnabled || sender is not RadioButton button || !button.Checked) return;
        _focus = RadioToJobType(button);
        EnableDisableTextboxes();
    }

    private void RadioKeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyData != Keys.Left && e.KeyData != Keys.Right) return;
        e.Handled = true;
        // Left or Right jumps to the checked radio of the other column. A scope radio jumps to the
        // focus column and a focus radio jumps to the scope column.
        RadioButton other = sender == radioScopeAllWorkbooks || sender == radioScopeWorkbook
            || sender == radioScopeWorksheet || sender == radioScopeRange
            ? JobTypeToFocusRadio(_focus) : JobTypeToScopeRadio(_scope);
        if (!other.Enabled) return;
        other.Focus();
        // WM_CHANGEUISTATE with UIS_CLEAR | UISF_HIDEFOCUS: show the focus rectangle
        WinAPI.SendMessage(other.Handle, 0x127u, 0x10002u, 0u);
    }

    private void RadioPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
    {
        // Marking the arrows as input keys routes them to RadioKeyDown instead of the default
        // dialog-key handling.
        if (e.KeyData == Keys.Left || e.KeyData == Keys.Right) e.IsInputKey = true;
    }

    private IContainer components;
    private Button btnCancel;
    private Button btnOk;
    private RadioButton radioScopeWorkbook;
    private TextBox txtWorkbook;
    private RadioButton radioScopeWorksheet;
    private TextBox txtWorksheet;
    private RadioButton radioScopeRange;
    private TextBox txtRange;
    private Panel pnlScopeRadios;
    private ErrorProvider errMain;
    private ToolTip tipCompareValues;
    private ToolTip tipCompareFormulas;
    private RadioButton radioScopeAllWorkbooks;
    private TextBox txtAllBooks;
    private LineSeparator sepScope;
    private Panel pnlFocusRadios;
    private RadioButton radioFocusWorkbook;
    private RadioButton radioFocusWorksheet;
    private RadioButton radioFocusAllWorkbooks;
    private RadioButton radioFocusRange;
    private LineSeparator sepFocus;

    protected override void Dispose(bool disposing)
    {
        // Disposes the ErrorProvider and ToolTips, which are all created on components.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Wires each scope radio to ScopeChanged and each focus radio to FocusChanged, and both sets
    /// to the arrow-key handlers. Also gives btnOk DialogResult.OK.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        this.btnCancel = new Button();
        this.btnOk = new Button();
        this.radioScopeWorkbook = new RadioButton();
        this.txtWorkbook = new TextBox();
        this.radioScopeWorksheet = new RadioButton();
        this.txtWorksheet = new TextBox();
        this.radioScopeRange = new RadioButton();
        this.txtRange = new TextBox();
        this.pnlScopeRadios = new Panel();
        this.radioScopeAllWorkbooks = new RadioButton();
        this.errMain = new ErrorProvider(this.components);
        this.tipCompareValues = new ToolTip(this.components);
        this.tipCompareFormulas = new ToolTip(this.components);
        this.txtAllBooks = new TextBox();
        this.sepScope = new LineSeparator();
        this.pnlFocusRadios = new Panel();
        this.radioFocusWorkbook = new RadioButton();
        this.radioFocusWorksheet = new RadioButton();
        this.radioFocusAllWorkbooks = new RadioButton();
        this.radioFocusRange = new RadioButton();
        this.sepFocus = new LineSeparator();
        this.pnlScopeRadios.SuspendLayout();
        ((ISupportInitialize)this.errMain).BeginInit();
        this.pnlFocusRadios.SuspendLayout();
        this.SuspendLayout();
        //
        // btnCancel
        //
        this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnCancel.DialogResult = DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(426, 166);
        this.btnCancel.Margin = new Padding(5, 9, 3, 3);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(76, 24);
        this.btnCancel.TabIndex = 9;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        //
        // btnOk
        //
        this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnOk.DialogResult = DialogResult.OK;
        this.btnOk.Location = new System.Drawing.Point(342, 166);
        this.btnOk.Margin = new Padding(5, 9, 3, 3);
        this.btnOk.Name = "btnOk";
        this.btnOk.Size = new System.Drawing.Size(76, 24);
        this.btnOk.TabIndex = 8;
        this.btnOk.Text = "&OK";
        this.btnOk.UseVisualStyleBackColor = true;
        this.btnOk.Click += new EventHandler(this.OK_Click);
        //
        // radioScopeWorkbook
        //
        this.radioScopeWorkbook.AutoSize = true;
        this.radioScopeWorkbook.Location = new System.Drawing.Point(12, 34);
        this.radioScopeWorkbook.Margin = new Padding(12, 3, 3, 3);
        this.radioScopeWorkbook.Name = "radioScopeWorkbook";
        this.radioScopeWorkbook.Size = new System.Drawing.Size(80, 19);
        this.radioScopeWorkbook.TabIndex = 1;
        this.radioScopeWorkbook.TabStop = true;
        this.radioScopeWorkbook.Text = "Work&book";
        this.radioScopeWorkbook.UseVisualStyleBackColor = true;
        this.radioScopeWorkbook.CheckedChanged += new EventHandler(this.ScopeChanged);
        this.radioScopeWorkbook.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioScopeWorkbook.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // txtWorkbook
        //
        this.txtWorkbook.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtWorkbook.BackColor = SystemColors.Control;
        this.txtWorkbook.Location = new System.Drawing.Point(294, 62);
        this.txtWorkbook.Margin = new Padding(0, 3, 5, 6);
        this.txtWorkbook.Name = "txtWorkbook";
        this.txtWorkbook.ReadOnly = true;
        this.txtWorkbook.Size = new System.Drawing.Size(206, 23);
        this.txtWorkbook.TabIndex = 5;
        this.txtWorkbook.TabStop = false;
        //
        // radioScopeWorksheet
        //
        this.radioScopeWorksheet.AutoSize = true;
        this.radioScopeWorksheet.Location = new System.Drawing.Point(12, 67);
        this.radioScopeWorksheet.Margin = new Padding(12, 3, 3, 3);
        this.radioScopeWorksheet.Name = "radioScopeWorksheet";
        this.radioScopeWorksheet.Size = new System.Drawing.Size(81, 19);
        this.radioScopeWorksheet.TabIndex = 2;
        this.radioScopeWorksheet.TabStop = true;
        this.radioScopeWorksheet.Text = "Work&sheet";
        this.radioScopeWorksheet.UseVisualStyleBackColor = true;
        this.radioScopeWorksheet.CheckedChanged += new EventHandler(this.ScopeChanged);
        this.radioScopeWorksheet.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioScopeWorksheet.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // txtWorksheet
        //
        this.txtWorksheet.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtWorksheet.BackColor = SystemColors.Control;
        this.txtWorksheet.Location = new System.Drawing.Point(294, 95);
        this.txtWorksheet.Margin = new Padding(0, 3, 5, 6);
        this.txtWorksheet.Name = "txtWorksheet";
        this.txtWorksheet.ReadOnly = true;
        this.txtWorksheet.Size = new System.Drawing.Size(206, 23);
        this.txtWorksheet.TabIndex = 6;
        this.txtWorksheet.TabStop = false;
        //
        // radioScopeRange
        //
        this.radioScopeRange.AutoSize = true;
        this.radioScopeRange.Location = new System.Drawing.Point(12, 100);
        this.radioScopeRange.Margin = new Padding(12, 3, 3, 3);
        this.radioScopeRange.Name = "radioScopeRange";
        this.radioScopeRange.Size = new System.Drawing.Size(94, 19);
        this.radioScopeRange.TabIndex = 3;
        this.radioScopeRange.TabStop = true;
        this.radioScopeRange.Text = "Block of &cells";
        this.radioScopeRange.UseVisualStyleBackColor = true;
        this.radioScopeRange.CheckedChanged += new EventHandler(this.ScopeChanged);
        this.radioScopeRange.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioScopeRange.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // txtRange
        //
        this.txtRange.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtRange.BackColor = SystemColors.Control;
        this.txtRange.Location = new System.Drawing.Point(294, 128);
        this.txtRange.Margin = new Padding(0, 3, 5, 6);
        this.txtRange.Name = "txtRange";
        this.txtRange.ReadOnly = true;
        this.txtRange.Size = new System.Drawing.Size(206, 23);
        this.txtRange.TabIndex = 7;
        this.txtRange.TabStop = false;
        //
        // pnlScopeRadios
        //
        this.pnlScopeRadios.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        this.pnlScopeRadios.Controls.Add(this.radioScopeWorkbook);
        this.pnlScopeRadios.Controls.Add(this.radioScopeWorksheet);
        this.pnlScopeRadios.Controls.Add(this.radioScopeAllWorkbooks);
        this.pnlScopeRadios.Controls.Add(this.radioScopeRange);
        this.pnlScopeRadios.Location = new System.Drawing.Point(6, 29);
        this.pnlScopeRadios.Margin = new Padding(0, 3, 0, 3);
        this.pnlScopeRadios.Name = "pnlScopeRadios";
        this.pnlScopeRadios.Size = new System.Drawing.Size(144, 123);
        this.pnlScopeRadios.TabIndex = 2;
        //
        // radioScopeAllWorkbooks
        //
        this.radioScopeAllWorkbooks.AutoSize = true;
        this.radioScopeAllWorkbooks.Location = new System.Drawing.Point(12, 1);
        this.radioScopeAllWorkbooks.Margin = new Padding(12, 3, 3, 3);
        this.radioScopeAllWorkbooks.Name = "radioScopeAllWorkbooks";
        this.radioScopeAllWorkbooks.Size = new System.Drawing.Size(130, 19);
        this.radioScopeAllWorkbooks.TabIndex = 0;
        this.radioScopeAllWorkbooks.TabStop = true;
        this.radioScopeAllWorkbooks.Text = "&All open workbooks";
        this.radioScopeAllWorkbooks.UseVisualStyleBackColor = true;
        this.radioScopeAllWorkbooks.CheckedChanged += new EventHandler(this.ScopeChanged);
        this.radioScopeAllWorkbooks.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioScopeAllWorkbooks.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // errMain
        //
        this.errMain.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        this.errMain.ContainerControl = this;
        //
        // tipCompareValues
        //
        this.tipCompareValues.AutoPopDelay = 9999;
        this.tipCompareValues.InitialDelay = 500;
        this.tipCompareValues.ReshowDelay = 100;
        //
        // tipCompareFormulas
        //
        this.tipCompareFormulas.AutoPopDelay = 9999;
        this.tipCompareFormulas.InitialDelay = 500;
        this.tipCompareFormulas.ReshowDelay = 100;
        //
        // txtAllBooks
        //
        this.txtAllBooks.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtAllBooks.BackColor = SystemColors.Control;
        this.txtAllBooks.Location = new System.Drawing.Point(294, 31);
        this.txtAllBooks.Margin = new Padding(0, 3, 5, 6);
        this.txtAllBooks.Name = "txtAllBooks";
        this.txtAllBooks.ReadOnly = true;
        this.txtAllBooks.Size = new System.Drawing.Size(206, 23);
        this.txtAllBooks.TabIndex = 4;
        this.txtAllBooks.TabStop = false;
        //
        // sepScope
        //
        this.sepScope.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.sepScope.Location = new System.Drawing.Point(6, 5);
        this.sepScope.Margin = new Padding(3, 1, 3, 0);
        this.sepScope.Name = "sepScope";
        this.sepScope.Padding = new Padding(0, 1, 0, 0);
        this.sepScope.Size = new System.Drawing.Size(131, 19);
        this.sepScope.TabIndex = 0;
        this.sepScope.Text = "Scope:";
        //
        // pnlFocusRadios
        //
        this.pnlFocusRadios.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
        this.pnlFocusRadios.Controls.Add(this.radioFocusWorkbook);
        this.pnlFocusRadios.Controls.Add(this.radioFocusWorksheet);
        this.pnlFocusRadios.Controls.Add(this.radioFocusAllWorkbooks);
        this.pnlFocusRadios.Controls.Add(this.radioFocusRange);
        this.pnlFocusRadios.Location = new System.Drawing.Point(150, 29);
        this.pnlFocusRadios.Margin = new Padding(0, 3, 0, 3);
        this.pnlFocusRadios.Name = "pnlFocusRadios";
        this.pnlFocusRadios.Size = new System.Drawing.Size(144, 123);
        this.pnlFocusRadios.TabIndex = 3;
        //
        // radioFocusWorkbook
        //
        this.radioFocusWorkbook.AutoSize = true;
        this.radioFocusWorkbook.Location = new System.Drawing.Point(12, 34);
        this.radioFocusWorkbook.Margin = new Padding(12, 3, 3, 3);
        this.radioFocusWorkbook.Name = "radioFocusWorkbook";
        this.radioFocusWorkbook.Size = new System.Drawing.Size(80, 19);
        this.radioFocusWorkbook.TabIndex = 1;
        this.radioFocusWorkbook.TabStop = true;
        this.radioFocusWorkbook.Text = "Work&book";
        this.radioFocusWorkbook.UseVisualStyleBackColor = true;
        this.radioFocusWorkbook.CheckedChanged += new EventHandler(this.FocusChanged);
        this.radioFocusWorkbook.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioFocusWorkbook.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // radioFocusWorksheet
        //
        this.radioFocusWorksheet.AutoSize = true;
        this.radioFocusWorksheet.Location = new System.Drawing.Point(12, 67);
        this.radioFocusWorksheet.Margin = new Padding(12, 3, 3, 3);
        this.radioFocusWorksheet.Name = "radioFocusWorksheet";
        this.radioFocusWorksheet.Size = new System.Drawing.Size(81, 19);
        this.radioFocusWorksheet.TabIndex = 2;
        this.radioFocusWorksheet.TabStop = true;
        this.radioFocusWorksheet.Text = "Work&sheet";
        this.radioFocusWorksheet.UseVisualStyleBackColor = true;
        this.radioFocusWorksheet.CheckedChanged += new EventHandler(this.FocusChanged);
        this.radioFocusWorksheet.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioFocusWorksheet.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // radioFocusAllWorkbooks
        //
        this.radioFocusAllWorkbooks.AutoSize = true;
        this.radioFocusAllWorkbooks.Location = new System.Drawing.Point(12, 1);
        this.radioFocusAllWorkbooks.Margin = new Padding(12, 3, 3, 3);
        this.radioFocusAllWorkbooks.Name = "radioFocusAllWorkbooks";
        this.radioFocusAllWorkbooks.Size = new System.Drawing.Size(130, 19);
        this.radioFocusAllWorkbooks.TabIndex = 0;
        this.radioFocusAllWorkbooks.TabStop = true;
        this.radioFocusAllWorkbooks.Text = "&All open workbooks";
        this.radioFocusAllWorkbooks.UseVisualStyleBackColor = true;
        this.radioFocusAllWorkbooks.CheckedChanged += new EventHandler(this.FocusChanged);
        this.radioFocusAllWorkbooks.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioFocusAllWorkbooks.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // radioFocusRange
        //
        this.radioFocusRange.AutoSize = true;
        this.radioFocusRange.Location = new System.Drawing.Point(12, 100);
        this.radioFocusRange.Margin = new Padding(12, 3, 3, 3);
        this.radioFocusRange.Name = "radioFocusRange";
        this.radioFocusRange.Size = new System.Drawing.Size(94, 19);
        this.radioFocusRange.TabIndex = 3;
        this.radioFocusRange.TabStop = true;
        this.radioFocusRange.Text = "Block of &cells";
        this.radioFocusRange.UseVisualStyleBackColor = true;
        this.radioFocusRange.CheckedChanged += new EventHandler(this.FocusChanged);
        this.radioFocusRange.KeyDown += new KeyEventHandler(this.RadioKeyDown);
        this.radioFocusRange.PreviewKeyDown += new PreviewKeyDownEventHandler(this.RadioPreviewKeyDown);
        //
        // sepFocus
        //
        this.sepFocus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.sepFocus.Location = new System.Drawing.Point(147, 5);
        this.sepFocus.Margin = new Padding(1, 1, 4, 0);
        this.sepFocus.Name = "sepFocus";
        this.sepFocus.Padding = new Padding(0, 1, 0, 0);
        this.sepFocus.Size = new System.Drawing.Size(353, 19);
        this.sepFocus.TabIndex = 1;
        this.sepFocus.Text = "Focus area:";
        //
        // ScopeForm
        //
        this.AcceptButton = this.btnOk;
        this.AutoScaleDimensions = new SizeF(96F, 96F);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(508, 197);
        this.Controls.Add(this.pnlFocusRadios);
        this.Controls.Add(this.txtWorksheet);
        this.Controls.Add(this.txtAllBooks);
        this.Controls.Add(this.txtWorkbook);
        this.Controls.Add(this.txtRange);
        this.Controls.Add(this.pnlScopeRadios);
        this.Controls.Add(this.sepFocus);
        this.Controls.Add(this.sepScope);
        this.Controls.Add(this.btnOk);
        this.Controls.Add(this.btnCancel);
        this.Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ScopeForm";
        this.Padding = new Padding(3, 4, 3, 4);
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Calculation Flow Analysis";
        this.pnlScopeRadios.ResumeLayout(false);
        this.pnlScopeRadios.PerformLayout();
        ((ISupportInitialize)this.errMain).EndInit();
        this.pnlFocusRadios.ResumeLayout(false);
        this.pnlFocusRadios.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Holds the persisted dialog state: both choices and the form width.
    /// </summary>
    private class FormData
    {
        /// <summary>
        /// Matches the literal key used when loading and saving in this form.
        /// </summary>
        public const string Key = "FlowScopeForm2";
        public required JobType Scope { get; set; }
        public required JobType Focus { get; set; }
        public int Width { get; set; }
    }
}
