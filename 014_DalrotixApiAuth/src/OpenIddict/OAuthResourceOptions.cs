namespace Dalrotix.Api.Auth.OpenIddict;

public sealed class OAuthResourceOptions
{
    /// <summary>
    /// Default audience, replaced when a resource is passed to AddDalrotixOAuth.
    /// </summary>
    public string McpResource { get; init; } = "https://mcp.example/mcp";
}
