using Dalrotix.WebsiteAuditor.Abstractions.Relay;

namespace Dalrotix.WebsiteAuditor.Infrastructure
{
	/// <summary>
	/// Adapts the <see cref="IRelaySession" /> into the narrow <see cref="IRelayInstallationIdProvider" /> that
	/// <see cref="RelayProofGuard" /> depends on. The session is resolved lazily through an injected accessor on each
	/// call, and <see langword="null" /> is returned while no session is available.
	/// </summary>
	public sealed class RelayInstallationIdProvider : IRelayInstallationIdProvider
	{
		private readonly Func<IRelaySession?> _session;

		public RelayInstallationIdProvider(Func<IRelaySession?> session) =>
			this._session = session ?? throw new ArgumentNullException(nameof(session));

		public string? GetRelayInstallationId() => this._session()?.GetRelayInstallationId();
	}
}
