namespace Dalrotix.WebsiteAuditor.Abstractions.Security
{
    /// <summary>
    /// Carries the runtime port where the embedded MCP HTTP server is hosted.
    /// </summary>
    public sealed record McpPortAccessor(int Port);
}
