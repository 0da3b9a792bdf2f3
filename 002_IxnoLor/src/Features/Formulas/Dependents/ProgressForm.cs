/*
 * A WinForms progress dialog for a dependent- or precedent-cell search, driven by the ProgressInfo
 * given to the constructor. ReportProgress reads that stored instance rather than its argument,
 * rewrites the status text only when the status changes, and refreshes the processed and found
 * counts each call. The button works in two steps: the first click while looking for cells calls
 * Stop and becomes "Cancel", and a later click calls Cancel and disables it.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lormevia.Common;

namespace IxnoLor.Features.Formulas.Dependents
{
    class ProgressForm : ProgressForm<ProgressInfo>
    {
        readonly ProgressInfo _info;
        /// <summary>
        /// Last status shown. It starts at the enum's default value, and ReportProgress compares
        /// against it so the status label is rewritten only on a change.
        /// </summary>
        private CollectionStatus _oldStatus;

        public ProgressForm(ProgressInfo info)
        {
            InitializeComponent();
            _info = info;
            _labelFoundText.Text =
                $"{(info.LaunchType == LaunchType.Dependents ? "Dependent" : "Precedent")} cells found:";
        }

        public override void ReportProgress(ProgressInfo info)
        {
            if (_info.Status != _oldStatus)
            {
                _oldStatus = _info.Status;
                if (_info.Status == CollectionStatus.LookingForCells)
                {
                    _labelStatus.Text = _info.LaunchType == LaunchType.Dependents
                        ? "Looking for dependent cells..."
                        : "Looking for precedent cells...";
                }
                else
                {
                    _labelStatus.Text = DescriptionHelper.GetDescription(_info.Status, null);
                }
            }

            // The percentage is computed in long to avoid overflow and is 0 when TotalCells is 0;
            // for example, 250 of 1,000 gives 25000 / 1000 = 25%.
            _labelCellsProcessed.Text =
                $"{_info.CellsProcessed:#,##0} of {_info.TotalCells:#,##0} ({(_info.TotalCells > 0 ? _info.CellsProcessed * 100L / _info.TotalCells : 0):0}%)";
            _labelFound.Text = $@"{_info.ReferencesFound:#,##0}";
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Stop();
            // Renaming the button sends the next click to the else branch, because Status is now
            // Stopping.
            if (_info.Status == CollectionStatus.LookingForCells)
            {
                _info.Status = CollectionStatus.Stopping;
                btnCancel.Text = @"Cancel";
                ReportProgress(_info);
            }
            else
            {
                // Disabling the button afterwards keeps Cancel from being requested twice.
                Cancel();
                _info.Status = CollectionStatus.Cancelling;
                ReportProgress(_info);
                btnCancel.Enabled = false;
            }
        }

        #region Auto Generated Designer Code

        IContainer components;
        private ProgressBar _progressBar;
        private Label _labelFound;
        private Label _labelFoundText;
        private Label _labelStatus;
        private Button btnCancel;
        private Label label2;
        private Label _labelCellsProcessed;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _progressBar = new System.Windows.Forms.ProgressBar();
            _labelFound = new System.Windows.Forms.Label();
            _labelFoundText = new System.Windows.Forms.Label();
            _labelStatus = new System.Windows.Forms.Label();
            btnCancel = new System.Windows.Forms.Button();
            label2 = new System.Windows.Forms.Label();
            _labelCellsProcessed = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // _progressBar
            // 
            _progressBar.Anchor = ((AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            _progressBar.Location = new System.Drawing.Point(9, 28);
            _progressBar.Margin = new Padding(6, 3, 4, 9);
            _progressBar.Name = "_progressBar";
            _progressBar.Size = new System.Drawing.Size(288, 20);
            _progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            _progressBar.TabIndex = 6;
            // 
            // _labelFound
            // 
            _labelFound.AutoSize = true;
            _labelFound.Location = new System.Drawing.Point(148, 78);
            _labelFound.Name = "_labelFound";
            _labelFound.Size = new System.Drawing.Size(46, 15);
            _labelFound.TabIndex = 8;
            _labelFound.Text = "523,532";
            // 
            // _labelFoundText
            // 
            _labelFoundText.AutoSize = true;
            _labelFoundText.Location = new System.Drawing.Point(6, 78);
            _labelFoundText.Name = "_labelFoundText";
            _labelFoundText.Size = new System.Drawing.Size(129, 15);
            _labelFoundText.TabIndex = 7;
            _labelFoundText.Text = "Dependent cells found:";
            // 
            // _labelStatus
            // 
            _labelStatus.AutoSize = true;
            _labelStatus.Location = new System.Drawing.Point(6, 9);
            _labelStatus.Margin = new Padding(3, 5, 3, 1);
            _labelStatus.Name = "_labelStatus";
            _labelStatus.Size = new System.Drawing.Size(67, 15);
            _labelStatus.TabIndex = 7;
            _labelStatus.Text = "Preparing...";
            // 
            // btnCancel
            // 
            btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            btnCancel.Location = new System.Drawing.Point(222, 93);
            btnCancel.Margin = new Padding(6, 6, 3, 3);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(76, 24);
            btnCancel.TabIndex = 0;
            btnCancel.Text = "Stop";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += ButtonCancel_Click;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(6, 57);
            label2.Margin = new Padding(3, 0, 3, 6);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(136, 15);
            label2.TabIndex = 7;
            label2.Text = "Selected cells processed:";
            // 
            // _labelCellsProcessed
            // 
            _labelCellsProcessed.AutoSize = true;
            _labelCellsProcessed.Location = new System.Drawing.Point(148, 57);
            _labelCellsProcessed.Margin = new Padding(3, 0, 3, 6);
            _labelCellsProcessed.Name = "_labelCellsProcessed";
            _labelCellsProcessed.Size = new System.Drawing.Size(132, 15);
            _labelCellsProcessed.TabIndex = 8;
            _labelCellsProcessed.Text = "1,242 of 1,413,123 (23%)";
            // 
            // ProgressForm
            // 
            AcceptButton = btnCancel;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(304, 124);
            Controls.Add(_progressBar);
            Controls.Add(btnCancel);
            Controls.Add(_labelCellsProcessed);
            Controls.Add(_labelFound);
            Controls.Add(label2);
            Controls.Add(_labelFoundText);
            Controls.Add(_labelStatus);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            Name = "ProgressForm";
            Padding = new Padding(3, 4, 3, 4);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = @"IxnoLor";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
