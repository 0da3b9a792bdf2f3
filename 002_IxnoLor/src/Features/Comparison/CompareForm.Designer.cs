using System.Drawing;
using System.Windows.Forms;
using Aga.Controls.Tree;
using Lormevia.Controls;
namespace IxnoLor.Features.Comparison
{
	partial class CompareForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.btnOK = new System.Windows.Forms.Button();
            this.splitMain = new System.Windows.Forms.SplitContainer();
            this.panelTop = new System.Windows.Forms.Panel();
            this.treeView = new TreeViewAdv();
            this.colLabel = ((TreeColumn)(new Aga.Controls.Tree.TreeColumn()));
            this.colCount = ((TreeColumn)(new Aga.Controls.Tree.TreeColumn()));
            this.nodeItem = ((Aga.Controls.Tree.NodeControls.NodeTextBox)(new Aga.Controls.Tree.NodeControls.NodeTextBox()));
            this.nodeCount = ((Aga.Controls.Tree.NodeControls.NodeTextBox)(new Aga.Controls.Tree.NodeControls.NodeTextBox()));
            this.splitBottom = new System.Windows.Forms.SplitContainer();
            this.panelBottomLeft = new System.Windows.Forms.Panel();
            this.txtLeftTitle = new TextBoxCtrlFix();
            this.txtLeftFormula = new RichTextBoxCtrlFix();
            this.panelBottomRight = new System.Windows.Forms.Panel();
            this.txtRightTitle = new TextBoxCtrlFix();
            this.txtRightFormula = new RichTextBoxCtrlFix();
            this.btnMenu = new Lormevia.Controls.MenuButton();
            this.menuActions = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.miOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.miEditFormula = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.miExplorePrecedents = new System.Windows.Forms.ToolStripMenuItem();
            this.miExploreDependents = new System.Windows.Forms.ToolStripMenuItem();
            this.miGoBack = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.miExpandCollapseAll = new System.Windows.Forms.ToolStripMenuItem();
            this.miRecompare = new System.Windows.Forms.ToolStripMenuItem();
            this.miReselect = new System.Windows.Forms.ToolStripMenuItem();
            this.miSwitch = new System.Windows.Forms.ToolStripMenuItem();
            this.miSwap = new System.Windows.Forms.ToolStripMenuItem();
            this.miExport = new System.Windows.Forms.ToolStripMenuItem();
            this.labelInterruption = new System.Windows.Forms.Label();
            this.btnAlign = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnCopy = new System.Windows.Forms.Button();
            this.tipCopy = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).BeginInit();
            this.splitMain.Panel1.SuspendLayout();
            this.splitMain.Panel2.SuspendLayout();
            this.splitMain.SuspendLayout();
            this.panelTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).BeginInit();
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
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(396, 321);
            this.btnOK.Margin = new System.Windows.Forms.Padding(5, 1, 3, 2);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(76, 24);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.BtnOK_Click);
            // 
            // splitMain
            // 
            this.splitMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitMain.Location = new System.Drawing.Point(6, 7);
            this.splitMain.Margin = new System.Windows.Forms.Padding(4, 6, 4, 3);
            this.splitMain.Name = "splitMain";
            this.splitMain.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitMain.Panel1
            // 
            this.splitMain.Panel1.BackColor = System.Drawing.SystemColors.WindowFrame;
            this.splitMain.Panel1.Controls.Add(this.panelTop);
            this.splitMain.Panel1.Padding = new System.Windows.Forms.Padding(1);
            // 
            // splitMain.Panel2
            // 
            this.splitMain.Panel2.Controls.Add(this.splitBottom);
            this.splitMain.Size = new System.Drawing.Size(465, 310);
            this.splitMain.SplitterDistance = 205;
            this.splitMain.TabIndex = 0;
            this.splitMain.TabStop = false;
            // 
            // panelTop
            // 
            this.panelTop.BackColor = System.Drawing.SystemColors.Control;
            this.panelTop.Controls.Add(this.treeView);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelTop.Location = new System.Drawing.Point(1, 1);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(463, 203);
            this.panelTop.TabIndex = 1;
            // 
            // treeView
            // 
            this.treeView.AllowColumnReorder = true;
            this.treeView.BackColor = System.Drawing.SystemColors.Window;
            this.treeView.BackColor2 = System.Drawing.SystemColors.Window;
            this.treeView.BackgroundPaintMode = Aga.Controls.Tree.BackgroundPaintMode.Normal;
            this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeView.CausesValidation = false;
            this.treeView.Columns.Add(this.colLabel);
            this.treeView.Columns.Add(this.colCount);
            this.treeView.CurrentNode = null;
            this.treeView.DefaultToolTipProvider = null;
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.DragDropMarkColor = System.Drawing.Color.Black;
            this.treeView.FullRowSelect = true;
            this.treeView.HighlightColorActive = System.Drawing.SystemColors.Highlight;
            this.treeView.HighlightColorInactive = System.Drawing.SystemColors.ButtonFace;
            this.treeView.LineColor = System.Drawing.SystemColors.ControlDark;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Model = null;
            this.treeView.Name = "treeView";
            this.treeView.NodeControls.Add(this.nodeItem);
            this.treeView.NodeControls.Add(this.nodeCount);
            this.treeView.OnVisibleOverride = null;
            this.treeView.SelectedNode = null;
            this.treeView.SelectionMode = Aga.Controls.Tree.TreeSelectionMode.Multi;
            this.treeView.ShowNodeToolTips = true;
            this.treeView.Size = new System.Drawing.Size(463, 203);
            this.treeView.TabIndex = 0;
            this.treeView.UseColumns = true;
            this.treeView.SelectionChanged += new System.EventHandler(this.TreeView_SelectionChanged);
            this.treeView.DrawControl += new System.EventHandler<global::Aga.Controls.Tree.NodeControls.DrawEventArgs>(this.TreeView_DrawControl);
            // 
            // colLabel
            // 
            this.colLabel.Header = "Item";
            this.colLabel.MinColumnWidth = 30;
            this.colLabel.SortOrder = System.Windows.Forms.SortOrder.None;
            this.colLabel.TooltipText = null;
            this.colLabel.Width = 390;
            // 
            // colCount
            // 
            this.colCount.Header = "Differences";
            this.colCount.SortOrder = System.Windows.Forms.SortOrder.None;
            this.colCount.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colCount.TooltipText = "Click to change alignment";
            this.colCount.Width = 120;
            // 
            // nodeItem
            // 
            this.nodeItem.DataPropertyName = "Label";
            this.nodeItem.IncrementalSearchEnabled = true;
            this.nodeItem.LeftMargin = 0;
            this.nodeItem.ParentColumn = this.colLabel;
            this.nodeItem.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // nodeCount
            // 
            this.nodeCount.DataPropertyName = "DisplayCount";
            this.nodeCount.IncrementalSearchEnabled = true;
            this.nodeCount.LeftMargin = 2;
            this.nodeCount.ParentColumn = this.colCount;
            this.nodeCount.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.nodeCount.Trimming = System.Drawing.StringTrimming.EllipsisCharacter;
            // 
            // splitBottom
            // 
            this.splitBottom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitBottom.Location = new System.Drawing.Point(0, 0);
            this.splitBottom.Name = "splitBottom";
            // 
            // splitBottom.Panel1
            // 
            this.splitBottom.Panel1.BackColor = System.Drawing.SystemColors.Highlight;
            this.splitBottom.Panel1.Controls.Add(this.panelBottomLeft);
            this.splitBottom.Panel1.Padding = new System.Windows.Forms.Padding(1);
            // 
            // splitBottom.Panel2
            // 
            this.splitBottom.Panel2.BackColor = System.Drawing.SystemColors.WindowFrame;
            this.splitBottom.Panel2.Controls.Add(this.panelBottomRight);
            this.splitBottom.Panel2.Padding = new System.Windows.Forms.Padding(1);
            this.splitBottom.Size = new System.Drawing.Size(465, 101);
            this.splitBottom.SplitterDistance = 228;
            this.splitBottom.TabIndex = 0;
            this.splitBottom.TabStop = false;
            // 
            // panelBottomLeft
            // 
            this.panelBottomLeft.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.panelBottomLeft.Controls.Add(this.txtLeftTitle);
            this.panelBottomLeft.Controls.Add(this.txtLeftFormula);
            this.panelBottomLeft.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelBottomLeft.Location = new System.Drawing.Point(1, 1);
            this.panelBottomLeft.Name = "panelBottomLeft";
            this.panelBottomLeft.Size = new System.Drawing.Size(226, 99);
            this.panelBottomLeft.TabIndex = 3;
            // 
            // txtLeftTitle
            // 
            this.txtLeftTitle.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtLeftTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtLeftTitle.Location = new System.Drawing.Point(0, 0);
            this.txtLeftTitle.Margin = new System.Windows.Forms.Padding(0);
            this.txtLeftTitle.Name = "txtLeftTitle";
            this.txtLeftTitle.ReadOnly = true;
            this.txtLeftTitle.Size = new System.Drawing.Size(226, 16);
            this.txtLeftTitle.TabIndex = 2;
            this.txtLeftTitle.TabStop = false;
            this.txtLeftTitle.Text = "Left Title";
            this.txtLeftTitle.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtLeftTitle.Enter += new System.EventHandler(this.TxtFormula_Enter);
            // 
            // txtLeftFormula
            // 
            this.txtLeftFormula.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtLeftFormula.BackColor = System.Drawing.SystemColors.Window;
            this.txtLeftFormula.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtLeftFormula.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.txtLeftFormula.Location = new System.Drawing.Point(0, 17);
            this.txtLeftFormula.Margin = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.txtLeftFormula.Name = "txtLeftFormula";
            this.txtLeftFormula.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.txtLeftFormula.Size = new System.Drawing.Size(227, 80);
            this.txtLeftFormula.TabIndex = 0;
            this.txtLeftFormula.Text = "=A1";
            this.txtLeftFormula.TextChanged += new System.EventHandler(this.TxtFormula_TextChanged);
            this.txtLeftFormula.DoubleClick += new System.EventHandler(this.TxtFormula_DoubleClick);
            this.txtLeftFormula.Enter += new System.EventHandler(this.TxtFormula_Enter);
            this.txtLeftFormula.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TxtFormula_KeyDown);
            this.txtLeftFormula.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtFormula_KeyPress);
            // 
            // panelBottomRight
            // 
            this.panelBottomRight.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.panelBottomRight.Controls.Add(this.txtRightTitle);
            this.panelBottomRight.Controls.Add(this.txtRightFormula);
            this.panelBottomRight.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelBottomRight.Location = new System.Drawing.Point(1, 1);
            this.panelBottomRight.Name = "panelBottomRight";
            this.panelBottomRight.Size = new System.Drawing.Size(231, 99);
            this.panelBottomRight.TabIndex = 5;
            // 
            // txtRightTitle
            // 
            this.txtRightTitle.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.txtRightTitle.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtRightTitle.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtRightTitle.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.txtRightTitle.Location = new System.Drawing.Point(0, 0);
            this.txtRightTitle.Margin = new System.Windows.Forms.Padding(0);
            this.txtRightTitle.Name = "txtRightTitle";
            this.txtRightTitle.ReadOnly = true;
            this.txtRightTitle.Size = new System.Drawing.Size(231, 16);
            this.txtRightTitle.TabIndex = 4;
            this.txtRightTitle.TabStop = false;
            this.txtRightTitle.Text = "Right Title";
            this.txtRightTitle.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtRightTitle.Enter += new System.EventHandler(this.TxtFormula_Enter);
            // 
            // txtRightFormula
            // 
            this.txtRightFormula.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRightFormula.BackColor = System.Drawing.SystemColors.Window;
            this.txtRightFormula.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtRightFormula.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.txtRightFormula.Location = new System.Drawing.Point(0, 17);
            this.txtRightFormula.Margin = new System.Windows.Forms.Padding(0, 1, 0, 0);
            this.txtRightFormula.Name = "txtRightFormula";
            this.txtRightFormula.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
            this.txtRightFormula.Size = new System.Drawing.Size(231, 80);
            this.txtRightFormula.TabIndex = 0;
            this.txtRightFormula.Text = "=B1";
            this.txtRightFormula.TextChanged += new System.EventHandler(this.TxtFormula_TextChanged);
            this.txtRightFormula.DoubleClick += new System.EventHandler(this.TxtFormula_DoubleClick);
            this.txtRightFormula.Enter += new System.EventHandler(this.TxtFormula_Enter);
            this.txtRightFormula.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TxtFormula_KeyDown);
            this.txtRightFormula.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TxtFormula_KeyPress);
            // 
            // btnMenu
            // 
            this.btnMenu.AccessibleName = "More";
            this.btnMenu.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMenu.ArrowDirection = System.Windows.Forms.ArrowDirection.Down;
            this.btnMenu.ArrowHeight = 4;
            this.btnMenu.ArrowVisible = true;
            this.btnMenu.Location = new System.Drawing.Point(312, 321);
            this.btnMenu.Margin = new System.Windows.Forms.Padding(3, 1, 3, 2);
            this.btnMenu.Menu = this.menuActions;
            this.btnMenu.Name = "btnMenu";
            this.btnMenu.Padding = new System.Windows.Forms.Padding(0, 0, 6, 0);
            this.btnMenu.Size = new System.Drawing.Size(76, 24);
            this.btnMenu.TabIndex = 4;
            this.btnMenu.Text = "&More";
            this.btnMenu.UseVisualStyleBackColor = true;
            this.btnMenu.Click += new System.EventHandler(this.BtnMenu_Click);
            // 
            // menuActions
            // 
            this.menuActions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.miOptions,
            this.toolStripSeparator2,
            this.miEditFormula,
            this.toolStripSeparator3,
            this.miExplorePrecedents,
            this.miExploreDependents,
            this.miGoBack,
            this.toolStripSeparator1,
            this.miExpandCollapseAll,
            this.miRecompare,
            this.miReselect,
            this.miSwitch,
            this.miSwap,
            this.miExport});
            this.menuActions.Name = "actionsMenu";
            this.menuActions.Size = new System.Drawing.Size(218, 264);
            this.menuActions.Opening += new System.ComponentModel.CancelEventHandler(this.MenuActions_Opening);
            // 
            // miOptions
            // 
            this.miOptions.Image = global::IxnoLor.Properties.Resources.OptionsButton16;
            this.miOptions.Name = "miOptions";
            this.miOptions.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.O)));
            this.miOptions.Size = new System.Drawing.Size(217, 22);
            this.miOptions.Text = "&Options";
            this.miOptions.Click += new System.EventHandler(this.BtnOptions_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(214, 6);
            // 
            // miEditFormula
            // 
            this.miEditFormula.Name = "miEditFormula";
            this.miEditFormula.ShortcutKeys = System.Windows.Forms.Keys.F2;
            this.miEditFormula.Size = new System.Drawing.Size(217, 22);
            this.miEditFormula.Text = "Edit &Formula";
            this.miEditFormula.Click += new System.EventHandler(this.MiEditFormula_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(214, 6);
            // 
            // miExplorePrecedents
            // 
            this.miExplorePrecedents.Name = "miExplorePrecedents";
            this.miExplorePrecedents.Size = new System.Drawing.Size(217, 22);
            this.miExplorePrecedents.Text = "Explore &Precedents";
            this.miExplorePrecedents.Click += new System.EventHandler(this.Explore_Click);
            // 
            // miExploreDependents
            // 
            this.miExploreDependents.Name = "miExploreDependents";
            this.miExploreDependents.Size = new System.Drawing.Size(217, 22);
            this.miExploreDependents.Text = "Explore &Dependents";
            this.miExploreDependents.Click += new System.EventHandler(this.Explore_Click);
            // 
            // miGoBack
            // 
            this.miGoBack.Name = "miGoBack";
            this.miGoBack.Size = new System.Drawing.Size(217, 22);
            this.miGoBack.Text = "Go to &Excel and Back";
            this.miGoBack.Click += new System.EventHandler(this.GoBack_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(214, 6);
            // 
            // miExpandCollapseAll
            // 
            this.miExpandCollapseAll.Name = "miExpandCollapseAll";
            this.miExpandCollapseAll.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.Z)));
            this.miExpandCollapseAll.Size = new System.Drawing.Size(217, 22);
            this.miExpandCollapseAll.Text = "Expa&nd/Collapse All";
            this.miExpandCollapseAll.Click += new System.EventHandler(this.ExpandCollapseAll_Click);
            // 
            // miRecompare
            // 
            this.miRecompare.Name = "miRecompare";
            this.miRecompare.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.R)));
            this.miRecompare.Size = new System.Drawing.Size(217, 22);
            this.miRecompare.Text = "&Recompare";
            this.miRecompare.Click += new System.EventHandler(this.Recompare_Click);
            // 
            // miReselect
            // 
            this.miReselect.Name = "miReselect";
            this.miReselect.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.S)));
            this.miReselect.Size = new System.Drawing.Size(217, 22);
            this.miReselect.Text = "Re&select";
            this.miReselect.Click += new System.EventHandler(this.Reselect_Click);
            // 
            // miSwitch
            // 
            this.miSwitch.Name = "miSwitch";
            this.miSwitch.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Back | System.Windows.Forms.Keys.LButton)));
            this.miSwitch.Size = new System.Drawing.Size(217, 22);
            this.miSwitch.Text = "Sw&itch Side";
            this.miSwitch.Click += new System.EventHandler(this.SwitchSide_Click);
            // 
            // miSwap
            // 
            this.miSwap.Name = "miSwap";
            this.miSwap.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S)));
            this.miSwap.Size = new System.Drawing.Size(217, 22);
            this.miSwap.Text = "S&wap Sides";
            this.miSwap.Click += new System.EventHandler(this.SwapSides_Click);
            // 
            // miExport
            // 
            this.miExport.Name = "miExport";
            this.miExport.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.X)));
            this.miExport.Size = new System.Drawing.Size(217, 22);
            this.miExport.Text = "E&xport...";
            this.miExport.Click += new System.EventHandler(this.Export_Click);
            // 
            // labelInterruption
            // 
            this.labelInterruption.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.labelInterruption.AutoSize = true;
            this.labelInterruption.ForeColor = System.Drawing.Color.Red;
            this.labelInterruption.Location = new System.Drawing.Point(5, 325);
            this.labelInterruption.Margin = new System.Windows.Forms.Padding(3, 0, 3, 7);
            this.labelInterruption.Name = "labelInterruption";
            this.labelInterruption.Size = new System.Drawing.Size(133, 15);
            this.labelInterruption.TabIndex = 2;
            this.labelInterruption.Text = "Incomplete comparison";
            // 
            // btnAlign
            // 
            this.btnAlign.AccessibleName = "Align";
            this.btnAlign.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAlign.Location = new System.Drawing.Point(5, 321);
            this.btnAlign.Margin = new System.Windows.Forms.Padding(3, 1, 5, 2);
            this.btnAlign.Name = "btnAlign";
            this.btnAlign.Size = new System.Drawing.Size(76, 24);
            this.btnAlign.TabIndex = 1;
            this.btnAlign.Text = "&Align";
            this.btnAlign.UseVisualStyleBackColor = true;
            this.btnAlign.Click += new System.EventHandler(this.BtnAlign_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.AccessibleName = "Cancel";
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(89, 321);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(3, 1, 5, 2);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(76, 24);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // btnCopy
            // 
            this.btnCopy.AccessibleName = "Align";
            this.btnCopy.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCopy.Location = new System.Drawing.Point(173, 321);
            this.btnCopy.Margin = new System.Windows.Forms.Padding(3, 1, 5, 2);
            this.btnCopy.Name = "btnCopy";
            this.btnCopy.Size = new System.Drawing.Size(76, 24);
            this.btnCopy.TabIndex = 3;
            this.btnCopy.Text = "&Copy >>";
            this.btnCopy.UseVisualStyleBackColor = true;
            this.btnCopy.Click += new System.EventHandler(this.BtnCopy_Click);
            // 
            // tipCopy
            // 
            this.tipCopy.AutoPopDelay = 9999;
            this.tipCopy.InitialDelay = 500;
            this.tipCopy.ReshowDelay = 100;
            // 
            // CompareForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(477, 350);
            this.Controls.Add(this.btnCopy);
            this.Controls.Add(this.btnAlign);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.labelInterruption);
            this.Controls.Add(this.btnMenu);
            this.Controls.Add(this.splitMain);
            this.Controls.Add(this.btnOK);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 117);
            this.Name = "CompareForm";
            this.Padding = new System.Windows.Forms.Padding(2, 1, 2, 3);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "IxnoLor - Compare Formulas";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CompareForm_KeyDown);
            this.splitMain.Panel1.ResumeLayout(false);
            this.splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitMain)).EndInit();
            this.splitMain.ResumeLayout(false);
            this.panelTop.ResumeLayout(false);
            this.splitBottom.Panel1.ResumeLayout(false);
            this.splitBottom.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitBottom)).EndInit();
            this.splitBottom.ResumeLayout(false);
            this.panelBottomLeft.ResumeLayout(false);
            this.panelBottomLeft.PerformLayout();
            this.panelBottomRight.ResumeLayout(false);
            this.panelBottomRight.PerformLayout();
            this.menuActions.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

        private System.Windows.Forms.Button btnOK;
        private Aga.Controls.Tree.TreeColumn colLabel;
        private Aga.Controls.Tree.TreeColumn colCount;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeItem;
        private Aga.Controls.Tree.NodeControls.NodeTextBox nodeCount;
        private System.Windows.Forms.SplitContainer splitMain;
        private Aga.Controls.Tree.TreeViewAdv treeView;
        private System.Windows.Forms.SplitContainer splitBottom;
        private RichTextBoxCtrlFix txtLeftFormula;
		private RichTextBoxCtrlFix txtRightFormula;
        private TextBoxCtrlFix txtLeftTitle;
		private TextBoxCtrlFix txtRightTitle;
        private MenuButton btnMenu;
        private System.Windows.Forms.ContextMenuStrip menuActions;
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
        private ToolStripMenuItem miExpandCollapseAll;
        private ToolStripMenuItem miReselect;
        private ToolStripMenuItem miEditFormula;
        private ToolStripSeparator toolStripSeparator3;
        private Button btnCopy;
        private ToolTip tipCopy;
    }
}
