/*
 * Shows a modal dialog for editing comparison options and returns the edited `Options`, or null if
 * the user cancels. `ShowForm` gets the starting options in one of two ways: when opened from a
 * `CompareForm`, it uses that model's options and job type; otherwise it loads saved settings and
 * locks the display-style panel. It then configures panels for the job type and pushes the values
 * into the controls through `ApplyOptions`. After OK, `GetOptions` builds a fresh `Options` from
 * the controls, and the result is saved to settings only when the owner is not a `CompareForm`.
 * The event handlers validate the tolerance text, which gates the OK button, and enable or disable
 * controls to follow the chosen compare mode.
 */
#nullable disable
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using Lormevia.Controls.ColorPicker;
using IxnoLor.Features.Formulas;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Comparison;

internal class OptionsForm : Form
{
    public const string FormulasTip = "Use this option to compare inputs and formulas.\r\nFormulas copied across and down are treated as a single block.";
    public const string ValuesTip = "Use this option to compare cell values (numbers or text), regardless of whether they are inputs or calculation results.";

    /// <summary>
    /// Set when the job type is not `Range`. `CompareModeChanged` checks it so that switching back
    /// to Formulas does not re-enable the compare-style panel.
    /// </summary>
    private bool _compareStyleDisabled;
    private IContainer components;
    private Button btnCancel;
    private Button btnOK;
    private CheckBox checkHighlightCells;
    private Panel panelColors;
    private CustomToolStrip tsRight;
    private ColorPickerButton cpRight;
    private CustomToolStrip tsLeft;
    private ColorPickerButton cpLeft;
    private Label label6;
    private Label label5;
    private LineSeparator sepAdvanced;
    private LineSeparator lineSeparator2;
    private Label labelTolerance;
    private RadioButton radioValues;
    private RadioButton radioFormulas;
    private TextBox txtTolerance;
    private ErrorProvider errMain;
    private ToolTip tipHighlight;
    private ToolTip tipTolerance;
    private ToolTip tipCompareFormulas;
    private ToolTip tipCompareValues;
    private Panel panelCompareMode;
    private LineSeparator lineSeparator1;
    private CheckBox checkIgnoreInputs;
    private ToolTip tipIgnoreInputs;
    private Panel panelCompareStyle;
    private Label label1;
    private RadioButton radioCompareR1C1;
    private RadioButton radioCompareA1;
    private Panel panelDisplayStyle;
    private Label label2;
    private RadioButton radioDisplayR1C1;
    private RadioButton radioDisplayA1;
    private ToolTip tipCompareA1;
    private ToolTip tipCompareR1C1;
    private ToolTip tipDisplayA1;
    private ToolTip tipDisplayR1C1;
    private CheckBox checkAlignment;
    private ToolTip tipCheckAlignment;
    private Panel panelAlignment;
    private LineSeparator lineSeparator3;
    private CheckBox checkCopyFormats;
    private ToolTip tipCopyFormats;

    /// <summary>
    /// Returns null when the dialog is closed with anything but OK. For a `Range` job, the
    /// alignment checkbox is shown unchecked, but the returned options keep the incoming
    /// `CheckAlignment` value.
    /// </summary>
    public static Options ShowForm(IWin32Window owner = null)
    {
        using OptionsForm form = new OptionsForm();
        Options options;
        JobType? jobType = null;
        if (owner is CompareForm compareForm)
        {
            options = compareForm.Model.Options;
            jobType = compareForm.Model.JobType;
        }
        else
        {
            // Falls back to a new `Options` when nothing is stored under the settings key.
            options = App.Settings.Load<Options>(Options.SettingsKey, null) ?? new Options();
            form.panelDisplayStyle.Enabled = false;
            if (owner is SelectForm selectForm)
                jobType = selectForm.JobType;
        }
        // With no known job type, every panel keeps its designer-enabled state.
        if (jobType.HasValue)
        {
            if (jobType != JobType.Range)
            {
                form._compareStyleDisabled = true;
                form.panelCompareStyle.Enabled = false;
            }
            form.panelAlignment.Enabled = jobType != JobType.Range;
        }
        // Runs before the `Range` override below, because `ApplyOptions` would otherwise set the
        // alignment checkbox from the options.
        form.ApplyOptions(options);
        if (jobType == JobType.Range)
            form.checkAlignment.Checked = false;
        form.ShowDialog(owner ?? App.Window);
        if (form.DialogResult != DialogResult.OK)
            return null;
        Options result = form.GetOptions();
        // Restores the stored alignment flag so the forced unchecked display for `Range` jobs is
        // not written back.
        if (jobType == JobType.Range)
            result.CheckAlignment = options.CheckAlignment;
        // Options coming from a `CompareForm` are returned to it without being persisted.
        if (!(owner is CompareForm))
            App.Settings.Save(result, Options.SettingsKey);
        return result;
    }

