namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Emits authentication/authorisation security events. Implementations must
/// never log raw tokens, API keys, hashes, or other secret material.
/// </summary>
public interface IAuthEventSink
{
    /// <summary>
    /// Each event carries subject and credential ids only, never secret values.
    /// </summary>
    ValueTask RecordAsync(AuthEvent authEvent, CancellationToken cancellationToken);
}
