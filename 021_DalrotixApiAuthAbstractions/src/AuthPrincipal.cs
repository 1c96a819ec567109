namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Authenticated caller identity derived from either an API key or a JWT access token.
/// Contains no secret material.
/// </summary>
public sealed record AuthPrincipal(
    string SubjectId,
    string? DisplayName,
    AuthCredentialKind CredentialKind,
    string? CredentialId,
    IReadOnlySet<string> Scopes);
