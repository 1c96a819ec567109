namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>Result of creating a new API key — includes the one-shot plaintext secret.</summary>
/// <param name="Summary">The stored API key metadata.</param>
/// <param name="PlaintextSecret">
/// The plaintext secret — returned exactly once at creation time.
/// Callers MUST display this to the user and never log it or persist it server-side.
/// </param>
public sealed record ApiKeyCreated(ApiKeySummary Summary, string PlaintextSecret);
