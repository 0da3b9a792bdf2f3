/*
 * Shows the progress of a comparison run. ReportProgress takes a ProgressInfo snapshot, updates
 * only the controls whose values changed since the last call, and keeps that snapshot in _old. The
 * Stop button reads and edits _old to choose between a first-press stop and a cancel. The Skip
 * button cancels the snapshot's SkipTask.
 */
using Lormevia.Common;
using System;
using System.Windows.Forms;

namespace IxnoLor.Features.Comparison
{
    internal class ProgressForm : ProgressForm<ProgressInfo>
    {
        /// <summary>
        /// The bar's range is fixed at 1000 steps so that long values fit an int. For example,
        /// Value 50,000 of Maximum 200,000 gives 1000 / 200000 * 50000 = 250.
        /// </summary>
        const double ScaledMax = 1000;

        /// <summary>
        /// These cached values from the previous report let ReportProgress skip updating controls
        /// whose data has not changed.
        /// </summary>
        ProgressStatus _oldStatus = default(ProgressStatus);
        long _oldMaximum = 0;
        long _oldValue = 0;
        bool _oldSkippable = false;

        private System.ComponentModel.IContainer components;
        private ProgressBar progressBar;
        private Label labelFound;
        private Label labelFoundHeader;
        private Label labelStatus;
        private Button btnStop;
        private Label labelTaskHeader;
        private TextBox txtTask;
        private Button btnSkip;

        public string TaskHeader
        {
            get { return labelTaskHeader.Text; }
            set { labelTaskHeader.Text = value; }
        }

        public string FoundHeader
        {
            get { return labelFoundHeader.Text; }
            set { labelFoundHeader.Text = value; }
        }

        public bool ShowSkipButton { get; set; } = true;

        /// <summary>
        /// Holds the last reported snapshot; the Stop and Skip handlers read it and change its
        /// Status.
        /// </summary>
        private ProgressInfo _old = new ProgressInfo();

        public ProgressForm()
        {
            InitializeComponent();

            // The window can widen up to 2000 pixels but keeps its designed height, and it cannot
            // shrink below its initial size.
            MaximumSize = new System.Drawing.Size(2000, Height);
            MinimumSize = Size;

            // The bar shows a marquee until a report arrives with a positive Maximum.
            progressBar.Style = ProgressBarStyle.Marquee;
        }

        public override void ReportProgress(ProgressInfo info)
        {
            if (info.Status != _oldStatus)
            {
                _oldStatus = info.Status;
                labelStatus.Text = _oldStatus.GetDescription();
            }

            if (info.Maximum != _oldMaximum)
            {
                _oldMaximum = info.Maximum;

                // A Maximum of zero or less means the total is unknown.
                if (info.Maximum <= 0)
                    progressBar.Style = ProgressBarStyle.Marquee;
                else
                {
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Maximum = (int)ScaledMax; // Accuracy for a 200K+ rows 10x5 sheet is ~ 0.4%
                }
            }

            // The Maximum > 0 guard keeps the scaling below from dividing by zero.
            if (info.Maximum > 0 && info.Value != _oldValue)
            {
                _oldValue = info.Value;
                progressBar.Value = (int)(ScaledMax / info.Maximum * info.Value);
            }

            // The Skip button is enabled only while the snapshot carries a SkipTask.
            if (_oldSkippable != (info.SkipTask != null))
            {
                _oldSkippable = info.SkipTask != null;
                btnSkip.Enabled = _oldSkippable;
            }

            txtTask.Text= info.TaskName;
            labelFound.Text = info.ItemsFound.ToString("N0");

            _old = info;
        }

        private void BtnStop_Click(object sender, EventArgs e)
        {
            // If the form is already Stopped, or the run has not started, is preparing or is
            // stopping, the press cancels. Otherwise the first press stops and relabels the button
            // so that the next press cancels.
            if (Stopped || _old.Status == ProgressStatus.NotStarted || _old.Status == ProgressStatus.Preparing || _old.Status == ProgressStatus.Stopping)
            {
                _old.Status = ProgressStatus.Cancelling;
                // Reporting before Cancel makes the status label show Cancelling first.
                ReportProgress(_old);
                Cancel();
            }
            else
            {
                _old.Status = ProgressStatus.Stopping;
                Stop();
                btnStop.Text = "Cancel";
                ReportProgress(_old);
            }
        }

        private void BtnSkip_Click(object sender, EventArgs e)
        {
            // Does nothing when the last snapshot has no SkipTask.
            _old.SkipTask?.Cancel();
        }

