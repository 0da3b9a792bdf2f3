/*
 * Mutable progress snapshot for a task: status, name, items found, value versus maximum, skip
 * token.
 */
using System.Threading;

namespace IxnoLor.Features.Compare
{
    class ProgressInfo
    {
        public ProgressStatus Status;
        public string TaskName = "";
        public int ItemsFound;
        public long Value;
        public long Maximum;
        public CancellationTokenSource SkipTask;
    }
}
