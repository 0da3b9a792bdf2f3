/*
 * Shows the flow analysis's progress reports in a small tool window and lets the user end the run.
 * ReportProgress copies each ProgressInfo into the labels and the bar, and turns the Cancel button
 * on or off. The click handler both stops and cancels through the base form, and from then on
 * reports no longer turn the button back on.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Features.CalcFlow
{
    /// <summary>
    /// Progress window of the flow analysis: the step, the sheet being read, a bar, and a Cancel
    /// button that is offered only while the step can be cancelled.
    /// </summary>
    internal class ProgressForm : ProgressForm<ProgressInfo>
    {
        /// <summary>
        /// The bar runs on a fixed scale so that long counts never overflow its int range.
        /// </summary>
        const int ScaledMax = 1000;

        public ProgressForm()
        {
            InitializeComponent();
        }

        public override void ReportProgress(ProgressInfo info)
        {
            _labelMessage.Text = info.Message;
            _labelSheet.Text = info.Sheet;
            // A maximum of zero means the total is not known yet.
            if (info.Maximum <= 0)
            {
                _progressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                // Value is clamped to 0..Maximum, then scaled; for example Value 250 of Maximum
                // 4000 gives 250 * 1000 / 4000 = 62. The arithmetic is done in long, so only the
                // result has to fit an int.
                _progressBar.Value = (int)(Math.Min(Math.Max(info.Value, 0), info.Maximum) * ScaledMax / info.Maximum);
            }
            // After a cancel the button stays disabled, even when a later report says its step can
            // be cancelled.
            if (!Cancelled)
                btnCancel.Enabled = info.Cancellable;
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            // The analysis checks the stop token, the callers the cancel token: both end it.
            Stop();
            Cancel();
            _labelMessage.Text = "Cancelling...";
            btnCancel.Enabled = false;
        }

        #region Auto Generated Designer Code

        IContainer components;
        private ProgressBar _progressBar;
        private Label _labelMessage;
        private Label _labelSheet;
        private Button btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _progressBar = new System.Windows.Forms.ProgressBar();
            _labelMessage = new System.Windows.Forms.Label();
            _labelSheet = new System.Windows.Forms.Label();
            btnCancel = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // _labelMessage
            // 
            _labelMessage.AutoSize = true;
            _labelMessage.Location = new System.Drawing.Point(6, 9);
            _labelMessage.Margin = new Padding(3, 5, 3, 1);
            _labelMessage.Name = "_labelMessage";
            _labelMessage.TabIndex = 1;
            _labelMessage.Text = "Preparing to analyze...";
            // 
            // _progressBar
            // 
            _progressBar.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            _progressBar.Location = new System.Drawing.Point(9, 28);
            _progressBar.Margin = new Padding(6, 3, 4, 9);
            _progressBar.Maximum = ScaledMax;
            _progressBar.Name = "_progressBar";
            _progressBar.Size = new System.Drawing.Size(288, 20);
            _progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            _progressBar.TabIndex = 2;
            // 
            // _labelSheet
            // 
            _labelSheet.AutoEllipsis = true;
            _labelSheet.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            _labelSheet.Location = new System.Drawing.Point(6, 57);
            _labelSheet.Margin = new Padding(3, 0, 3, 6);
            _labelSheet.Name = "_labelSheet";
            _labelSheet.Size = new System.Drawing.Size(208, 15);
            _labelSheet.TabIndex = 3;
            _labelSheet.Text = "";
            // 
            // btnCancel
            // 
            btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            btnCancel.Location = new System.Drawing.Point(222, 54);
            btnCancel.Margin = new Padding(6, 6, 3, 3);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(76, 24);
            btnCancel.TabIndex = 0;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += ButtonCancel_Click;
            // 
            // ProgressForm
            // 
            AcceptButton = btnCancel;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(304, 85);
            Controls.Add(_progressBar);
            Controls.Add(btnCancel);
            Controls.Add(_labelSheet);
            Controls.Add(_labelMessage);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Name = "ProgressForm";
            Padding = new Padding(3, 4, 3, 4);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = @"IxnoLor - Calculation Flow";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
