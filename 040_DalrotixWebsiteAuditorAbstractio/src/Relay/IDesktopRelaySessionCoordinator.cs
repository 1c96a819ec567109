/*
 * Contract to stop relay sessions and drain them asynchronously, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Relay;

public interface IDesktopRelaySessionCoordinator
{
    Task StopAndDrainAsync(CancellationToken cancellationToken = default);
}
