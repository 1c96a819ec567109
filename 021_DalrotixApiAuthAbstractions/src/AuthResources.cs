namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Well-known identifiers for Dalrotix's OAuth resource indicators.
/// </summary>
public static class AuthResources
{
    /// <summary>
    /// The MCP endpoint. Doubles as the OAuth <c>resource</c> indicator a
    /// client names, and as the <c>aud</c> claim for a token meant for the MCP.
    /// </summary>
    public const string Mcp = "https://mcp.vendor.example/mcp";

    /// <summary>
    /// The <c>iss</c> claim on MCP-audience tokens, and the value published
    /// as <c>authorization_servers</c> in the MCP's metadata.
    /// </summary>
    public const string McpIssuer = "https://mcp.vendor.example/";
}
