using System.Text.Json;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Cli;

// Adapts an upstream McpClientTool (already carrying the upstream's own name,
// description and schema) into an McpServerTool the stdio bridge serves verbatim.
// InvokeAsync forwards to the upstream by that same name over Streamable HTTP; the
// bridge adds no tool catalogue entry of its own.
internal sealed class ForwardingMcpServerTool : McpServerTool
{
    private readonly McpClientTool _upstreamTool;
    private readonly Action<string> _log;

    public ForwardingMcpServerTool(McpClientTool upstreamTool, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(upstreamTool);
        ArgumentNullException.ThrowIfNull(log);

        _upstreamTool = upstreamTool;
        _log = log;
    }

    /// <summary>
    /// Name, description and input schema come unchanged from the upstream definition.
    /// </summary>
    public override Tool ProtocolTool => _upstreamTool.ProtocolTool;

    public override IReadOnlyList<object> Metadata => [];

    public override ValueTask<CallToolResult> InvokeAsync(
        RequestContext<CallToolRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Missing arguments become an empty dictionary rather than null, so the upstream always
        // receives an arguments object; keys compare ordinally, as JSON names are case-sensitive.
        var arguments = request.Params?.Arguments?.ToDictionary(
            pair => pair.Key,
            pair => (object?)pair.Value,
            StringComparer.Ordinal)
            ?? new Dictionary<string, object?>(StringComparer.Ordinal);

        _log($"forwarding tools/call '{_upstreamTool.Name}' with {arguments.Count} arg(s)");
        // No progress reporting or request options are relayed; only cancellation flows through.
        return _upstreamTool.CallAsync(
            arguments,
            progress: null,
            options: null,
            cancellationToken: cancellationToken);
    }
}
