namespace IxnoLor.Features.Compare
{
    partial class OptionsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.panelColors = new System.Windows.Forms.Panel();
            this.tsLeft = new Lormevia.Controls.ColorPicker.CustomToolStrip();
            this.cpLeft = new Lormevia.Controls.ColorPicker.ColorPickerButton();
            this.label6 = new System.Windows.Forms.Label();
            this.tsRight = new Lormevia.Controls.ColorPicker.CustomToolStrip();
            this.cpRight = new Lormevia.Controls.ColorPicker.ColorPickerButton();
            this.label5 = new System.Windows.Forms.Label();
            this.checkHighlightCells = new System.Windows.Forms.CheckBox();
            this.lineSeparator2 = new Lormevia.Controls.LineSeparator();
            this.sepAdvanced = new Lormevia.Controls.LineSeparator();
            this.txtTolerance = new System.Windows.Forms.TextBox();
            this.labelTolerance = new System.Windows.Forms.Label();
            this.radioValues = new System.Windows.Forms.RadioButton();
            this.radioFormulas = new System.Windows.Forms.RadioButton();
            this.errMain = new System.Windows.Forms.ErrorProvider(this.components);
            this.tipHighlight = new System.Windows.Forms.ToolTip(this.components);
            this.tipTolerance = new System.Windows.Forms.ToolTip(this.components);
            this.tipCompareFormulas = new System.Windows.Forms.ToolTip(this.components);
            this.tipCompareValues = new System.Windows.Forms.ToolTip(this.components);
            this.lineSeparator1 = new Lormevia.Controls.LineSeparator();
            this.panelCompareMode = new System.Windows.Forms.Panel();
            this.checkIgnoreInputs = new System.Windows.Forms.CheckBox();
            this.tipIgnoreInputs = new System.Windows.Forms.ToolTip(this.components);
            this.radioCompareA1 = new System.Windows.Forms.RadioButton();
            this.radioCompareR1C1 = new System.Windows.Forms.RadioButton();
            this.panelCompareStyle = new System.Windows.Forms.Panel();
            this.label1 = new System.Windows.Forms.Label();
            this.panelDisplayStyle = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.radioDisplayR1C1 = new System.Windows.Forms.RadioButton();
            this.radioDisplayA1 = new System.Windows.Forms.RadioButton();
            this.tipCompareA1 = new System.Windows.Forms.ToolTip(this.components);
            this.tipCompareR1C1 = new System.Windows.Forms.ToolTip(this.components);
            this.tipDisplayA1 = new System.Windows.Forms.ToolTip(this.components);
            this.tipDisplayR1C1 = new System.Windows.Forms.ToolTip(this.components);
            this.checkAlignment = new System.Windows.Forms.CheckBox();
            this.tipCheckAlignment = new System.Windows.Forms.ToolTip(this.components);
            this.lineSeparator3 = new Lormevia.Controls.LineSeparator();
            this.panelAlignment = new System.Windows.Forms.Panel();
            this.panelColors.SuspendLayout();
            this.tsLeft.SuspendLayout();
            this.tsRight.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).BeginInit();
            this.panelCompareMode.SuspendLayout();
            this.panelCompareStyle.SuspendLayout();
            this.panelDisplayStyle.SuspendLayout();
            this.panelAlignment.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(182, 300);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(5, 9, 3, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 24);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(98, 300);
            this.btnOK.Margin = new System.Windows.Forms.Padding(5, 9, 3, 3);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(76, 24);
            this.btnOK.TabIndex = 11;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // panelColors
            // 
            this.panelColors.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelColors.Controls.Add(this.tsLeft);
            this.panelColors.Controls.Add(this.label6);
            this.panelColors.Controls.Add(this.tsRight);
            this.panelColors.Controls.Add(this.label5);
            this.panelColors.Location = new System.Drawing.Point(6, 98);
            this.panelColors.Margin = new System.Windows.Forms.Padding(3, 3, 3, 0);
            this.panelColors.Name = "panelColors";
            this.panelColors.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.panelColors.Size = new System.Drawing.Size(255, 29);
            this.panelColors.TabIndex = 3;
            // 
            // tsLeft
            // 
            this.tsLeft.BackColor = System.Drawing.SystemColors.Control;
            this.tsLeft.Dock = System.Windows.Forms.DockStyle.None;
            this.tsLeft.GripMargin = new System.Windows.Forms.Padding(0);
            this.tsLeft.ImageScalingSize = new System.Drawing.Size(32, 16);
            this.tsLeft.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.cpLeft });
            this.tsLeft.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.tsLeft.Location = new System.Drawing.Point(67, 0);
            this.tsLeft.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.tsLeft.Name = "tsLeft";
            this.tsLeft.Size = new System.Drawing.Size(48, 23);
            this.tsLeft.TabIndex = 1;
            this.tsLeft.TabStop = true;
            this.tsLeft.Text = "toolStrip1";
            // 
            // cpLeft
            // 
            this.cpLeft.BackColor = System.Drawing.SystemColors.Control;
            this.cpLeft.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.cpLeft.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cpLeft.Image = (System.Drawing.Image)resources.GetObject("cpLeft.Image");
            this.cpLeft.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.cpLeft.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cpLeft.Name = "cpLeft";
            this.cpLeft.Padding = new System.Windows.Forms.Padding(0, 0, 2, 0);
            this.cpLeft.Size = new System.Drawing.Size(47, 20);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(125, 3);
            this.label6.Margin = new System.Windows.Forms.Padding(9, 3, 3, 9);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(62, 15);
            this.label6.TabIndex = 2;
            this.label6.Text = "&Right side:";
            // 
            // tsRight
            // 
            this.tsRight.BackColor = System.Drawing.SystemColors.Control;
            this.tsRight.Dock = System.Windows.Forms.DockStyle.None;
            this.tsRight.GripMargin = new System.Windows.Forms.Padding(0);
            this.tsRight.ImageScalingSize = new System.Drawing.Size(32, 16);
            this.tsRight.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.cpRight });
            this.tsRight.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
            this.tsRight.Location = new System.Drawing.Point(194, 0);
            this.tsRight.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);
            this.tsRight.Name = "tsRight";
            this.tsRight.Size = new System.Drawing.Size(48, 23);
            this.tsRight.TabIndex = 3;
            this.tsRight.TabStop = true;
            this.tsRight.Text = "toolStrip2";
            // 
            // cpRight
            // 
            this.cpRight.BackColor = System.Drawing.SystemColors.Control;
            this.cpRight.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.cpRight.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.cpRight.Image = (System.Drawing.Image)resources.GetObject("cpRight.Image");
            this.cpRight.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.cpRight.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.cpRight.Name = "cpRight";
            this.cpRight.Padding = new System.Windows.Forms.Padding(0, 0, 2, 0);
            this.cpRight.Size = new System.Drawing.Size(47, 20);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 3);
            this.label5.Margin = new System.Windows.Forms.Padding(3, 3, 3, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(54, 15);
            this.label5.TabIndex = 0;
            this.label5.Text = "&Left side:";
            // 
            // checkHighlightCells
            // 
            this.checkHighlightCells.Location = new System.Drawing.Point(15, 73);
            this.checkHighlightCells.Margin = new System.Windows.Forms.Padding(12, 3, 3, 6);
            this.checkHighlightCells.Name = "checkHighlightCells";
            this.checkHighlightCells.Size = new System.Drawing.Size(156, 19);
            this.checkHighlightCells.TabIndex = 2;
            this.checkHighlightCells.Text = "&Highlight cells on sheet";
            this.checkHighlightCells.UseVisualStyleBackColor = true;
            this.checkHighlightCells.CheckedChanged += new System.EventHandler(this.CheckHighlightCells_CheckedChanged);
            // 
            // lineSeparator2
            // 
            this.lineSeparator2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lineSeparator2.Location = new System.Drawing.Point(4, 51);
            this.lineSeparator2.Margin = new System.Windows.Forms.Padding(1, 1, 3, 0);
            this.lineSeparator2.Name = "lineSeparator2";
            this.lineSeparator2.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.lineSeparator2.Size = new System.Drawing.Size(254, 19);
            this.lineSeparator2.TabIndex = 1;
            this.lineSeparator2.Text = "Highlighting";
            // 
            // sepAdvanced
            // 
            this.sepAdvanced.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.sepAdvanced.Location = new System.Drawing.Point(4, 171);
            this.sepAdvanced.Margin = new System.Windows.Forms.Padding(1, 1, 3, 0);
            this.sepAdvanced.Name = "sepAdvanced";
            this.sepAdvanced.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.sepAdvanced.Size = new System.Drawing.Size(254, 19);
            this.sepAdvanced.TabIndex = 5;
            this.sepAdvanced.Text = "Advanced";
            // 
            // txtTolerance
            // 
            this.txtTolerance.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.txtTolerance.Location = new System.Drawing.Point(189, 265);
            this.txtTolerance.Margin = new System.Windows.Forms.Padding(3, 3, 4, 3);
            this.txtTolerance.Name = "txtTolerance";
            this.txtTolerance.Size = new System.Drawing.Size(67, 23);
            this.txtTolerance.TabIndex = 10;
            this.txtTolerance.Text = "0.00001";
            this.txtTolerance.TextChanged += new System.EventHandler(this.TxtTolerance_TextChanged);
            // 
            // labelTolerance
            // 
            this.labelTolerance.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.labelTolerance.AutoSize = true;
            this.labelTolerance.Location = new System.Drawing.Point(12, 268);
            this.labelTolerance.Margin = new System.Windows.Forms.Padding(9, 3, 3, 3);
            this.labelTolerance.Name = "labelTolerance";
            this.labelTolerance.Size = new System.Drawing.Size(170, 15);
            this.labelTolerance.TabIndex = 9;
            this.labelTolerance.Text = "&Tolerance for value differences:";
            // 
            // radioValues
            // 
            this.radioValues.AutoSize = true;
            this.radioValues.Location = new System.Drawing.Point(93, 21);
            this.radioValues.Margin = new System.Windows.Forms.Padding(3, 1, 3, 6);
            this.radioValues.Name = "radioValues";
            this.radioValues.Size = new System.Drawing.Size(58, 19);
            this.radioValues.TabIndex = 1;
            this.radioValues.TabStop = true;
            this.radioValues.Text = "&Values";
            this.radioValues.UseVisualStyleBackColor = true;
            this.radioValues.CheckedChanged += new System.EventHandler(this.CompareModeChanged);
            // 
            // radioFormulas
            // 
            this.radioFormulas.AutoSize = true;
            this.radioFormulas.Location = new System.Drawing.Point(12, 21);
            this.radioFormulas.Margin = new System.Windows.Forms.Padding(12, 1, 3, 6);
            this.radioFormulas.Name = "radioFormulas";
            this.radioFormulas.Size = new System.Drawing.Size(74, 19);
            this.radioFormulas.TabIndex = 0;
            this.radioFormulas.TabStop = true;
            this.radioFormulas.Text = "&Formulas";
            this.radioFormulas.UseVisualStyleBackColor = true;
            // 
            // errMain
            // 
            this.errMain.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.errMain.ContainerControl = this;
            // 
            // tipHighlight
            // 
            this.tipHighlight.AutoPopDelay = 9999;
            this.tipHighlight.InitialDelay = 500;
            this.tipHighlight.ReshowDelay = 100;
            // 
            // tipTolerance
            // 
            this.tipTolerance.AutoPopDelay = 9999;
            this.tipTolerance.InitialDelay = 500;
            this.tipTolerance.ReshowDelay = 100;
            // 
            // tipCompareFormulas
            // 
            this.tipCompareFormulas.AutoPopDelay = 9999;
            this.tipCompareFormulas.InitialDelay = 500;
            this.tipCompareFormulas.ReshowDelay = 100;
            // 
            // tipCompareValues
            // 
            this.tipCompareValues.AutoPopDelay = 9999;
            this.tipCompareValues.InitialDelay = 500;
            this.tipCompareValues.ReshowDelay = 100;
            // 
            // lineSeparator1
            // 
            this.lineSeparator1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lineSeparator1.Location = new System.Drawing.Point(1, 1);
            this.lineSeparator1.Margin = new System.Windows.Forms.Padding(1, 1, 3, 0);
            this.lineSeparator1.Name = "lineSeparator1";
            this.lineSeparator1.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.lineSeparator1.Size = new System.Drawing.Size(254, 19);
            this.lineSeparator1.TabIndex = 5;
            this.lineSeparator1.Text = "Compare";
            // 
            // panelCompareMode
            // 
            this.panelCompareMode.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelCompareMode.Controls.Add(this.lineSeparator1);
            this.panelCompareMode.Controls.Add(this.radioFormulas);
            this.panelCompareMode.Controls.Add(this.radioValues);
            this.panelCompareMode.Location = new System.Drawing.Point(3, 4);
            this.panelCompareMode.Margin = new System.Windows.Forms.Padding(0);
            this.panelCompareMode.Name = "panelCompareMode";
            this.panelCompareMode.Size = new System.Drawing.Size(258, 43);
            this.panelCompareMode.TabIndex = 0;
            // 
            // checkIgnoreInputs
            // 
            this.checkIgnoreInputs.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.checkIgnoreInputs.Location = new System.Drawing.Point(15, 243);
            this.checkIgnoreInputs.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            this.checkIgnoreInputs.Name = "checkIgnoreInputs";
            this.checkIgnoreInputs.Size = new System.Drawing.Size(244, 19);
            this.checkIgnoreInputs.TabIndex = 8;
            this.checkIgnoreInputs.Text = "&Ignore differences in inputs and labels";
            this.checkIgnoreInputs.UseVisualStyleBackColor = true;
            // 
            // tipIgnoreInputs
            // 
            this.tipIgnoreInputs.AutoPopDelay = 9999;
            this.tipIgnoreInputs.InitialDelay = 500;
            this.tipIgnoreInputs.ReshowDelay = 100;
            // 
            // radioCompareA1
            // 
            this.radioCompareA1.AutoSize = true;
            this.radioCompareA1.Location = new System.Drawing.Point(141, 0);
            this.radioCompareA1.Name = "radioCompareA1";
            this.radioCompareA1.Size = new System.Drawing.Size(39, 19);
            this.radioCompareA1.TabIndex = 1;
            this.radioCompareA1.Text = "A1";
            this.radioCompareA1.UseVisualStyleBackColor = true;
            // 
            // radioCompareR1C1
            // 
            this.radioCompareR1C1.AutoSize = true;
            this.radioCompareR1C1.Checked = true;
            this.radioCompareR1C1.Location = new System.Drawing.Point(186, 0);
            this.radioCompareR1C1.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.radioCompareR1C1.Name = "radioCompareR1C1";
            this.radioCompareR1C1.Size = new System.Drawing.Size(52, 19);
            this.radioCompareR1C1.TabIndex = 2;
            this.radioCompareR1C1.TabStop = true;
            this.radioCompareR1C1.Text = "R1C1";
            this.radioCompareR1C1.UseVisualStyleBackColor = true;
            // 
            // panelCompareStyle
            // 
            this.panelCompareStyle.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelCompareStyle.Controls.Add(this.label1);
            this.panelCompareStyle.Controls.Add(this.radioCompareR1C1);
            this.panelCompareStyle.Controls.Add(this.radioCompareA1);
            this.panelCompareStyle.Location = new System.Drawing.Point(6, 191);
            this.panelCompareStyle.Margin = new System.Windows.Forms.Padding(3, 1, 3, 3);
            this.panelCompareStyle.Name = "panelCompareStyle";
            this.panelCompareStyle.Size = new System.Drawing.Size(255, 22);
            this.panelCompareStyle.TabIndex = 6;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 2);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(122, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "&Compare formulas in:";
            // 
            // panelDisplayStyle
            // 
            this.panelDisplayStyle.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelDisplayStyle.Controls.Add(this.label2);
            this.panelDisplayStyle.Controls.Add(this.radioDisplayR1C1);
            this.panelDisplayStyle.Controls.Add(this.radioDisplayA1);
            this.panelDisplayStyle.Location = new System.Drawing.Point(6, 216);
            this.panelDisplayStyle.Name = "panelDisplayStyle";
            this.panelDisplayStyle.Size = new System.Drawing.Size(255, 22);
            this.panelDisplayStyle.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 2);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(102, 15);
            this.label2.TabIndex = 0;
            this.label2.Text = "&Show formulas in:";
            // 
            // radioDisplayR1C1
            // 
            this.radioDisplayR1C1.AutoSize = true;
            this.radioDisplayR1C1.Location = new System.Drawing.Point(186, 0);
            this.radioDisplayR1C1.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.radioDisplayR1C1.Name = "radioDisplayR1C1";
            this.radioDisplayR1C1.Size = new System.Drawing.Size(52, 19);
            this.radioDisplayR1C1.TabIndex = 2;
            this.radioDisplayR1C1.Text = "R1C1";
            this.radioDisplayR1C1.UseVisualStyleBackColor = true;
            // 
            // radioDisplayA1
            // 
            this.radioDisplayA1.AutoSize = true;
            this.radioDisplayA1.Checked = true;
            this.radioDisplayA1.Location = new System.Drawing.Point(141, 0);
            this.radioDisplayA1.Name = "radioDisplayA1";
            this.radioDisplayA1.Size = new System.Drawing.Size(39, 19);
            this.radioDisplayA1.TabIndex = 1;
            this.radioDisplayA1.TabStop = true;
            this.radioDisplayA1.Text = "A1";
            this.radioDisplayA1.UseVisualStyleBackColor = true;
            // 
            // tipCompareA1
            // 
            this.tipCompareA1.AutoPopDelay = 9999;
            this.tipCompareA1.InitialDelay = 500;
            this.tipCompareA1.ReshowDelay = 100;
            // 
            // tipCompareR1C1
            // 
            this.tipCompareR1C1.AutoPopDelay = 9999;
            this.tipCompareR1C1.InitialDelay = 500;
            this.tipCompareR1C1.ReshowDelay = 100;
            // 
            // tipDisplayA1
            // 
            this.tipDisplayA1.AutoPopDelay = 9999;
            this.tipDisplayA1.InitialDelay = 500;
            this.tipDisplayA1.ReshowDelay = 100;
            // 
            // tipDisplayR1C1
            // 
            this.tipDisplayR1C1.AutoPopDelay = 9999;
            this.tipDisplayR1C1.InitialDelay = 500;
            this.tipDisplayR1C1.ReshowDelay = 100;
            // 
            // checkAlignment
            // 
            this.checkAlignment.Location = new System.Drawing.Point(12, 23);
            this.checkAlignment.Margin = new System.Windows.Forms.Padding(12, 3, 3, 3);
            this.checkAlignment.Name = "checkAlignment";
            this.checkAlignment.Size = new System.Drawing.Size(249, 19);
            this.checkAlignment.TabIndex = 0;
            this.checkAlignment.Text = "Check worksheet &alignment ";
            this.checkAlignment.UseVisualStyleBackColor = true;
            // 
            // tipCheckAlignment
            // 
            this.tipCheckAlignment.AutoPopDelay = 9999;
            this.tipCheckAlignment.InitialDelay = 500;
            this.tipCheckAlignment.ReshowDelay = 100;
            // 
            // lineSeparator3
            // 
            this.lineSeparator3.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lineSeparator3.Location = new System.Drawing.Point(1, 1);
            this.lineSeparator3.Margin = new System.Windows.Forms.Padding(1, 0, 3, 0);
            this.lineSeparator3.Name = "lineSeparator3";
            this.lineSeparator3.Padding = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.lineSeparator3.Size = new System.Drawing.Size(254, 19);
            this.lineSeparator3.TabIndex = 4;
            this.lineSeparator3.Text = "Alignment";
            // 
            // panelAlignment
            // 
            this.panelAlignment.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.panelAlignment.Controls.Add(this.lineSeparator3);
            this.panelAlignment.Controls.Add(this.checkAlignment);
            this.panelAlignment.Location = new System.Drawing.Point(3, 125);
            this.panelAlignment.Margin = new System.Windows.Forms.Padding(0);
            this.panelAlignment.Name = "panelAlignment";
            this.panelAlignment.Size = new System.Drawing.Size(258, 45);
            this.panelAlignment.TabIndex = 4;
            // 
            // OptionsForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(264, 332);
            this.Controls.Add(this.panelAlignment);
            this.Controls.Add(this.panelDisplayStyle);
            this.Controls.Add(this.panelCompareStyle);
            this.Controls.Add(this.checkIgnoreInputs);
            this.Controls.Add(this.labelTolerance);
            this.Controls.Add(this.txtTolerance);
            this.Controls.Add(this.panelCompareMode);
            this.Controls.Add(this.panelColors);
            this.Controls.Add(this.lineSeparator2);
            this.Controls.Add(this.sepAdvanced);
            this.Controls.Add(this.checkHighlightCells);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Comparison Options";
            this.panelColors.ResumeLayout(false);
            this.panelColors.PerformLayout();
            this.tsLeft.ResumeLayout(false);
            this.tsLeft.PerformLayout();
            this.tsRight.ResumeLayout(false);
            this.tsRight.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errMain)).EndInit();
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

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.CheckBox checkHighlightCells;
        private System.Windows.Forms.Panel panelColors;
        private Lormevia.Controls.ColorPicker.CustomToolStrip tsRight;
        private Lormevia.Controls.ColorPicker.ColorPickerButton cpRight;
        private Lormevia.Controls.ColorPicker.CustomToolStrip tsLeft;
        private Lormevia.Controls.ColorPicker.ColorPickerButton cpLeft;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private Lormevia.Controls.LineSeparator sepAdvanced;
        private Lormevia.Controls.LineSeparator lineSeparator2;
        private System.Windows.Forms.Label labelTolerance;
        private System.Windows.Forms.RadioButton radioValues;
        private System.Windows.Forms.RadioButton radioFormulas;
        private System.Windows.Forms.TextBox txtTolerance;
        private System.Windows.Forms.ErrorProvider errMain;
        private System.Windows.Forms.ToolTip tipHighlight;
        private System.Windows.Forms.ToolTip tipTolerance;
        private System.Windows.Forms.ToolTip tipCompareFormulas;
        private System.Windows.Forms.ToolTip tipCompareValues;
        private System.Windows.Forms.Panel panelCompareMode;
        private Lormevia.Controls.LineSeparator lineSeparator1;
        private System.Windows.Forms.CheckBox checkIgnoreInputs;
        private System.Windows.Forms.ToolTip tipIgnoreInputs;
        private System.Windows.Forms.Panel panelCompareStyle;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioCompareR1C1;
        private System.Windows.Forms.RadioButton radioCompareA1;
        private System.Windows.Forms.Panel panelDisplayStyle;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton radioDisplayR1C1;
        private System.Windows.Forms.RadioButton radioDisplayA1;
        private System.Windows.Forms.ToolTip tipCompareA1;
        private System.Windows.Forms.ToolTip tipCompareR1C1;
        private System.Windows.Forms.ToolTip tipDisplayA1;
        private System.Windows.Forms.ToolTip tipDisplayR1C1;
        private System.Windows.Forms.CheckBox checkAlignment;
        private System.Windows.Forms.ToolTip tipCheckAlignment;
        private System.Windows.Forms.Panel panelAlignment;
        private Lormevia.Controls.LineSeparator lineSeparator3;
    }
}
