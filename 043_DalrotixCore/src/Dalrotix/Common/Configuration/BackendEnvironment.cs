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

    /// <summary>
    /// A Google API address (OAuth, Analytics, Search Console, Sheets, Drive, PageSpeed): with the setting
    /// <c>GoogleApiBaseUrl</c> it keeps its path on that base instead of Google's host.
    /// </summary>
    public static string GoogleApi(string productionUrl)
        => Environment.GetEnvironmentVariable("Dalrotix__Backend__GoogleApiBaseUrl") is { Length: > 0 } value
            ? value.TrimEnd('/') + productionUrl[productionUrl.IndexOf('/', productionUrl.IndexOf("://", StringComparison.Ordinal) + 3)..]
            : productionUrl;

    private static string Setting(string name, string productionValue)
        => Environment.GetEnvironmentVariable("Dalrotix__Backend__" + name) is { Length: > 0 } value
            ? value
            : productionValue;
}
