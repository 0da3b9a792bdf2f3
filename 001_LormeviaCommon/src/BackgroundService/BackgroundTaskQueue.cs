/*
 * Keeps cancellable work items in an unbounded queue read by one consumer: callers add work with
 * QueueBackgroundWork and a hosted loop takes it with DequeueAsync. Adding work throws unless
 * ConnectedToService is true, a flag that the consuming service sets while its loop runs.
 */
using log4net;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Lormevia.Common;

namespace Lormevia.Common.BackgroundService;

public class BackgroundTaskQueue
{
    private readonly Channel<Func<CancellationToken, Task>> _queue;
    static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    internal bool ConnectedToService { get; set; }

    public BackgroundTaskQueue()
    {
        // SingleReader lets the channel assume a single consumer, so only one loop may call
        // DequeueAsync at a time.
        var options = new UnboundedChannelOptions { SingleReader = true };
        _queue = Channel.CreateUnbounded<Func<CancellationToken, Task>>(options);
    }

    public void QueueBackgroundWork(Func<CancellationToken, Task> workItem)
    {
        if(!ConnectedToService)
        {
            throw new UnexpectedException("Background service is not running");
        }

        // On an unbounded channel, TryWrite fails only once the writer is completed; the item is
        // then logged and dropped.
        if(!_queue.Writer.TryWrite(workItem))
        {
            log.Error("Failed to enqueue background work");
        }
    }

    public async Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken)
    {
        // Waits until an item arrives; cancelling the token throws OperationCanceledException.
        return await _queue.Reader.ReadAsync(cancellationToken);
    }
}
