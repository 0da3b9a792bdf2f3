/*
 * Holds the state shown by a comparison progress form (task name, found count, value against
 * maximum, status and skip token) and builds that form, passing on its two header texts and
 * skip-button setting.
 */
using Lormevia.Common;
using System.Threading;

namespace IxnoLor.Features.Comparison
{
  internal class ProgressInfo : IProgressFormFactory<ProgressInfo>
  {
    public string TaskName = "";
    public string TaskHeader { get; set; } = "Current task:";
    public string FoundHeader { get; set; } = "Differences found:";
    public bool ShowSkipButton { get; set; } = true;
    public ProgressStatus Status;
    public int ItemsFound;
    public long Value;
    public long Maximum;
    public CancellationTokenSource SkipTask;
    public ProgressForm<ProgressInfo> CreateForm()
    {
      return new ProgressForm() { TaskHeader = this.TaskHeader, FoundHeader = this.FoundHeader, ShowSkipButton = this.ShowSkipButton };
    }
  }
}
