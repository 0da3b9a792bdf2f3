/*
 * Drains a BackgroundTaskQueue on the background loop and runs each work item in turn with the
 * stop token. While the loop runs, the queue is marked connected so callers may enqueue. The
 * finally clears that flag on any exit, including cancellation.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Lormevia.Common;

namespace Lormevia.Common.BackgroundService;

public class QueuedHostedService : BackgroundService
{
    public QueuedHostedService(BackgroundTaskQueue taskQueue)
    {
        TaskQueue = taskQueue;
    }
    static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public BackgroundTaskQueue TaskQueue { get; }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try
        {
            log.Info("Background service is running.");
            TaskQueue.ConnectedToService = true;

            while(!stop.IsCancellationRequested)
            {
                // Once stop is signalled, this await throws OperationCanceledException, which
                // leaves through finally rather than through the loop test.
                var workItem = await TaskQueue.DequeueAsync(stop);

                try
                {
                    // A failing item is logged and handed to the error handler, so the items after
                    // it still run.
                    await workItem(stop);
                }
                catch(Exception ex)
                {
                    log.Error($"Error in background task");
                    ErrorHandler.Handle(ex);
                }
            }
        }
        finally
        {
            TaskQueue.ConnectedToService = false;
            log.Info("Background service stopped");
        }
    }
}
