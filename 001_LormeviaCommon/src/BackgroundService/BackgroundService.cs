/*
 * Runs a long-lived asynchronous job for the lifetime of a host. StartAsync links a private
 * cancellation source to the caller's token and launches ExecuteAsync with it. StopAsync cancels
 * that source and waits for either the job or the caller's token, and Dispose cancels without
 * waiting. StopAsync does nothing unless StartAsync has already run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lormevia.Common.BackgroundService
{
    /// <summary>
    /// https://learn.microsoft.com/en-us/dotnet/api/microsoft.extensions.hosting.backgroundservice
    /// </summary>
    public abstract class BackgroundService : IHostedService, IDisposable
    {
        private Task? _executeTask;
        private CancellationTokenSource? _stoppingCts;

        protected abstract Task ExecuteAsync(CancellationToken stoppingToken);

        public virtual Task ExecuteTask => _executeTask!;

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            _stoppingCts =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            _executeTask = ExecuteAsync(_stoppingCts.Token);
            // If ExecuteAsync finishes synchronously, its task is returned so the caller sees its
            // result or exception; otherwise start returns at once while the job keeps running.
            if (_executeTask.IsCompleted)
            {
                return _executeTask;
            }
            return Task.CompletedTask;
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_executeTask == null)
            {
                return;
            }

            try
            {
                _stoppingCts!.Cancel();
            }
            finally
            {
                // Sits in finally so the wait runs even if a cancellation callback throws. The
                // delay never ends on its own, so the wait ends only when the job completes or
                // cancellationToken fires.
                await Task.WhenAny(_executeTask, Task.Delay(Timeout.Infinite, cancellationToken))
                    .ConfigureAwait(false);
            }
        }

        public virtual void Dispose()
        {
            _stoppingCts?.Cancel();
        }
    }
}
