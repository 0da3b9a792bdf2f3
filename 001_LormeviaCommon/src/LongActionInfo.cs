using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// Progress of a plain long action: a message and a count, shown by LongActionForm, which offers
    /// Stop when the work can keep what it has done and Cancel when it can be undone.
    /// </summary>
    public class LongActionInfo : ILongActionInfo, IProgressFormFactory<LongActionInfo>
    {
        public LongActionInfo()
        {
        }

        public LongActionInfo(string message) => Message = message;

        public string Message { get; set; } = "Please wait...";
        public long Maximum { get; set; }
        public long Value { get; set; }
        public bool Stoppable { get; set; }
        public bool Cancellable { get; set; } = true;

        public ILongActionInfo Copy() => (LongActionInfo)MemberwiseClone();

        public ProgressForm<LongActionInfo> CreateForm() => new LongActionForm(Stoppable, Cancellable);
    }

    /// <summary>
    /// The progress window of a LongActionInfo: its message, a bar while the maximum is known, and
    /// the Stop and Cancel buttons the work allows.
    /// </summary>
    public class LongActionForm : ProgressForm<LongActionInfo>
    {
        private readonly Label _label = new() { Location = new Point(12, 12), Size = new Size(336, 34) };
        private readonly ProgressBar _bar = new() { Location = new Point(12, 50), Size = new Size(336, 18) };

        public LongActionForm(bool stoppable, bool cancellable)
        {
            Text = App.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 112);
            Controls.Add(_label);
            Controls.Add(_bar);
            int right = 348;
            if (cancellable)
                right = AddButton("Cancel", right, Cancel);
            if (stoppable)
                AddButton("Stop", right, Stop);
        }

        private int AddButton(string text, int right, Action action)
        {
            var button = new Button { Text = text, Size = new Size(80, 26), Location = new Point(right - 80, 78) };
            button.Click += (s, e) => action();
            Controls.Add(button);
            return right - 86;
        }

        public override void ReportProgress(LongActionInfo info)
        {
            _label.Text = info.Message;
            _bar.Visible = info.Maximum > 0;
            if (info.Maximum > 0)
                _bar.Value = (int)(100 * Math.Min(info.Value, info.Maximum) / info.Maximum);
        }
    }
}