        private void ProgressForm_Load(object sender, EventArgs e)
        {
            // Visibility is applied at Load, so a ShowSkipButton value set after construction but
            // before showing still takes effect.
            btnSkip.Visible = ShowSkipButton;
        }

        private void InitializeComponent()
        {
            progressBar = new ProgressBar();
            labelFound = new Label();
            labelFoundHeader = new Label();
            labelStatus = new Label();
            btnStop = new Button();
            labelTaskHeader = new Label();
            txtTask = new TextBox();
            btnSkip = new Button();
            SuspendLayout();
            // 
            // progressBar
            // 
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Location = new System.Drawing.Point(8, 28);
            progressBar.Margin = new Padding(5, 3, 4, 9);
            progressBar.Name = "progressBar";
            progressBar.Size = new System.Drawing.Size(289, 20);
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.TabIndex = 6;
            // 
            // labelFound
            // 
            labelFound.AutoSize = true;
            labelFound.Location = new System.Drawing.Point(116, 78);
            labelFound.Name = "labelFound";
            labelFound.Size = new System.Drawing.Size(46, 15);
            labelFound.TabIndex = 8;
            labelFound.Text = "523,532";
            // 
            // labelFoundHeader
            // 
            labelFoundHeader.AutoSize = true;
            labelFoundHeader.Location = new System.Drawing.Point(6, 78);
            labelFoundHeader.Name = "labelFoundHeader";
            labelFoundHeader.Size = new System.Drawing.Size(104, 15);
            labelFoundHeader.TabIndex = 7;
            labelFoundHeader.Text = "Differences found:";
            // 
            // labelStatus
            // 
            labelStatus.AutoSize = true;
            labelStatus.Location = new System.Drawing.Point(6, 9);
            labelStatus.Margin = new Padding(3, 5, 3, 1);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new System.Drawing.Size(76, 15);
            labelStatus.TabIndex = 7;
            labelStatus.Text = "Comparing...";
            // 
            // btnStop
            // 
            btnStop.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnStop.Location = new System.Drawing.Point(222, 102);
            btnStop.Margin = new Padding(5, 9, 3, 3);
            btnStop.Name = "btnStop";
            btnStop.Size = new System.Drawing.Size(76, 24);
            btnStop.TabIndex = 1;
            btnStop.Text = "&Stop";
            btnStop.UseVisualStyleBackColor = true;
            btnStop.Click += new EventHandler(BtnStop_Click);
            // 
            // labelTaskHeader
            // 
            labelTaskHeader.Location = new System.Drawing.Point(6, 57);
            labelTaskHeader.Margin = new Padding(3, 0, 3, 6);
            labelTaskHeader.Name = "labelTaskHeader";
            labelTaskHeader.Size = new System.Drawing.Size(104, 15);
            labelTaskHeader.TabIndex = 7;
            labelTaskHeader.Text = "Current task:";
            // 
            // txtTask
            // 
            txtTask.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtTask.BorderStyle = BorderStyle.None;
            txtTask.Location = new System.Drawing.Point(119, 57);
            txtTask.Name = "txtTask";
            txtTask.ReadOnly = true;
            txtTask.Size = new System.Drawing.Size(178, 16);
            txtTask.TabIndex = 9;
            txtTask.TabStop = false;
            txtTask.Text = "Sheet1";
            // 
            // btnSkip
            // 
            btnSkip.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSkip.Enabled = false;
            btnSkip.Location = new System.Drawing.Point(138, 102);
            btnSkip.Margin = new Padding(5, 9, 3, 3);
            btnSkip.Name = "btnSkip";
            btnSkip.Size = new System.Drawing.Size(76, 24);
            btnSkip.TabIndex = 0;
            btnSkip.Text = "Skip &Task";
            btnSkip.UseVisualStyleBackColor = true;
            btnSkip.Click += new EventHandler(BtnSkip_Click);
            // 
            // ProgressForm
            // 
            AcceptButton = btnStop;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(304, 133);
            Controls.Add(txtTask);
            Controls.Add(progressBar);
            Controls.Add(btnSkip);
            Controls.Add(btnStop);
            Controls.Add(labelFound);
            Controls.Add(labelTaskHeader);
            Controls.Add(labelFoundHeader);
            Controls.Add(labelStatus);
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Name = "ProgressForm";
            Padding = new Padding(3, 4, 3, 4);
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Show;
            StartPosition = FormStartPosition.CenterParent;
            Text = "IxnoLor";
            Load += new EventHandler(ProgressForm_Load);
            ResumeLayout(false);
            PerformLayout();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }
    }
}
