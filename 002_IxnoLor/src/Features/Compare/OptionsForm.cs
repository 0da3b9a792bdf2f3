/*
 * Edits the comparison options in a modal dialog. ShowForm takes its starting Options from an open
 * CompareForm's model or from saved settings, and it disables the panels that don't apply to the
 * job type. ApplyOptions then loads those values into the controls, and after OK, ReadOptions
 * builds a fresh Options from them. Options edited with any owner other than a CompareForm are
 * saved to the registry, while a CompareForm only gets the result returned. The event handlers
 * keep the enabled states consistent: the highlight checkbox gates the color pickers, the compare
 * mode gates the tolerance, compare-style and ignore-inputs controls, and an unparsable tolerance
 * disables OK.
 */
using Aga.Controls;
using Lormevia.Common;
using Lormevia.Controls;
using Lormevia.Controls.ColorPicker;
using IxnoLor.Properties;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace IxnoLor.Features.Compare
{
    internal partial class OptionsForm : Form
    {
        public const string FormulasTip = "Use this option to compare inputs and formulas.\r\nFormulas copied across and down are treated as a single block.";
        public const string ValuesTip = "Use this option to compare cell values (numbers or text), regardless of whether they are inputs or calculation results.";

        /// <summary>
        /// Set when the job type is not Range, so that CompareModeChanged never re-enables
        /// panelCompareStyle when the user switches to Formulas.
        /// </summary>
        private bool _compareStyleDisabled;

        public static Options ShowForm(IWin32Window owner = null)
        {
            using (var form = new OptionsForm())
            {
                Options options;
                JobType? type = null;

                // Inside a comparison the live model's options are edited, and only there does the
                // display-style panel stay enabled.
                if (owner is CompareForm compareForm)
                {
                    options = compareForm.Model.Options;
                    type = compareForm.Model.JobType;
                }
                else
                {
                    options = Options.GetSaved();
                    form.panelDisplayStyle.Enabled = false;

                    if (owner is SelectForm selectForm)
                        type = selectForm.JobType;
                }

                // With no known type, both panels keep their designer state; a non-Range type
                // disables compare style and enables alignment, while Range disables alignment.
                if (type.HasValue)
                {
                    if (type != JobType.Range)
                    {
                        form._compareStyleDisabled = true;
                        form.panelCompareStyle.Enabled = false;
                    }
                    form.panelAlignment.Enabled = type != JobType.Range;
                }

                // Must run after the flags above are set, because it calls CompareModeChanged,
                // which reads _compareStyleDisabled.
                form.ApplyOptions(options);
                form.ShowDialog(owner ?? App.Window);
                // Cancel or closing the dialog returns null and saves nothing.
                if (form.DialogResult != DialogResult.OK)
                    return null;

                var result = form.ReadOptions();
                if (!(owner is CompareForm))
                    result.SaveToRegistry();
                return result;
            }
        }

        private OptionsForm()
        {
            InitializeComponent();
            Icon = Resources.Lormevia;
            tipHighlight.SetToolTip(checkHighlightCells, "Disable this option if you do not want the differences to be highlighted with color on the sheet.\r\nThis will also preserve the Undo memory of Excel.");
            tipCompareFormulas.SetToolTip(radioFormulas, FormulasTip);
            tipCompareFormulas.SetToolTip(radioValues, ValuesTip);
            tipTolerance.SetToolTip(labelTolerance, "Tolerance for number comparison: two numbers will be considered the same if their difference does not exceed this value.");
            tipIgnoreInputs.SetToolTip(checkIgnoreInputs, "With this option, only cells with formulas will be compared, and any differences in data inputs and text labels will be ignored.\r\nApplicable only to formula comparison.");
            tipCompareA1.SetToolTip(radioCompareA1, "Only affects comparing blocks of cells.\nIn the A1 reference style, formulas with relative references copied down and across are different.");
            tipCompareR1C1.SetToolTip(radioCompareR1C1, "Only affects comparing blocks of cells.\nIn the R1C1 reference style, formulas with relative references copied down and across are the same.\nOn the other hand, the same formulas in A1 located in different cells are different.");
            tipDisplayA1.SetToolTip(radioDisplayA1, "Does not affect the comparison logic.\nThe formulas, identified as different, will be shown in the A1 reference style.");
            tipDisplayR1C1.SetToolTip(radioDisplayR1C1, "Does not affect the comparison logic.\nThe formulas, identified as different, will be shown in the R1C1 reference style.");

            tipCheckAlignment.SetToolTip(checkAlignment, "The rows and columns of the worksheets must be aligned for a meaningful comparison.\nWith this option, the tool will try to detect and show any alignment differences before the formula or value comparison is carried out.");
        }

        private void ApplyOptions(Options o)
        {
            checkHighlightCells.Checked = o.HighlightCells;
            // Both pickers subscribe to ColorSelected so that custom colors chosen in one carry
            // over to the other.
            cpLeft.ColorPicker.Setup(o.Highlight.Left, ColorTheme.ColorPickerPalettes, o.CustomColors);
            cpLeft.ColorPicker.ColorSelected += ColorSelected;
            cpRight.ColorPicker.Setup(o.Highlight.Right, ColorTheme.ColorPickerPalettes, o.CustomColors);
            cpRight.ColorPicker.ColorSelected += ColorSelected;

            radioFormulas.Checked = o.Mode == CompareMode.Formulas;
            radioValues.Checked = o.Mode == CompareMode.Values;

            // Tolerances below 1e-6 use "G" so they don't round away; for example, 1e-7 with
            // "0.######" would show "0" but with "G" shows "1E-07", while 0.00001 shows as
            // "0.00001".
            txtTolerance.Text = o.ValueTolerance.ToString(o.ValueTolerance < 1e-6 ? "G" : "0." + new string('#', 6), CultureInfo.CurrentCulture);

            radioCompareA1.Checked = o.ComparisonStyle == Excel.XlReferenceStyle.xlA1;
            radioCompareR1C1.Checked = o.ComparisonStyle == Excel.XlReferenceStyle.xlR1C1;

            radioDisplayA1.Checked = o.ReferenceStyle == Excel.XlReferenceStyle.xlA1;
            radioDisplayR1C1.Checked = o.ReferenceStyle == Excel.XlReferenceStyle.xlR1C1;

            checkIgnoreInputs.Checked = o.IgnoreInputs;

            checkAlignment.Checked = o.CheckAlignment;

            // Called directly because assigning Checked or Text to an unchanged value raises no
            // event, yet the dependent enabled states and the error icon must match the loaded
            // values.
            CheckHighlightCells_CheckedChanged(this, EventArgs.Empty);
            TxtTolerance_TextChanged(this, EventArgs.Empty);
            CompareModeChanged(this, EventArgs.Empty);
        }

        private Options ReadOptions()
        {
            // Tolerance falls back to a default-constructed Options' value when the text doesn't
            // parse to a non-negative number.
            return new Options
            {
                HighlightCells = checkHighlightCells.Checked,
                Highlight = new Sided<Color> { Left = cpLeft.ColorPicker.Color, Right = cpRight.ColorPicker.Color },
                Mode = radioFormulas.Checked ? CompareMode.Formulas : CompareMode.Values,
                ValueTolerance = ValueTolerance ?? new Options().ValueTolerance,
                ComparisonStyle = radioCompareA1.Checked ? Excel.XlReferenceStyle.xlA1 : Excel.XlReferenceStyle.xlR1C1,
                ReferenceStyle = radioDisplayA1.Checked ? Excel.XlReferenceStyle.xlA1 : Excel.XlReferenceStyle.xlR1C1,
                IgnoreInputs = checkIgnoreInputs.Checked,

                CheckAlignment = checkAlignment.Checked,
            };
        }

        /// <summary>
        /// Parses with the current culture and float styles; negative or unparsable text yields
        /// null, so "-1" gives null and "1e-3" gives 0.001.
        /// </summary>
        private double? ValueTolerance => double.TryParse(txtTolerance.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) && value >= 0 ? value : (double?)null;

        private void ColorSelected(object sender, ColorSelectedArg e)
        {
            // Copies the raising picker's custom colors into the pickers of cpLeft and cpRight so
            // both offer the same custom palette.
            var colors = (sender as ColorPicker).CustomColors;
            foreach (var picker in new[] { cpLeft, cpRight })
                if (picker != sender)
                    picker.ColorPicker.CustomColors = colors;
        }

        private void CheckHighlightCells_CheckedChanged(object sender, EventArgs e)
        {
            panelColors.Enabled = checkHighlightCells.Checked;
        }

        private void TxtTolerance_TextChanged(object sender, EventArgs e)
        {
            // A null message clears the icon; while the text is invalid the icon stays at the
            // box's left and OK is disabled, so the dialog can't be accepted with a bad tolerance.
            errMain.SetIconAlignment(txtTolerance, ErrorIconAlignment.MiddleLeft);
            var ok = ValueTolerance != null;
            errMain.SetError(txtTolerance, ok ? null : "Invalid number");
            btnOK.Enabled = ok;
        }

        /// <summary>
        /// Tolerance only matters when comparing values, while reference style and ignoring inputs
        /// only matter for formulas.
        /// </summary>
        private void CompareModeChanged(object sender, EventArgs e)
        {
            labelTolerance.Enabled = radioValues.Checked;
            txtTolerance.Enabled = radioValues.Checked;
            panelCompareStyle.Enabled = radioFormulas.Checked && !_compareStyleDisabled;
            checkIgnoreInputs.Enabled = radioFormulas.Checked;
        }
    }
}
