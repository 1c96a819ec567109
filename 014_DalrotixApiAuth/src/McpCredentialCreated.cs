namespace Dalrotix.Api.Auth;

/// <summary>
/// The result of minting an MCP credential: its identity metadata plus the one-time plaintext secret.
/// <see cref="Summary"/> deliberately omits the secret.
/// </summary>
/// <param name="Summary">The new credential's identity metadata.</param>
/// <param name="PlaintextSecret">The single moment the client secret is available; never persisted outside OpenIddict's own hashed storage.</param>
public sealed record McpCredentialCreated(McpCredentialSummary Summary, string PlaintextSecret);
