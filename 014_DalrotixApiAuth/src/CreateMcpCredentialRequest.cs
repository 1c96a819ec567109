namespace Dalrotix.Api.Auth;

/// <summary>
/// The request body for minting an MCP OAuth credential. The service owns the client-identifier prefix
/// ({@code sb-}, see <see cref="McpCredentialService"/>) and always generates the identifier and secret itself;
/// the caller supplies only the human-readable label and, optionally, an additional redirect destination beyond
/// the two fixed ones every credential already carries.
/// </summary>
/// <param name="DisplayName">Human-readable label chosen at mint time (a user agent name, project, or purpose).</param>
/// <param name="CustomRedirectUri">
/// An optional custom redirect destination in addition to the two fixed ones (<c>https://claude.ai/api/mcp/auth_callback</c>
/// and <c>https://chatgpt.com/connector_platform_oauth_redirect</c>).
/// </param>
public sealed record CreateMcpCredentialRequest(string DisplayName, string? CustomRedirectUri = null);
