using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Common.Configuration;

/// <summary>
/// The Dalrotix backend this install talks to: its name and the addresses of its licensing API,
/// MCP auth server and relay. Each value is a setting (environment variable
/// <c>Dalrotix__Backend__&lt;Name&gt;</c>) and falls back to the production backend.
/// </summary>
public static class BackendEnvironment
{
    public const string ProductionName = "Production";

    public static string Name => Setting(nameof(Name), ProductionName);

    public static bool IsProduction => string.Equals(Name, ProductionName, StringComparison.OrdinalIgnoreCase);

    public static string DesktopApiBaseUrl => Setting(nameof(DesktopApiBaseUrl), "https://api.vendor.example/");

    public static string McpAuthBaseUrl => Setting(nameof(McpAuthBaseUrl), AuthResources.McpIssuer);

    public static string McpIssuer => Setting(nameof(McpIssuer), AuthResources.McpIssuer);

    public static string McpAudience => Setting(nameof(McpAudience), AuthResources.Mcp);

    public static string RelayWebSocketBaseUrl => Setting(nameof(RelayWebSocketBaseUrl), "wss://relay.vendor.example/");

    /// <summary>The dot-prefixed DNS suffix of the relay's public MCP hosts.</summary>
    public static string McpHostSuffix => Setting(nameof(McpHostSuffix), ".mcp.vendor.example");

    private static string Setting(string name, string productionValue)
        => Environment.GetEnvironmentVariable("Dalrotix__Backend__" + name) is { Length: > 0 } value
            ? value
            : productionValue;
}
