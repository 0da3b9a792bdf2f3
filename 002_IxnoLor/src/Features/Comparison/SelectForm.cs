namespace IxnoLor.Features.Comparison
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Lormevia.Common;
    using App = IxnoLor.App;
    using Lormevia.Controls;
    using IxnoLor.Features.Formulas;
    using Excel = Microsoft.Office.Interop.Excel;

    internal partial class SelectForm : Form
    {
        /// <summary>
        /// Settings persisted under Key: the constructor loads them and OK_Click saves them, so the
        /// chosen job type and the form width carry over to the next time the form opens.
        /// </summary>
        private class FormData
        {
            public const string Key = "CompareSelectParams";
            public required JobType JobType { get; set; }

            /// <summary>
            /// Remembered form width; a stored value below the minimum, including 0 for fresh
            /// settings, is raised to the minimum in the constructor.
            /// </summary>
            public int Width { get; set; }
        }

        readonly FormData _data;

        /// <summary>
        /// Stays null when the active sheet is not a Worksheet; the worksheet option is then
        /// disabled.
        /// </summary>
        private readonly Excel.Worksheet? _worksheet;

        public JobType JobType => _data.JobType;

        /// <summary>
        /// Null until OK is clicked; then it is set to the spec that matches _data.JobType.
        /// </summary>
        public JobSpec? Result { get; private set; }

        private readonly BookContext? _activeBookContext;

        /// <summary>
        /// Set only when the Excel selection is a Range.
        /// </summary>
        private readonly FastRange? _range;

        private System.ComponentModel.IContainer? components = null;
        #region Windows Form Designer generated code
        private Button btnCancel;
        private Button btnOk;
        private RadioButton radioWorkbook;
        private LineSeparator sepActiveObject;
        private TextBox txtWorkbook;
        private RadioButton radioWorksheet;
        private TextBox txtWorksheet;
        private RadioButton radioRange;
        private TextBox txtRange;
        private Panel pnlActiveObjectRadios;
        private ErrorProvider errMain;
        private ToolTip tipCompareValues;
        private ToolTip tipCompareFormulas;
        private Button btnOptions;

        public SelectForm()
        {
            this.InitializeComponent();
            this.Icon = App.Icon;

            btnOptions.Image = App.GetDpiScaledImage("OptionsButton", 16);

            // Height is fixed at its designed value, so the user can only resize the form
            // horizontally.
            this.MaximumSize = new Size(2000, this.Height);
            this.MinimumSize = this.Size;

            // Falls back to a workbook comparison when no settings have been stored yet.
            _data = App.Settings.Load<FormData>(FormData.Key) ?? new FormData
            {
                JobType = JobType.Workbook
            };

            // Throws when no workbook is active, so the form cannot be built without one.
            _activeBookContext = new BookContext(
                App.ExcelApp.ActiveWorkbook
                ?? throw new MessageException("Nothing to select. Open and activate a workbook first."));

            txtWorkbook.Text = _activeBookContext.BookName;

            if (_activeBookContext.Workbook.ActiveSheet is Excel.Worksheet sheet)
            {
                _worksheet = sheet;
                txtWorksheet.Text = sheet.Name;
            }
            else
            {
                // A saved choice whose target is missing drops back to Workbook, so a disabled
                // radio button is never checked.
                if (_data.JobType == JobType.Worksheet)
                {
                    _data.JobType = JobType.Workbook;
                }
                this.radioWorksheet.Enabled = false;
            }

            // Only enable the range option if the selection can be used.
            var enableRadioSelectedRange = false;
            if (App.ExcelApp.Selection is Excel.Range selection)
            {
                _range = new FastRange(selection).SmartUsedRange();
                enableRadioSelectedRange = _range.IsValid();
            }

            if (enableRadioSelectedRange)
            {
                // The null-forgiving operators hold because the flag is true only after _range was
                // assigned and reported valid.
                txtRange.Text = ExcelRange.GetReference(_range!.ExcelRange!, new FormulaStyle(App.ExcelApp.ReferenceStyle, ExplorerOptions.ShowLocalFormulas), _activeBookContext).Formula;
            }
            else
            {
                if (_data.JobType == JobType.Range)
                {
                    _data.JobType = JobType.Workbook;
                }
                radioRange.Enabled = false;
            }

            // Setting Checked raises CheckedChanged, so TypeChanged runs here and enables the text
            // box that matches the restored choice.
            radioWorkbook.Checked = _data.JobType == JobType.Workbook;
            radioWorksheet.Checked = _data.JobType == JobType.Worksheet;
            radioRange.Checked = _data.JobType == JobType.Range;

            // For example, a stored width of 0 becomes the designed minimum, while a stored width
            // of 500 is kept.
            _data.Width = Math.Max(_data.Width, this.MinimumSize.Width);
            this.Width = _data.Width;

            App.ExcelApp.Cursor = Excel.XlMousePointer.xlDefault;
        }

        /// <summary>
        /// Settings are saved only on OK, not on Cancel; the button's DialogResult closes the
        /// dialog after this handler runs.
        /// </summary>
        private void OK_Click(object? sender, System.EventArgs e)
        {
            ErrorHandler.EntryPoint(() =>
            {
                _data.Width = this.Width;
                App.Settings.Save(_data, FormData.Key);

                if (_data.JobType == JobType.Workbook)
                {
                    Result = new WorkbookJobSpec(_activeBookContext!.Workbook);
                }
                else if (_data.JobType == JobType.Worksheet)
                {
                    Result = new WorksheetJobSpec(_worksheet!);
                }
                else if (_data.JobType == JobType.Range)
                {
                    Result = new RangeJobSpec(_activeBookContext!, _range!);
                    // Copies the range to the clipboard once the spec has been built.
                    _range.ExcelRange?.Copy();
                }
            });
        }

        /// <summary>
        /// Shared by all three radio buttons; events from the button being unchecked are ignored,
        /// so each switch acts once, for the newly checked button.
        /// </summary>
        private void TypeChanged(object sender, System.EventArgs e)
        {
            if (((RadioButton)sender).Checked)
            {
                // Any sender other than the workbook or worksheet radio is treated as the range
                // option.
                _data.JobType = sender == this.radioWorkbook
                    ? JobType.Workbook
                    : sender == this.radioWorksheet
                        ? JobType.Worksheet
                        : JobType.Range;

                var target = sender == this.radioWorkbook
                    ? txtWorkbook
                    : sender == this.radioWorksheet
                        ? txtWorksheet
                        : txtRange;
                // Only the text box for the chosen type stays enabled.
                txtWorkbook.Enabled = target == this.txtWorkbook;
                txtWorksheet.Enabled = target == this.txtWorksheet;
                txtRange.Enabled = target == this.txtRange;
            }
        }

        private void Options_Click(object sender, EventArgs e)
        {
            ErrorHandler.EntryPoint(() =>
                OptionsForm.ShowForm(this));
        }

        /// <summary>
        /// Disposes the designer container, which owns the error provider and the tooltips.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; it wires CheckedChanged to TypeChanged and sets OK and Cancel as the
        /// accept and cancel buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.radioWorkbook = new System.Windows.Forms.RadioButton();
            sepActiveObject = new LineSeparator();
            this.txtWorkbook = new System.Windows.Forms.TextBox();
            this.radioWorksheet = new System.Windows.Forms.RadioButton();
            this.txtWorksheet = new System.Windows.Forms.TextBox();
            this.radioRange = new System.Windows.Forms.RadioButton();
            this.txtRange = new System.Windows.Forms.TextBox();
            this.pnlActiveObjectRadios = new System.Windows.Forms.Panel();
            this.errMain = new System.Windows.Forms.ErrorProvider(this.components);
            this.tipCompareValues = new System.Windows.Forms.ToolTip(this.components);
            this.tipCompareFormulas = new System.Windows.Forms.ToolTip(this.components);
            this.btnOptions = new System.Windows.Forms.Button();
            this.pnlActiveObjectRadios.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(247, 133);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(5, 9, 3, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 24);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(163, 133);
            this.btnOk.Margin = new System.Windows.Forms.Padding(5, 9, 3, 3);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(76, 24);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "&OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.OK_Click);
            // 
            // radioWorkbook
            // 
            this.radioWorkbook.AutoSize = true;
            this.radioWorkbook.Location = new System.Drawing.Point(12, 1);
            this.radioWorkbook.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            this.radioWorkbook.Name = "radioWorkbook";
            this.radioWorkbook.Size = new System.Drawing.Size(80, 19);
            this.radioWorkbook.TabIndex = 0;
            this.radioWorkbook.TabStop = true;
            this.radioWorkbook.Text = "Work&book";
            this.radioWorkbook.UseVisualStyleBackColor = true;
            this.radioWorkbook.CheckedChanged += new System.EventHandler(this.TypeChanged);
            // 
            // sepActiveObject
            // 
            this.sepActiveObject.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sepActiveObject.Location = new System.Drawing.Point(6, 5);
            this.sepActiveObject.Margin = new System.Windows.Forms.Padding(3, 1, 4, 0);
            this.sepActiveObject.Name = "sepActiveObject";
            this.sepActiveObject.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.sepActiveObject.Size = new System.Drawing.Size(316, 19);
            this.sepActiveObject.TabIndex = 0;
            this.sepActiveObject.Text = "Active object";
            // 
            // txtWorkbook
            // 
            this.txtWorkbook.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtWorkbook.BackColor = System.Drawing.SystemColors.Control;
            this.txtWorkbook.Location = new System.Drawing.Point(118, 29);
            this.txtWorkbook.Margin = new System.Windows.Forms.Padding(0, 3, 5, 6);
            this.txtWorkbook.Name = "txtWorkbook";
            this.txtWorkbook.ReadOnly = true;
            this.txtWorkbook.Size = new System.Drawing.Size(203, 23);
            this.txtWorkbook.TabIndex = 7;
            this.txtWorkbook.TabStop = false;
            // 
            // radioWorksheet
            // 
            this.radioWorksheet.AutoSize = true;
            this.radioWorksheet.Location = new System.Drawing.Point(12, 34);
            this.radioWorksheet.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            this.radioWorksheet.Name = "radioWorksheet";
            this.radioWorksheet.Size = new System.Drawing.Size(81, 19);
            this.radioWorksheet.TabIndex = 1;
            this.radioWorksheet.TabStop = true;
            this.radioWorksheet.Text = "Work&sheet";
            this.radioWorksheet.UseVisualStyleBackColor = true;
            this.radioWorksheet.CheckedChanged += new System.EventHandler(this.TypeChanged);
            // 
            // txtWorksheet
            // 
            this.txtWorksheet.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtWorksheet.BackColor = System.Drawing.SystemColors.Control;
            this.txtWorksheet.Location = new System.Drawing.Point(118, 62);
            this.txtWorksheet.Margin = new System.Windows.Forms.Padding(0, 3, 5, 6);
            this.txtWorksheet.Name = "txtWorksheet";
            this.txtWorksheet.ReadOnly = true;
            this.txtWorksheet.Size = new System.Drawing.Size(203, 23);
            this.txtWorksheet.TabIndex = 7;
            this.txtWorksheet.TabStop = false;
            // 
            // radioRange
            // 
            this.radioRange.AutoSize = true;
            this.radioRange.Location = new System.Drawing.Point(12, 67);
            this.radioRange.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            this.radioRange.Name = "radioRange";
            this.radioRange.Size = new System.Drawing.Size(94, 19);
            this.radioRange.TabIndex = 2;
            this.radioRange.TabStop = true;
            this.radioRange.Text = "Block of &cells";
            this.radioRange.UseVisualStyleBackColor = true;
            this.radioRange.CheckedChanged += new System.EventHandler(this.TypeChanged);
            // 
            // txtRange
            // 
            this.txtRange.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRange.BackColor = System.Drawing.SystemColors.Control;
            this.txtRange.Location = new System.Drawing.Point(118, 95);
            this.txtRange.Margin = new System.Windows.Forms.Padding(0, 3, 5, 6);
            this.txtRange.Name = "txtRange";
            this.txtRange.ReadOnly = true;
            this.txtRange.Size = new System.Drawing.Size(203, 23);
            this.txtRange.TabIndex = 7;
            this.txtRange.TabStop = false;
            // 
            // pnlActiveObjectRadios
            // 
            this.pnlActiveObjectRadios.Controls.Add(this.radioWorkbook);
            this.pnlActiveObjectRadios.Controls.Add(this.radioWorksheet);
            this.pnlActiveObjectRadios.Controls.Add(this.radioRange);
            this.pnlActiveObjectRadios.Location = new System.Drawing.Point(6, 29);
            this.pnlActiveObjectRadios.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            this.pnlActiveObjectRadios.Name = "pnlActiveObjectRadios";
            this.pnlActiveObjectRadios.Size = new System.Drawing.Size(112, 90);
            this.pnlActiveObjectRadios.TabIndex = 0;
            // 
            // errMain
            // 
            this.errMain.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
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
            // btnOptions
            // 
            this.btnOptions.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOptions.Image = global::IxnoLor.Properties.Resources.OptionsButton16;
            this.btnOptions.Location = new System.Drawing.Point(6, 133);
            this.btnOptions.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
            this.btnOptions.Name = "btnOptions";
            this.btnOptions.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.btnOptions.Size = new System.Drawing.Size(78, 24);
            this.btnOptions.TabIndex = 1;
            this.btnOptions.Text = "&Options";
            this.btnOptions.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnOptions.UseVisualStyleBackColor = true;
            this.btnOptions.Click += new System.EventHandler(this.Options_Click);
            // 
            // SelectForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(329, 164);
            this.Controls.Add(this.btnOptions);
            this.Controls.Add(this.txtRange);
            this.Controls.Add(this.pnlActiveObjectRadios);
            this.Controls.Add(this.txtWorksheet);
            this.Controls.Add(this.txtWorkbook);
            this.Controls.Add(sepActiveObject);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SelectForm";
            this.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Set as Reference";
            this.pnlActiveObjectRadios.ResumeLayout(false);
            this.pnlActiveObjectRadios.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
