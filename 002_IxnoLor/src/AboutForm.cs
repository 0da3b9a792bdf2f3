/*
 * Shows a modal about dialog owned by the application window, with the product name, version,
 * description and licence button. The constructor builds the controls, replaces the logo with a
 * DPI-scaled image and fills in the text. The licence button runs the licence action and then
 * refills that text, so the trial marker follows the new status.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Lormevia.Common;
using Lormevia.Controls;
using IxnoLor.Licensing;

namespace IxnoLor {
	internal class AboutForm : Form {

		private IContainer components;
		private Label labelSoftware;
		private Label labelVersion;
		private Label label3;
		private Label labelCopyright;
		private PictureBox pictureBox1;
		private Label label5;
		private LinkLabel linkLormevia;
		private Label label2;
		private LinkLabel linkSupport;
		private Button _buttonOK;
		private Label label8;
		private Label label9;
		private LineSeparator lineSeparatorControl1;
		private FlatButton buttonLicence;

		/// <summary>
		/// The using block disposes the form as soon as the modal dialog closes.
		/// </summary>
		public static void ShowWindow() {
			using (AboutForm d = new AboutForm()) {
				d.ShowDialog(App.Window);
			}
		}
		private AboutForm() {
			InitializeComponent();
			pictureBox1.Image = App.GetDpiScaledImage("Lormevia", 32);
			PopulateInfo();
		}

		private void PopulateInfo() {
			// Any status other than Activated appends the trial suffix to the name.
			labelSoftware.Text = "IxnoLor" + (Licence.Status == LicenceStatus.Activated ? "" : " - TRIAL COPY");
			labelVersion.Text = "Version " + App.Version.ToText();
			buttonLicence.Text = Ribbon.GetLabel(RibbonId.LicenceButton);
		}

		private void linkLormevia_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			Process.Start("http://www.addin-vendor.example");
		}
		private void linkSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			Process.Start("mailto:support@addin-vendor.example");
		}
		private void licenceButton_Click(object sender, EventArgs e) {
			ErrorHandler.EntryPoint(() => {
				Manager.ActivateOrShowDetails();
				// Refilling after the licence action lets the name label drop or keep the trial
				// suffix without reopening the dialog.
				PopulateInfo();
			});
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The designer image and the placeholder trial and version text set here are overwritten
		/// by the constructor afterwards. The OK button is both AcceptButton and CancelButton, so
		/// Enter and Escape each close the dialog.
		/// </summary>
		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(AboutForm));
			labelSoftware = new Label();
			labelVersion = new Label();
			label3 = new Label();
			labelCopyright = new Label();
			pictureBox1 = new PictureBox();
			label5 = new Label();
			linkLormevia = new LinkLabel();
			label2 = new Label();
			linkSupport = new LinkLabel();
			_buttonOK = new Button();
			label8 = new Label();
			label9 = new Label();
			buttonLicence = new FlatButton();
			lineSeparatorControl1 = new LineSeparator();
			((ISupportInitialize)pictureBox1).BeginInit();
			SuspendLayout();
			// 
			// labelSoftware
			// 
			labelSoftware.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			labelSoftware.AutoSize = true;
			labelSoftware.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			labelSoftware.Location = new Point(66, 9);
			labelSoftware.Margin = new Padding(3, 5, 3, 3);
			labelSoftware.Name = "labelSoftware";
			labelSoftware.Size = new Size(173, 15);
			labelSoftware.TabIndex = 0;
			labelSoftware.Text = "IxnoLor - TRIAL COPY";
			// 
			// labelVersion
			// 
			labelVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			labelVersion.AutoSize = true;
			labelVersion.Location = new Point(66, 25);
			labelVersion.Name = "labelVersion";
			labelVersion.Size = new Size(45, 15);
			labelVersion.TabIndex = 0;
			labelVersion.Text = "Version";
			// 
			// label3
			// 
			label3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label3.AutoSize = true;
			label3.Location = new Point(66, 47);
			label3.Margin = new Padding(3, 7, 3, 0);
			label3.Name = "label3";
			label3.Size = new Size(261, 15);
			label3.TabIndex = 0;
			label3.Text = "Worksheet analysis add-in for Microsoft® Excel.";
			// 
			// labelCopyright
			// 
			labelCopyright.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			labelCopyright.AutoSize = true;
			labelCopyright.Location = new Point(66, 63);
			labelCopyright.Margin = new Padding(3, 1, 3, 0);
			labelCopyright.Name = "labelCopyright";
			labelCopyright.Size = new Size(263, 15);
			labelCopyright.TabIndex = 0;
			labelCopyright.Text = "Copyright © 2026 Lormevia Ltd. All rights reserved.";
			// 
			// pictureBox1
			// 
			pictureBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
			pictureBox1.Location = new Point(6, 11);
			pictureBox1.Margin = new Padding(3, 7, 3, 3);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new Size(57, 32);
			pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
			pictureBox1.TabIndex = 1;
			pictureBox1.TabStop = false;
			// 
			// label5
			// 
			label5.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label5.AutoSize = true;
			label5.Location = new Point(66, 120);
			label5.Margin = new Padding(3, 7, 3, 3);
			label5.Name = "label5";
			label5.Size = new Size(52, 15);
			label5.TabIndex = 0;
			label5.Text = "Website:";
			// 
			// linkLormevia
			// 
			linkLormevia.ActiveLinkColor = Color.Blue;
			linkLormevia.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			linkLormevia.AutoSize = true;
			linkLormevia.LinkBehavior = LinkBehavior.AlwaysUnderline;
			linkLormevia.LinkColor = Color.Blue;
			linkLormevia.Location = new Point(135, 120);
			linkLormevia.Name = "linkLormevia";
			linkLormevia.Size = new Size(98, 15);
			linkLormevia.TabIndex = 2;
			linkLormevia.TabStop = true;
			linkLormevia.Text = "www.addin-vendor.example";
			linkLormevia.VisitedLinkColor = Color.Blue;
			linkLormevia.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLormevia_LinkClicked);
			// 
			// label2
			// 
			label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label2.AutoSize = true;
			label2.Location = new Point(66, 138);
			label2.Margin = new Padding(3, 0, 3, 12);
			label2.Name = "label2";
			label2.Size = new Size(52, 15);
			label2.TabIndex = 0;
			label2.Text = "Support:";
			// 
			// linkSupport
			// 
			linkSupport.ActiveLinkColor = Color.Blue;
			linkSupport.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			linkSupport.AutoSize = true;
			linkSupport.LinkBehavior = LinkBehavior.AlwaysUnderline;
			linkSupport.LinkColor = Color.Blue;
			linkSupport.Location = new Point(135, 138);
			linkSupport.Name = "linkSupport";
			linkSupport.Size = new Size(120, 15);
			linkSupport.TabIndex = 3;
			linkSupport.TabStop = true;
			linkSupport.Text = "support@addin-vendor.example";
			linkSupport.VisitedLinkColor = Color.Blue;
			linkSupport.LinkClicked += new LinkLabelLinkClickedEventHandler(linkSupport_LinkClicked);
			// 
			// _buttonOK
			// 
			_buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			_buttonOK.DialogResult = DialogResult.Cancel;
			_buttonOK.Location = new Point(271, 175);
			_buttonOK.Name = "_buttonOK";
			_buttonOK.Size = new Size(76, 24);
			_buttonOK.TabIndex = 0;
			_buttonOK.Text = "OK";
			_buttonOK.UseVisualStyleBackColor = true;
			// 
			// label8
			// 
			label8.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			label8.AutoSize = true;
			label8.Location = new Point(6, 169);
			label8.Margin = new Padding(3, 3, 3, 0);
			label8.Name = "label8";
			label8.Size = new Size(235, 15);
			label8.TabIndex = 0;
			label8.Text = "This software is protected by copyright law.";
			// 
			// label9
			// 
			label9.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			label9.AutoSize = true;
			label9.Location = new Point(6, 185);
			label9.Margin = new Padding(3, 1, 3, 0);
			label9.Name = "label9";
			label9.Size = new Size(214, 15);
			label9.TabIndex = 0;
			label9.Text = "Unauthorised distribution is prohibited.";
			// 
			// buttonLicence
			// 
			buttonLicence.AutoSize = true;
			buttonLicence.FlatAppearance.BorderColor = SystemColors.ButtonShadow;
			buttonLicence.FlatAppearance.BorderSize = 0;
			buttonLicence.FlatAppearance.CheckedBackColor = Color.FromArgb(153, 204, 255);
			buttonLicence.FlatAppearance.MouseDownBackColor = SystemColors.GradientActiveCaption;
			buttonLicence.FlatAppearance.MouseOverBackColor = SystemColors.GradientInactiveCaption;
			buttonLicence.FlatStyle = FlatStyle.Flat;
			buttonLicence.Location = new Point(68, 89);
			buttonLicence.Margin = new Padding(3, 11, 3, 0);
			buttonLicence.MaximumSize = new Size(1000, 24);
			buttonLicence.Name = "buttonLicence";
			buttonLicence.Size = new Size(57, 24);
			buttonLicence.TabIndex = 1;
			buttonLicence.Text = "License";
			buttonLicence.UseVisualStyleBackColor = true;
			buttonLicence.Click += new EventHandler(licenceButton_Click);
			// 
			// lineSeparatorControl1
			// 
			lineSeparatorControl1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			lineSeparatorControl1.Location = new Point(4, 162);
			lineSeparatorControl1.Margin = new Padding(1, 1, 3, 0);
			lineSeparatorControl1.Name = "lineSeparatorControl1";
			lineSeparatorControl1.Padding = new Padding(0, 1, 0, 0);
			lineSeparatorControl1.Size = new Size(342, 4);
			lineSeparatorControl1.TabIndex = 5;
			// 
			// AboutForm
			// 
			AcceptButton = _buttonOK;
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			CancelButton = _buttonOK;
			ClientSize = new Size(352, 207);
			Controls.Add(buttonLicence);
			Controls.Add(lineSeparatorControl1);
			Controls.Add(label9);
			Controls.Add(label8);
			Controls.Add(_buttonOK);
			Controls.Add(linkSupport);
			Controls.Add(linkLormevia);
			Controls.Add(pictureBox1);
			Controls.Add(labelCopyright);
			Controls.Add(label3);
			Controls.Add(label2);
			Controls.Add(label5);
			Controls.Add(labelVersion);
			Controls.Add(labelSoftware);
			Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AboutForm";
			Padding = new Padding(3, 4, 3, 4);
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "About IxnoLor";
			((ISupportInitialize)pictureBox1).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

	}

}
