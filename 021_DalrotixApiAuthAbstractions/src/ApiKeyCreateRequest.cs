namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>Request to create a new API key.</summary>
/// <param name="Name">Human-readable name for display in the UI.</param>
/// <param name="Type">
/// <see cref="F:Dalrotix.Api.Auth.Abstractions.ApiKeyType.UserKey"/> — PAT, Bearer auth only.
/// <see cref="F:Dalrotix.Api.Auth.Abstractions.ApiKeyType.PublicKey"/> — Public key + Secret pair for basic auth.
/// </param>
/// <param name="Scopes">
/// Scopes the key is allowed to exercise.
/// Keys without any scope cannot do anything. No implicit "all scopes" grant.
/// </param>
public sealed record ApiKeyCreateRequest(string Name, ApiKeyType Type, IReadOnlyList<string> Scopes);
