namespace IxnoLor.Licensing
{
    partial class ExpiryMessage
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExpiryMessage));
            this.linkActivate = new System.Windows.Forms.LinkLabel();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelRenew = new System.Windows.Forms.Label();
            this.labelAdmins = new System.Windows.Forms.Label();
            this.textAdmins = new System.Windows.Forms.TextBox();
            this.pictureError = new System.Windows.Forms.PictureBox();
            this.labelMessage = new System.Windows.Forms.Label();
            this.pictureWarning = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureError)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureWarning)).BeginInit();
            this.SuspendLayout();
            // 
            // linkActivate
            // 
            this.linkActivate.ActiveLinkColor = System.Drawing.Color.RoyalBlue;
            this.linkActivate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.linkActivate.Location = new System.Drawing.Point(6, 72);
            this.linkActivate.Margin = new System.Windows.Forms.Padding(3, 6, 3, 6);
            this.linkActivate.Name = "linkActivate";
            this.linkActivate.Size = new System.Drawing.Size(372, 15);
            this.linkActivate.TabIndex = 3;
            this.linkActivate.TabStop = true;
            this.linkActivate.Text = "www.lormevia.example";
            this.linkActivate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.linkActivate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkActivate_LinkClicked);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(302, 142);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(6, 9, 3, 3);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(76, 24);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "OK";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // labelRenew
            // 
            this.labelRenew.AutoSize = true;
            this.labelRenew.Location = new System.Drawing.Point(6, 51);
            this.labelRenew.Margin = new System.Windows.Forms.Padding(3, 6, 0, 0);
            this.labelRenew.Name = "labelRenew";
            this.labelRenew.Size = new System.Drawing.Size(155, 15);
            this.labelRenew.TabIndex = 0;
            this.labelRenew.Text = "To renew it, please sign in to";
            // 
            // labelAdmins
            // 
            this.labelAdmins.AutoSize = true;
            this.labelAdmins.Location = new System.Drawing.Point(5, 93);
            this.labelAdmins.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.labelAdmins.Name = "labelAdmins";
            this.labelAdmins.Size = new System.Drawing.Size(157, 15);
            this.labelAdmins.TabIndex = 0;
            this.labelAdmins.Text = "using any of these accounts:";
            // 
            // textAdmins
            // 
            this.textAdmins.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textAdmins.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.textAdmins.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textAdmins.Location = new System.Drawing.Point(15, 114);
            this.textAdmins.Margin = new System.Windows.Forms.Padding(12, 6, 12, 3);
            this.textAdmins.Name = "textAdmins";
            this.textAdmins.ReadOnly = true;
            this.textAdmins.ScrollBars = System.Windows.Forms.ScrollBars.Horizontal;
            this.textAdmins.Size = new System.Drawing.Size(354, 16);
            this.textAdmins.TabIndex = 4;
            this.textAdmins.Text = "[email; email]";
            this.textAdmins.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.textAdmins.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TextAdmins_KeyPress);
            // 
            // pictureError
            // 
            this.pictureError.Image = ((System.Drawing.Image)(resources.GetObject("pictureError.Image")));
            this.pictureError.Location = new System.Drawing.Point(9, 10);
            this.pictureError.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
            this.pictureError.Name = "pictureError";
            this.pictureError.Size = new System.Drawing.Size(32, 32);
            this.pictureError.TabIndex = 7;
            this.pictureError.TabStop = false;
            // 
            // labelMessage
            // 
            this.labelMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelMessage.Location = new System.Drawing.Point(47, 10);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new System.Drawing.Size(331, 32);
            this.labelMessage.TabIndex = 6;
            this.labelMessage.Text = "Your IxnoLor license ID [ID] expired on [date]";
            this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pictureWarning
            // 
            this.pictureWarning.Image = ((System.Drawing.Image)(resources.GetObject("pictureWarning.Image")));
            this.pictureWarning.Location = new System.Drawing.Point(9, 10);
            this.pictureWarning.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
            this.pictureWarning.Name = "pictureWarning";
            this.pictureWarning.Size = new System.Drawing.Size(32, 32);
            this.pictureWarning.TabIndex = 7;
            this.pictureWarning.TabStop = false;
            // 
            // ExpiryMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 173);
            this.Controls.Add(this.pictureWarning);
            this.Controls.Add(this.pictureError);
            this.Controls.Add(this.labelMessage);
            this.Controls.Add(this.textAdmins);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.linkActivate);
            this.Controls.Add(this.labelAdmins);
            this.Controls.Add(this.labelRenew);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExpiryMessage";
            this.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IxnoLor License Expired";
            ((System.ComponentModel.ISupportInitialize)(this.pictureError)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureWarning)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.LinkLabel linkActivate;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label labelRenew;
        private System.Windows.Forms.Label labelAdmins;
        private System.Windows.Forms.TextBox textAdmins;
        private System.Windows.Forms.PictureBox pictureError;
        private System.Windows.Forms.Label labelMessage;
        private System.Windows.Forms.PictureBox pictureWarning;
    }
}
