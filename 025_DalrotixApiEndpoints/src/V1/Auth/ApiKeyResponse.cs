/*
 * Public API key shape; last-use and revocation times may be null.
 */
namespace Dalrotix.Api.Endpoints.V1.Auth;

public sealed record ApiKeyResponse(
    string Id,
    string Name,
    string Type,
    IReadOnlyList<string> Scopes,
    string CreatedAt,
    string? LastUsedAt,
    string? RevokedAt);
