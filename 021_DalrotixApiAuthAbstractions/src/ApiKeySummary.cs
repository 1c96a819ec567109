namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Stored API key — never contains the plaintext secret.
/// SecretHash is excluded from all serialisation paths; it only lives in the DB.
/// </summary>
public sealed record ApiKeySummary(
    string Id,
    string Name,
    ApiKeyType Type,
    IReadOnlyList<string> Scopes,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastUsedAtUtc,
    DateTimeOffset? RevokedAtUtc);
