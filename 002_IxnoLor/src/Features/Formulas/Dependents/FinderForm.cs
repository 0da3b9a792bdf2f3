/*
 * Progress dialog for the search: it shows the current phase, how many selected cells were
 * processed out of the total, and how many related cells were found. Its single button either
 * stops or cancels depending on the phase. The last info received is kept so the button handler
 * can change its status and report it back to the form.
 */
using Lormevia.Common;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace IxnoLor.Features.Formulas.Dependents
{
    internal class FinderForm : ProgressForm<FinderProgressInfo>
    {
        #region Private vars

        private LaunchType _type;
        private CollectionStatus _oldStatus;
        private FinderProgressInfo _info = new FinderProgressInfo();
        private System.ComponentModel.IContainer components;
        private ProgressBar _progressBar;
        private Label _labelFound;
        private Label _labelFoundText;
        private Label _labelStatus;
        private Button _buttonCancel;
        private Label label2;
        private Label _labelCellsProcessed;

        #endregion


        #region Constructor

        public FinderForm(LaunchParams launchParams)
        {
            InitializeComponent();
            _type = launchParams.LaunchType;
            // Wording follows the launch type, e.g. "Precedent cells found:" in precedents mode.
            _labelFoundText.Text = $"{(_type == LaunchType.Dependents ? "Dependent" : "Precedent")} cells found:";
        }

        #endregion


        #region Public methods

        public override void ReportProgress(FinderProgressInfo info)
        {
            // The status label is rewritten only when the phase changes.
            if (info.Status != _oldStatus)
            {
                _oldStatus = info.Status;
                if (info.Status == CollectionStatus.LookingForCells)
                {
                    _labelStatus.Text = _type == LaunchType.Dependents ? 
                        "Looking for dependent cells..." : "Looking for precedent cells...";
                }
                else
                {
                    _labelStatus.Text = DescriptionHelper.GetDescription(info.Status);
                }
            }

            // Integer percentage, e.g. 1,242 of 5,000 gives 124,200 / 5,000 = 24%; a total of 0
            // shows 0% instead of dividing by zero.
            _labelCellsProcessed.Text =
                 $"{info.CellsProcessed:#,##0} of {info.TotalCells:#,##0} ({(info.TotalCells > 0 ? info.CellsProcessed * 100 / info.TotalCells : 0):0}%)";
            _labelFound.Text = $"{info.ReferencesFound:#,##0}";
            _info = info;
        }

        #endregion


        #region Event hanlders

        private void _buttonCancel_Click(object sender, EventArgs e)
        {
            // While looking for cells the button shows Stopping after calling Stop; in any other
            // phase it shows Cancelling before calling Cancel.
            if (_info.Status == CollectionStatus.LookingForCells)
            {
                // There are currently no changes; it is safe to cancel right now
                _info.Status = CollectionStatus.Stopping;
                Stop();
                ReportProgress(_info);
            }
            else
            {
                _info.Status = CollectionStatus.Cancelling;
                ReportProgress(_info);
                Cancel();
            }
        }

        private void FinderForm_Shown(object sender, EventArgs e)
        {
            // Replaces the label texts set in InitializeComponent with the stored info once the
            // form is visible.
            ReportProgress(_info);
        }

        #endregion


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            _progressBar = new System.Windows.Forms.ProgressBar();
            _labelFound = new System.Windows.Forms.Label();
            _labelFoundText = new System.Windows.Forms.Label();
            _labelStatus = new System.Windows.Forms.Label();
            _buttonCancel = new System.Windows.Forms.Button();
            label2 = new System.Windows.Forms.Label();
            _labelCellsProcessed = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // _progressBar
            // 
            _progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _progressBar.Location = new System.Drawing.Point(9, 28);
            _progressBar.Margin = new System.Windows.Forms.Padding(6, 3, 4, 9);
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
            _labelStatus.Margin = new System.Windows.Forms.Padding(3, 5, 3, 1);
            _labelStatus.Name = "_labelStatus";
            _labelStatus.Size = new System.Drawing.Size(67, 15);
            _labelStatus.TabIndex = 7;
            _labelStatus.Text = "Preparing...";
            // 
            // _buttonCancel
            // 
            _buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _buttonCancel.Location = new System.Drawing.Point(222, 93);
            _buttonCancel.Margin = new System.Windows.Forms.Padding(6, 6, 3, 3);
            _buttonCancel.Name = "_buttonCancel";
            _buttonCancel.Size = new System.Drawing.Size(76, 24);
            _buttonCancel.TabIndex = 0;
            _buttonCancel.Text = "Stop";
            _buttonCancel.UseVisualStyleBackColor = true;
            _buttonCancel.Click += _buttonCancel_Click;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(6, 57);
            label2.Margin = new System.Windows.Forms.Padding(3, 0, 3, 6);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(136, 15);
            label2.TabIndex = 7;
            label2.Text = "Selected cells processed:";
            // 
            // _labelCellsProcessed
            // 
            _labelCellsProcessed.AutoSize = true;
            _labelCellsProcessed.Location = new System.Drawing.Point(148, 57);
            _labelCellsProcessed.Margin = new System.Windows.Forms.Padding(3, 0, 3, 6);
            _labelCellsProcessed.Name = "_labelCellsProcessed";
            _labelCellsProcessed.Size = new System.Drawing.Size(132, 15);
            _labelCellsProcessed.TabIndex = 8;
            _labelCellsProcessed.Text = "1,242 of 1,413,123 (23%)";
            // 
            // FinderForm
            // 
            AcceptButton = _buttonCancel;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new System.Drawing.Size(304, 124);
            Controls.Add(_progressBar);
            Controls.Add(_buttonCancel);
            Controls.Add(_labelCellsProcessed);
            Controls.Add(_labelFound);
            Controls.Add(label2);
            Controls.Add(_labelFoundText);
            Controls.Add(_labelStatus);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "FinderForm";
            Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "IxnoLor";
            Shown += FinderForm_Shown;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
