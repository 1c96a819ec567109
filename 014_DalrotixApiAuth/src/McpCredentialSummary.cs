namespace Dalrotix.Api.Auth;

/// <summary>
/// One MCP credential's identity metadata: its OpenIddict client id, display name, creation time, and the most
/// recent creation time of any token issued under it. Returned by <see cref="McpCredentialService.ListAsync"/> and
/// embedded in <see cref="McpCredentialCreated"/>; deliberately never carries the secret itself.
/// </summary>
/// <param name="ClientId">The credential's opaque, prefixed OpenIddict client id.</param>
/// <param name="DisplayName">The human-readable label chosen at mint time.</param>
/// <param name="CreatedAtUtc">When the credential was created, or <see langword="null"/> if it was not recorded.</param>
/// <param name="LastUsedAtUtc">The most recent token creation time across every token issued under this credential, or <see langword="null"/> if no token has ever been issued.</param>
public sealed record McpCredentialSummary(
    string ClientId,
    string? DisplayName,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? LastUsedAtUtc);
