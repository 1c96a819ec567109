/*
 * A single async stop-and-drain call that takes a cancellation token defaulting to none.
 */
#nullable enable

using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Relay;

public interface IDesktopRelaySessionCoordinator
{
	Task StopAndDrainAsync(CancellationToken cancellationToken = default);
}