    private OptionsForm()
    {
        this.InitializeComponent();
        this.Icon = App.Icon;
        this.tipHighlight.SetToolTip(this.checkHighlightCells, "Disable this option if you do not want the differences to be highlighted with color on the sheet.\r\nThis will also preserve the Undo memory of Excel.");
        this.tipCompareFormulas.SetToolTip(this.radioFormulas, FormulasTip);
        this.tipCompareFormulas.SetToolTip(this.radioValues, ValuesTip);
        this.tipTolerance.SetToolTip(this.labelTolerance, "Tolerance for number comparison: two numbers will be considered the same if their difference does not exceed this value.");
        this.tipIgnoreInputs.SetToolTip(this.checkIgnoreInputs, "With this option, only cells with formulas will be compared, and any differences in data inputs and text labels will be ignored.\r\nApplicable only to formula comparison.");
        this.tipCopyFormats.SetToolTip(this.checkCopyFormats, "Whether to copy cell formatting when differences are removed with the Copy button. This may be slow.");
        this.tipCompareA1.SetToolTip(this.radioCompareA1, "Only affects comparing blocks of cells.\nIn the A1 reference style, formulas with relative references copied down and across are different.");
        this.tipCompareR1C1.SetToolTip(this.radioCompareR1C1, "Only affects comparing blocks of cells.\nIn the R1C1 reference style, formulas with relative references copied down and across are the same.\nOn the other hand, the same formulas in A1 located in different cells are different.");
        this.tipDisplayA1.SetToolTip(this.radioDisplayA1, "Does not affect the comparison logic.\nThe formulas, identified as different, will be shown in the A1 reference style.");
        this.tipDisplayR1C1.SetToolTip(this.radioDisplayR1C1, "Does not affect the comparison logic.\nThe formulas, identified as different, will be shown in the R1C1 reference style.");
        this.tipCheckAlignment.SetToolTip(this.checkAlignment, "The rows and columns of the worksheets must be aligned for a meaningful comparison.\nWith this option, the tool will try to detect and show any misalignment before the comparison is carried out.");
    }

