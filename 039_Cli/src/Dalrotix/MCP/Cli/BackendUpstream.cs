namespace Dalrotix.MCP.Cli;

// Single source of truth for the upstream the stdio bridge talks to; only the
// bundled local destination is supported.
internal static class BackendUpstream
{
    /// <summary>
    /// Loopback only: the bridge never reaches another host.
    /// </summary>
    public const string Host = "127.0.0.1";
    public const int Port = 10443;

    /// <summary>
    /// Both URLs derive from Host and Port, so changing either moves the probe and the MCP endpoint
    /// together.
    /// </summary>
    public static readonly string McpUrl = $"http://{Host}:{Port}/mcp";

    // Discovery probe used by BackendLivenessProbe.
    public static readonly string CheckUrl = $"http://{Host}:{Port}/check";
}
