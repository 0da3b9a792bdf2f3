using System.Threading;
using System.Windows.Forms;

namespace Lormevia.Common
{
    /// <summary>
    /// Progress window of a LongAction: shows reports and lets the user stop the work (keep what
    /// is done) or cancel it.
    /// </summary>
    public abstract class ProgressForm<TInfo> : Form
    {
        public CancellationTokenSource CancelCTS { get; set; }
        public CancellationTokenSource StopCTS { get; set; }

        public bool Stopped => StopCTS?.IsCancellationRequested ?? false;
        public bool Cancelled => CancelCTS?.IsCancellationRequested ?? false;

        public abstract void ReportProgress(TInfo info);

        public void Stop() => StopCTS?.Cancel();

        public void Cancel() => CancelCTS?.Cancel();
    }
}
