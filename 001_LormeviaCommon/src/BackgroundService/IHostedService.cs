/*
 * Contract for a long-running service that starts and stops, each step taking a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lormevia.Common.BackgroundService;

public interface IHostedService
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
