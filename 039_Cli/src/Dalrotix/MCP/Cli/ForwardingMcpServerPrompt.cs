using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Cli;

// Mirrors ForwardingMcpServerTool for prompts: the bridge relays the upstream
// server's prompt catalogue to its own clients verbatim rather than hard-coding one,
// so a client sees exactly the prompts the desktop advertises and a prompts/get is
// answered by the upstream under its own name. Metadata is intentionally empty,
// like Metadata on the tool side.
internal sealed class ForwardingMcpServerPrompt : McpServerPrompt
{
    private readonly McpClientPrompt _upstreamPrompt;
    private readonly Action<string> _log;

    public ForwardingMcpServerPrompt(McpClientPrompt upstreamPrompt, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(upstreamPrompt);
        ArgumentNullException.ThrowIfNull(log);

        _upstreamPrompt = upstreamPrompt;
        _log = log;
    }

    public override Prompt ProtocolPrompt => _upstreamPrompt.ProtocolPrompt;

    /// <summary>
    /// No attributes or extra metadata are attached; everything a client sees comes from
    /// ProtocolPrompt.
    /// </summary>
    public override IReadOnlyList<object> Metadata => [];

    public override ValueTask<GetPromptResult> GetAsync(
        RequestContext<GetPromptRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Null params or arguments stay null and are passed upstream as no arguments at all.
        var arguments = request.Params?.Arguments?
            .Select(pair => new KeyValuePair<string, object?>(pair.Key, pair.Value));

        _log($"forwarding prompts/get '{_upstreamPrompt.Name}'");
        // The upstream result is returned as is, including any error it reports.
        return _upstreamPrompt.GetAsync(arguments, cancellationToken: cancellationToken);
    }
}
