using System.Collections.Immutable;

namespace Dalrotix.Api.Auth.Consent;

/// <summary>
/// A client request for a subject's consent, awaiting a decision.
/// </summary>
public sealed class PendingConsent
{
	/// <summary>
	/// Current decision state of this pending consent.
	/// </summary>
	public ConsentStatus Status { get; internal set; } = ConsentStatus.Pending;

	/// <summary>
	/// Client identifier of the requesting OAuth client.
	/// </summary>
	public required string ClientId { get; init; }

	/// <summary>
	/// Wall-clock time this pending consent was created, used for TTL eviction.
	/// </summary>
	public required DateTimeOffset CreatedUtc { get; init; }

	/// <summary>
	/// Human-readable display name for this consent.
	/// </summary>
	public required string DisplayName { get; init; }

	/// <summary>
	/// The query string of the original authorize request.
	/// </summary>
	public required string OriginalQueryString { get; init; }

	/// <summary>
	/// Subject identifier of the user whose consent this pending entry tracks.
	/// </summary>
	public required string Subject { get; init; }

	/// <summary>
	/// Scopes the client is requesting at the time of this consent.
	/// </summary>
	public required ImmutableArray<string> Scopes { get; init; }

	/// <summary>
	/// Opaque random token that identifies this pending consent.
	/// </summary>
	public required string Token { get; init; }
}
