namespace Dalrotix.Common.Configuration;

/// <summary>
/// The Dalrotix backend this install talks to: its name is the process's environment type; the
/// addresses are those of the production backend that the rest of the code names
/// (mcp.dalrotix.com for MCP auth and relay, dalrotix.com for the desktop API).
/// </summary>
public static class BackendEnvironment
{
    public static string Name => EnvironmentTypeHelper.GetEnvironmentType().ToString();

    public static bool IsProduction => EnvironmentTypeHelper.GetEnvironmentType() == EnvironmentType.Production;

    public const string DesktopApiBaseUrl = "https://dalrotix.com/";

    public const string McpAuthBaseUrl = "https://mcp.dalrotix.com/";

    public const string McpIssuer = "https://mcp.dalrotix.com/";

    public const string McpAudience = "https://mcp.dalrotix.com/mcp";

    public const string McpHostSuffix = ".mcp.dalrotix.com";

    public const string RelayWebSocketBaseUrl = "wss://mcp.dalrotix.com/";
}