    /// <summary>
    /// Pushes every option into its control and then calls the three handlers directly. Setting
    /// `Checked` or `Text` only raises change events when the value actually differs from the
    /// designer default. For example, unchecking the highlight box when it is already unchecked
    /// raises nothing, so `panelColors` would stay enabled without the explicit call. The
    /// `ColorSelected` handlers are attached here, so each call adds another subscription.
    /// </summary>
    private void ApplyOptions(Options o)
    {
        this.checkHighlightCells.Checked = o.HighlightCells;
        this.cpLeft.ColorPicker.Setup(o.Highlight.Left, ColorTheme.ColorPickerPalettes, o.CustomColors, ColorPickerMode.Colors);
        this.cpLeft.ColorPicker.ColorSelected += this.ColorPicker_ColorSelected;
        this.cpRight.ColorPicker.Setup(o.Highlight.Right, ColorTheme.ColorPickerPalettes, o.CustomColors, ColorPickerMode.Colors);
        this.cpRight.ColorPicker.ColorSelected += this.ColorPicker_ColorSelected;
        this.radioFormulas.Checked = o.Mode == CompareMode.Formulas;
        this.radioValues.Checked = o.Mode == CompareMode.Values;
        // Values below 0.000001 use "G", so 1E-07 shows as "1E-07" rather than rounding to "0".
        // Others use "0.######", so 0.00001 shows as "0.00001" and 0.5 as "0.5".
        this.txtTolerance.Text = o.ValueTolerance.ToString(o.ValueTolerance < 0.000001 ? "G" : "0." + new String('#', 6), CultureInfo.CurrentCulture);
        this.radioCompareA1.Checked = o.ComparisonStyle == Excel.XlReferenceStyle.xlA1;
        this.radioCompareR1C1.Checked = o.ComparisonStyle == Excel.XlReferenceStyle.xlR1C1;
        this.radioDisplayA1.Checked = o.FormulaStyle.IsA1;
        this.radioDisplayR1C1.Checked = o.FormulaStyle.IsR1C1;
        this.checkIgnoreInputs.Checked = o.IgnoreInputs;
        this.checkAlignment.Checked = o.CheckAlignment;
        this.checkCopyFormats.Checked = o.CopyFormats;
        this.CheckHighlightCells_CheckedChanged(this, EventArgs.Empty);
        this.TxtTolerance_TextChanged(this, EventArgs.Empty);
        this.CompareModeChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds a new `Options` purely from control state. Any property not set here keeps the
    /// default of a new `Options` instance.
    /// </summary>
    private Options GetOptions()
    {
        Options result = new Options()
        {
            HighlightCells = this.checkHighlightCells.Checked,
            Highlight = new Sided<Color>()
            {
                Left = this.cpLeft.ColorPicker.Color,
                Right = this.cpRight.ColorPicker.Color
            },
            Mode = this.radioFormulas.Checked ? CompareMode.Formulas : CompareMode.Values
        };
        // If the text does not parse to a non-negative number, the default tolerance of a new
        // `Options` is kept instead.
        result.ValueTolerance = this.ValueTolerance ?? result.ValueTolerance;
        result.ComparisonStyle = this.radioCompareA1.Checked ? Excel.XlReferenceStyle.xlA1 : Excel.XlReferenceStyle.xlR1C1;
        // The local-formulas flag is taken from `ExplorerOptions`, not from any control on this
        // form.
        result.FormulaStyle = new FormulaStyle(this.radioDisplayA1.Checked ? Excel.XlReferenceStyle.xlA1 : Excel.XlReferenceStyle.xlR1C1, ExplorerOptions.ShowLocalFormulas);
        result.IgnoreInputs = this.checkIgnoreInputs.Checked;
        result.CheckAlignment = this.checkAlignment.Checked;
        result.CopyFormats = this.checkCopyFormats.Checked;
        return result;
    }

    /// <summary>
    /// Parses with the current culture, so "0,001" is valid where the comma is the decimal
    /// separator. `NumberStyles.Float` accepts exponents such as "1e-7" but not thousands
    /// separators. Negative or unparsable text yields null.
    /// </summary>
    private double? ValueTolerance
    {
        get
        {
            double result;
            return double.TryParse(this.txtTolerance.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out result) && result >= 0.0 ? result : null;
        }
    }

    /// <summary>
    /// Keeps the custom colour list shared between both pickers.
    /// </summary>
    private void ColorPicker_ColorSelected(object sender, ColorSelectedArg e)
    {
        // Takes the custom colour list of the picker that raised the event, so the other picker
        // can be given the same list.
        Color[] customColors = ((ColorPicker) sender).CustomColors;
        foreach (ColorPickerButton colorPickerButton in new ColorPickerButton[2]
        {
            this.cpLeft,
            this.cpRight
        })
        {
            if ((object) colorPickerButton != sender)
                colorPickerButton.ColorPicker.CustomColors = customColors;
        }
    }

    /// <summary>
    /// The colour pickers are usable only while highlighting is on.
    /// </summary>
    private void CheckHighlightCells_CheckedChanged(object sender, EventArgs e)
    {
        this.panelColors.Enabled = this.checkHighlightCells.Checked;
    }

    /// <summary>
    /// Puts the error icon left of the box and disables OK while the tolerance is invalid. This is
    /// how an invalid tolerance is kept from being accepted through the button.
    /// </summary>
    private void TxtTolerance_TextChanged(object sender, EventArgs e)
    {
        this.errMain.SetIconAlignment(this.txtTolerance, ErrorIconAlignment.MiddleLeft);
        bool isValid = this.ValueTolerance.HasValue;
        this.errMain.SetError(this.txtTolerance, isValid ? null : "Invalid number");
        this.btnOK.Enabled = isValid;
    }

    /// <summary>
    /// Wired only to `radioValues.CheckedChanged`. Because both mode radios share a panel,
    /// `radioValues` flips on every mode change, so one subscription covers both. Tolerance applies
    /// only to value comparison; the reference-style, ignore-inputs and copy-formats options apply
    /// only to formula comparison.
    /// </summary>
    private void CompareModeChanged(object sender, EventArgs e)
    {
        this.labelTolerance.Enabled = this.radioValues.Checked;
        this.txtTolerance.Enabled = this.radioValues.Checked;
        this.panelCompareStyle.Enabled = this.radioFormulas.Checked && !this._compareStyleDisabled;
        this.checkIgnoreInputs.Enabled = this.radioFormulas.Checked;
        this.checkCopyFormats.Enabled = this.radioFormulas.Checked;
    }

    /// <summary>
    /// Disposes the container that owns the error provider and tooltips created in
    /// `InitializeComponent`.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. Its defaults (R1C1 comparison, A1 display, tolerance "0.00001") are
    /// overwritten by `ApplyOptions` before the dialog is shown.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = (IContainer) new Container();
        ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof (OptionsForm));
        this.btnCancel = new Button();
        this.btnOK = new Button();
        this.panelColors = new Panel();
        this.tsLeft = new CustomToolStrip();
        this.cpLeft = new ColorPickerButton();
        this.label6 = new Label();
        this.tsRight = new CustomToolStrip();
        this.cpRight = new ColorPickerButton();
        this.label5 = new Label();
        this.checkHighlightCells = new CheckBox();
        this.lineSeparator2 = new LineSeparator();
        this.sepAdvanced = new LineSeparator();
        this.txtTolerance = new TextBox();
        this.labelTolerance = new Label();
        this.radioValues = new RadioButton();
        this.radioFormulas = new RadioButton();
        this.errMain = new ErrorProvider(this.components);
        this.tipHighlight = new ToolTip(this.components);
        this.tipTolerance = new ToolTip(this.components);
        this.tipCompareFormulas = new ToolTip(this.components);
        this.tipCompareValues = new ToolTip(this.components);
        this.lineSeparator1 = new LineSeparator();
        this.panelCompareMode = new Panel();
        this.checkIgnoreInputs = new CheckBox();
        this.tipIgnoreInputs = new ToolTip(this.components);
        this.radioCompareA1 = new RadioButton();
        this.radioCompareR1C1 = new RadioButton();
        this.panelCompareStyle = new Panel();
        this.label1 = new Label();
        this.panelDisplayStyle = new Panel();
        this.label2 = new Label();
        this.radioDisplayR1C1 = new RadioButton();
        this.radioDisplayA1 = new RadioButton();
        this.tipCompareA1 = new ToolTip(this.components);
        this.tipCompareR1C1 = new ToolTip(this.components);
        this.tipDisplayA1 = new ToolTip(this.components);
        this.tipDisplayR1C1 = new ToolTip(this.components);
        this.checkAlignment = new CheckBox();
        this.tipCheckAlignment = new ToolTip(this.components);
        this.lineSeparator3 = new LineSeparator();
        this.panelAlignment = new Panel();
        this.checkCopyFormats = new CheckBox();
        this.tipCopyFormats = new ToolTip(this.components);
        this.panelColors.SuspendLayout();
        this.tsLeft.SuspendLayout();
        this.tsRight.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.errMain).BeginInit();
        this.panelCompareMode.SuspendLayout();
        this.panelCompareStyle.SuspendLayout();
        this.panelDisplayStyle.SuspendLayout();
        this.panelAlignment.SuspendLayout();
        this.SuspendLayout();
        this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnCancel.DialogResult = DialogResult.Cancel;
        this.btnCancel.Location = new Point(182, 331);
        this.btnCancel.Margin = new Padding(5, 9, 3, 3);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new Size(76, 24);
        this.btnCancel.TabIndex = 13;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        this.btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnOK.DialogResult = DialogResult.OK;
        this.btnOK.Location = new Point(98, 331);
        this.btnOK.Margin = new Padding(5, 9, 3, 3);
        this.btnOK.Name = "btnOK";
        this.btnOK.Size = new Size(76, 24);
        this.btnOK.TabIndex = 12;
        this.btnOK.Text = "OK";
        this.btnOK.UseVisualStyleBackColor = true;
        this.panelColors.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.panelColors.Controls.Add((Control) this.tsLeft);
        this.panelColors.Controls.Add((Control) this.label6);
        this.panelColors.Controls.Add((Control) this.tsRight);
        this.panelColors.Controls.Add((Control) this.label5);
        this.panelColors.Location = new Point(8, 103);
        this.panelColors.Margin = new Padding(3, 3, 3, 0);
        this.panelColors.Name = "panelColors";
        this.panelColors.Padding = new Padding(3, 0, 0, 0);
        this.panelColors.Size = new Size(253, 25);
        this.panelColors.TabIndex = 3;
        this.tsLeft.BackColor = SystemColors.Control;
        this.tsLeft.Dock = DockStyle.None;
        this.tsLeft.GripMargin = new Padding(0);
        this.tsLeft.ImageScalingSize = new Size(32, 16);
        this.tsLeft.Items.AddRange(new ToolStripItem[1]
        {
            (ToolStripItem) this.cpLeft
        });
        this.tsLeft.LayoutStyle = ToolStripLayoutStyle.Flow;
        this.tsLeft.Location = new Point(67, 0);
        this.tsLeft.Margin = new Padding(6, 0, 0, 0);
        this.tsLeft.Name = "tsLeft";
        this.tsLeft.Size = new Size(48, 23);
        this.tsLeft.TabIndex = 1;
        this.tsLeft.TabStop = true;
        this.tsLeft.Text = "toolStrip1";
        this.cpLeft.BackColor = SystemColors.Control;
        this.cpLeft.BackgroundImageLayout = ImageLayout.None;
        this.cpLeft.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.cpLeft.Image = (Image) componentResourceManager.GetObject("cpLeft.Image");
        this.cpLeft.ImageAlign = ContentAlignment.MiddleLeft;
        this.cpLeft.ImageTransparentColor = Color.Magenta;
        this.cpLeft.Name = "cpLeft";
        this.cpLeft.Padding = new Padding(0, 0, 2, 0);
        this.cpLeft.Size = new Size(47, 20);
        this.label6.AutoSize = true;
        this.label6.Location = new Point(125, 2);
        this.label6.Margin = new Padding(9, 3, 3, 9);
        this.label6.Name = "label6";
        this.label6.Size = new Size(62, 15);
        this.label6.TabIndex = 2;
        this.label6.Text = "&Right side:";
        this.tsRight.BackColor = SystemColors.Control;
        this.tsRight.Dock = DockStyle.None;
        this.tsRight.GripMargin = new Padding(0);
        this.tsRight.ImageScalingSize = new Size(32, 16);
        this.tsRight.Items.AddRange(new ToolStripItem[1]
        {
            (ToolStripItem) this.cpRight
        });
        this.tsRight.LayoutStyle = ToolStripLayoutStyle.Flow;
        this.tsRight.Location = new Point(194, 0);
        this.tsRight.Margin = new Padding(6, 0, 0, 0);
        this.tsRight.Name = "tsRight";
        this.tsRight.Size = new Size(48, 23);
        this.tsRight.TabIndex = 3;
        this.tsRight.TabStop = true;
        this.tsRight.Text = "toolStrip2";
        this.cpRight.BackColor = SystemColors.Control;
        this.cpRight.BackgroundImageLayout = ImageLayout.None;
        this.cpRight.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.cpRight.Image = (Image) componentResourceManager.GetObject("cpRight.Image");
        this.cpRight.ImageAlign = ContentAlignment.MiddleLeft;
        this.cpRight.ImageTransparentColor = Color.Magenta;
        this.cpRight.Name = "cpRight";
        this.cpRight.Padding = new Padding(0, 0, 2, 0);
        this.cpRight.Size = new Size(47, 20);
        this.label5.AutoSize = true;
        this.label5.Location = new Point(6, 2);
        this.label5.Margin = new Padding(3, 3, 3, 9);
        this.label5.Name = "label5";
        this.label5.Size = new Size(54, 15);
        this.label5.TabIndex = 0;
        this.label5.Text = "&Left side:";
        this.checkHighlightCells.Location = new Point(17, 81);
        this.checkHighlightCells.Margin = new Padding(14, 3, 3, 6);
        this.checkHighlightCells.Name = "checkHighlightCells";
        this.checkHighlightCells.Size = new Size(156, 19);
        this.checkHighlightCells.TabIndex = 2;
        this.checkHighlightCells.Text = "&Highlight cells on sheet";
        this.checkHighlightCells.UseVisualStyleBackColor = true;
        this.checkHighlightCells.CheckedChanged += new EventHandler(this.CheckHighlightCells_CheckedChanged);
        this.lineSeparator2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lineSeparator2.Location = new Point(6, 57);
        this.lineSeparator2.Margin = new Padding(3, 1, 4, 2);
        this.lineSeparator2.Name = "lineSeparator2";
        this.lineSeparator2.Padding = new Padding(0, 1, 0, 0);
        this.lineSeparator2.Size = new Size(251, 19);
        this.lineSeparator2.TabIndex = 1;
        this.lineSeparator2.Text = "Highlighting";
        this.sepAdvanced.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.sepAdvanced.Location = new Point(6, 179);
        this.sepAdvanced.Margin = new Padding(3, 1, 4, 2);
        this.sepAdvanced.Name = "sepAdvanced";
        this.sepAdvanced.Padding = new Padding(0, 1, 0, 0);
        this.sepAdvanced.Size = new Size(251, 19);
        this.sepAdvanced.TabIndex = 5;
        this.sepAdvanced.Text = "Advanced";
        this.txtTolerance.Location = new Point(191, 296);
        this.txtTolerance.Margin = new Padding(3, 3, 5, 3);
        this.txtTolerance.Name = "txtTolerance";
        this.txtTolerance.Size = new Size(65, 23);
        this.txtTolerance.TabIndex = 11;
        this.txtTolerance.Text = "0.00001";
        this.txtTolerance.TextChanged += new EventHandler(this.TxtTolerance_TextChanged);
        this.labelTolerance.AutoSize = true;
        this.labelTolerance.Location = new Point(14, 299);
        this.labelTolerance.Margin = new Padding(9, 3, 3, 3);
        this.labelTolerance.Name = "labelTolerance";
        this.labelTolerance.Size = new Size(170, 15);
        this.labelTolerance.TabIndex = 10;
        this.labelTolerance.Text = "&Tolerance for value differences:";
        this.radioValues.AutoSize = true;
        this.radioValues.Location = new Point(95, 23);
        this.radioValues.Margin = new Padding(3, 1, 3, 6);
        this.radioValues.Name = "radioValues";
        this.radioValues.Size = new Size(58, 19);
        this.radioValues.TabIndex = 1;
        this.radioValues.TabStop = true;
        this.radioValues.Text = "&Values";
        this.radioValues.UseVisualStyleBackColor = true;
        this.radioValues.CheckedChanged += new EventHandler(this.CompareModeChanged);
        this.radioFormulas.AutoSize = true;
        this.radioFormulas.Location = new Point(14, 23);
        this.radioFormulas.Margin = new Padding(14, 1, 3, 6);
        this.radioFormulas.Name = "radioFormulas";
        this.radioFormulas.Size = new Size(74, 19);
        this.radioFormulas.TabIndex = 0;
        this.radioFormulas.TabStop = true;
        this.radioFormulas.Text = "&Formulas";
        this.radioFormulas.UseVisualStyleBackColor = true;
        this.errMain.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        this.errMain.ContainerControl = (ContainerControl) this;
        this.tipHighlight.AutoPopDelay = 9999;
        this.tipHighlight.InitialDelay = 500;
        this.tipHighlight.ReshowDelay = 100;
        this.tipTolerance.AutoPopDelay = 9999;
        this.tipTolerance.InitialDelay = 500;
        this.tipTolerance.ReshowDelay = 100;
        this.tipCompareFormulas.AutoPopDelay = 9999;
        this.tipCompareFormulas.InitialDelay = 500;
        this.tipCompareFormulas.ReshowDelay = 100;
        this.tipCompareValues.AutoPopDelay = 9999;
        this.tipCompareValues.InitialDelay = 500;
        this.tipCompareValues.ReshowDelay = 100;
        this.lineSeparator1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lineSeparator1.Location = new Point(3, 1);
        this.lineSeparator1.Margin = new Padding(3, 4, 4, 2);
        this.lineSeparator1.Name = "lineSeparator1";
        this.lineSeparator1.Padding = new Padding(0, 1, 0, 0);
        this.lineSeparator1.Size = new Size(251, 19);
        this.lineSeparator1.TabIndex = 5;
        this.lineSeparator1.Text = "Compare";
        this.panelCompareMode.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.panelCompareMode.Controls.Add((Control) this.lineSeparator1);
        this.panelCompareMode.Controls.Add((Control) this.radioFormulas);
        this.panelCompareMode.Controls.Add((Control) this.radioValues);
        this.panelCompareMode.Location = new Point(3, 7);
        this.panelCompareMode.Margin = new Padding(0);
        this.panelCompareMode.Name = "panelCompareMode";
        this.panelCompareMode.Size = new Size(258, 45);
        this.panelCompareMode.TabIndex = 0;
        this.checkIgnoreInputs.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.checkIgnoreInputs.Location = new Point(17, 251);
        this.checkIgnoreInputs.Margin = new Padding(14, 3, 3, 3);
        this.checkIgnoreInputs.Name = "checkIgnoreInputs";
        this.checkIgnoreInputs.Size = new Size(242, 19);
        this.checkIgnoreInputs.TabIndex = 8;
        this.checkIgnoreInputs.Text = "&Ignore differences in inputs and labels";
        this.checkIgnoreInputs.UseVisualStyleBackColor = true;
        this.tipIgnoreInputs.AutoPopDelay = 9999;
        this.tipIgnoreInputs.InitialDelay = 500;
        this.tipIgnoreInputs.ReshowDelay = 100;
        this.radioCompareA1.AutoSize = true;
        this.radioCompareA1.Location = new Point(141, 0);
        this.radioCompareA1.Name = "radioCompareA1";
        this.radioCompareA1.Size = new Size(39, 19);
        this.radioCompareA1.TabIndex = 1;
        this.radioCompareA1.Text = "A1";
        this.radioCompareA1.UseVisualStyleBackColor = true;
        this.radioCompareR1C1.AutoSize = true;
        this.radioCompareR1C1.Checked = true;
        this.radioCompareR1C1.Location = new Point(186, 0);
        this.radioCompareR1C1.Margin = new Padding(3, 0, 3, 3);
        this.radioCompareR1C1.Name = "radioCompareR1C1";
        this.radioCompareR1C1.Size = new Size(52, 19);
        this.radioCompareR1C1.TabIndex = 2;
        this.radioCompareR1C1.TabStop = true;
        this.radioCompareR1C1.Text = "R1C1";
        this.radioCompareR1C1.UseVisualStyleBackColor = true;
        this.panelCompareStyle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.panelCompareStyle.Controls.Add((Control) this.label1);
        this.panelCompareStyle.Controls.Add((Control) this.radioCompareR1C1);
        this.panelCompareStyle.Controls.Add((Control) this.radioCompareA1);
        this.panelCompareStyle.Location = new Point(8, 201);
        this.panelCompareStyle.Margin = new Padding(3, 1, 3, 3);
        this.panelCompareStyle.Name = "panelCompareStyle";
        this.panelCompareStyle.Size = new Size(253, 22);
        this.panelCompareStyle.TabIndex = 6;
        this.label1.AutoSize = true;
        this.label1.Location = new Point(7, 2);
        this.label1.Name = "label1";
        this.label1.Size = new Size(122, 15);
        this.label1.TabIndex = 0;
        this.label1.Text = "&Compare formulas in:";
        this.panelDisplayStyle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.panelDisplayStyle.Controls.Add((Control) this.label2);
        this.panelDisplayStyle.Controls.Add((Control) this.radioDisplayR1C1);
        this.panelDisplayStyle.Controls.Add((Control) this.radioDisplayA1);
        this.panelDisplayStyle.Location = new Point(8, 225);
        this.panelDisplayStyle.Name = "panelDisplayStyle";
        this.panelDisplayStyle.Size = new Size(253, 22);
        this.panelDisplayStyle.TabIndex = 7;
        this.label2.AutoSize = true;
        this.label2.Location = new Point(7, 2);
        this.label2.Name = "label2";
        this.label2.Size = new Size(111, 15);
        this.label2.TabIndex = 0;
        this.label2.Text = "&Display formulas in:";
        this.radioDisplayR1C1.AutoSize = true;
        this.radioDisplayR1C1.Location = new Point(186, 0);
        this.radioDisplayR1C1.Margin = new Padding(3, 0, 3, 3);
        this.radioDisplayR1C1.Name = "radioDisplayR1C1";
        this.radioDisplayR1C1.Size = new Size(52, 19);
        this.radioDisplayR1C1.TabIndex = 2;
        this.radioDisplayR1C1.Text = "R1C1";
        this.radioDisplayR1C1.UseVisualStyleBackColor = true;
        this.radioDisplayA1.AutoSize = true;
        this.radioDisplayA1.Checked = true;
        this.radioDisplayA1.Location = new Point(141, 0);
        this.radioDisplayA1.Name = "radioDisplayA1";
        this.radioDisplayA1.Size = new Size(39, 19);
        this.radioDisplayA1.TabIndex = 1;
        this.radioDisplayA1.TabStop = true;
        this.radioDisplayA1.Text = "A1";
        this.radioDisplayA1.UseVisualStyleBackColor = true;
        this.tipCompareA1.AutoPopDelay = 9999;
        this.tipCompareA1.InitialDelay = 500;
        this.tipCompareA1.ReshowDelay = 100;
        this.tipCompareR1C1.AutoPopDelay = 9999;
        this.tipCompareR1C1.InitialDelay = 500;
        this.tipCompareR1C1.ReshowDelay = 100;
        this.tipDisplayA1.AutoPopDelay = 9999;
        this.tipDisplayA1.InitialDelay = 500;
        this.tipDisplayA1.ReshowDelay = 100;
        this.tipDisplayR1C1.AutoPopDelay = 9999;
        this.tipDisplayR1C1.InitialDelay = 500;
        this.tipDisplayR1C1.ReshowDelay = 100;
        this.checkAlignment.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.checkAlignment.Location = new Point(14, 25);
        this.checkAlignment.Margin = new Padding(14, 3, 3, 3);
        this.checkAlignment.Name = "checkAlignment";
        this.checkAlignment.Size = new Size(243, 19);
        this.checkAlignment.TabIndex = 0;
        this.checkAlignment.Text = "Check worksheet &alignment";
        this.checkAlignment.UseVisualStyleBackColor = true;
        this.tipCheckAlignment.AutoPopDelay = 9999;
        this.tipCheckAlignment.InitialDelay = 500;
        this.tipCheckAlignment.ReshowDelay = 100;
        this.lineSeparator3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lineSeparator3.Location = new Point(3, 1);
        this.lineSeparator3.Margin = new Padding(1, 1, 4, 2);
        this.lineSeparator3.Name = "lineSeparator3";
        this.lineSeparator3.Padding = new Padding(0, 1, 0, 0);
        this.lineSeparator3.Size = new Size(251, 19);
        this.lineSeparator3.TabIndex = 4;
        this.lineSeparator3.Text = "Alignment";
        this.panelAlignment.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.panelAlignment.Controls.Add((Control) this.lineSeparator3);
        this.panelAlignment.Controls.Add((Control) this.checkAlignment);
        this.panelAlignment.Location = new Point(3, 129);
        this.panelAlignment.Margin = new Padding(0);
        this.panelAlignment.Name = "panelAlignment";
        this.panelAlignment.Size = new Size(258, 47);
        this.panelAlignment.TabIndex = 4;
        this.checkCopyFormats.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.checkCopyFormats.Location = new Point(17, 275);
        this.checkCopyFormats.Margin = new Padding(14, 3, 3, 3);
        this.checkCopyFormats.Name = "checkCopyFormats";
        this.checkCopyFormats.Size = new Size(242, 19);
        this.checkCopyFormats.TabIndex = 9;
        this.checkCopyFormats.Text = "Copy data with cell f&ormatting";
        this.checkCopyFormats.UseVisualStyleBackColor = true;
        this.tipCopyFormats.AutoPopDelay = 9999;
        this.tipCopyFormats.InitialDelay = 500;
        this.tipCopyFormats.ReshowDelay = 100;
        this.AcceptButton = (IButtonControl) this.btnOK;
        this.AutoScaleDimensions = new SizeF(96f, 96f);
        this.AutoScaleMode = AutoScaleMode.Dpi;
        this.CancelButton = (IButtonControl) this.btnCancel;
        this.ClientSize = new Size(264, 363);
        this.Controls.Add((Control) this.panelAlignment);
        this.Controls.Add((Control) this.panelDisplayStyle);
        this.Controls.Add((Control) this.panelCompareStyle);
        this.Controls.Add((Control) this.checkCopyFormats);
        this.Controls.Add((Control) this.checkIgnoreInputs);
        this.Controls.Add((Control) this.labelTolerance);
        this.Controls.Add((Control) this.txtTolerance);
        this.Controls.Add((Control) this.panelCompareMode);
        this.Controls.Add((Control) this.panelColors);
        this.Controls.Add((Control) this.lineSeparator2);
        this.Controls.Add((Control) this.sepAdvanced);
        this.Controls.Add((Control) this.checkHighlightCells);
        this.Controls.Add((Control) this.btnCancel);
        this.Controls.Add((Control) this.btnOK);
        this.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = nameof (OptionsForm);
        this.Padding = new Padding(3, 4, 3, 4);
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Comparison Options";
        this.panelColors.ResumeLayout(false);
        this.panelColors.PerformLayout();
        this.tsLeft.ResumeLayout(false);
        this.tsLeft.PerformLayout();
        this.tsRight.ResumeLayout(false);
        this.tsRight.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.errMain).EndInit();
        this.panelCompareMode.ResumeLayout(false);
        this.panelCompareMode.PerformLayout();
        this.panelCompareStyle.ResumeLayout(false);
        this.panelCompareStyle.PerformLayout();
        this.panelDisplayStyle.ResumeLayout(false);
        this.panelDisplayStyle.PerformLayout();
        this.panelAlignment.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
