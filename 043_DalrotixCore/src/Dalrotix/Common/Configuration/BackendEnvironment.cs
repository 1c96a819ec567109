namespace Dalrotix.Common.Configuration;

/// <summary>
/// The Dalrotix backend this install talks to: its name is the process's environment type; the
/// addresses of its licensing API, MCP auth server and relay are settings (environment variable
/// <c>Dalrotix__Backend__&lt;Name&gt;</c>) that fall back to the production backend.
/// </summary>
public static class BackendEnvironment
{
    public static string Name => EnvironmentTypeHelper.GetEnvironmentType().ToString();

    public static bool IsProduction => EnvironmentTypeHelper.GetEnvironmentType() == EnvironmentType.Production;

    public static string DesktopApiBaseUrl => Setting(nameof(DesktopApiBaseUrl), "https://dalrotix.com/");

    public static string McpAuthBaseUrl => Setting(nameof(McpAuthBaseUrl), "https://mcp.dalrotix.com/");

    public static string McpIssuer => Setting(nameof(McpIssuer), "https://mcp.dalrotix.com/");

    public static string McpAudience => Setting(nameof(McpAudience), "https://mcp.dalrotix.com/mcp");

    /// <summary>The dot-prefixed DNS suffix of the relay's public MCP hosts.</summary>
    public static string McpHostSuffix => Setting(nameof(McpHostSuffix), ".mcp.dalrotix.com");

    public static string RelayWebSocketBaseUrl => Setting(nameof(RelayWebSocketBaseUrl), "wss://mcp.dalrotix.com/");

    private static string Setting(string name, string productionValue)
        => Environment.GetEnvironmentVariable("Dalrotix__Backend__" + name) is { Length: > 0 } value
            ? value
            : productionValue;
}
