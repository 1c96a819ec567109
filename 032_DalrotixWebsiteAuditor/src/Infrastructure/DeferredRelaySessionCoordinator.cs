using Dalrotix.WebsiteAuditor.Abstractions.Relay;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Adapts the <see cref="IRelaySession" /> into the narrow <see cref="IDesktopRelaySessionCoordinator" />.
	/// <para>
	/// Like <see cref="RelayInstallationIdProvider" />, the session is resolved lazily through an injected accessor
	/// each time the call runs. Whenever no session exists the call is a no-op.
	/// </para>
	/// </summary>
	public sealed class DeferredRelaySessionCoordinator : IDesktopRelaySessionCoordinator
	{
		private readonly Func<IRelaySession?> _session;

		public DeferredRelaySessionCoordinator(Func<IRelaySession?> session) =>
			this._session = session ?? throw new ArgumentNullException(nameof(session));

		public Task StopAndDrainAsync(CancellationToken cancellationToken = default)
		{
			var session = this._session();

			return session != null ? session.StopAndDrainAsync(cancellationToken) : Task.CompletedTask;
		}
	}
}
