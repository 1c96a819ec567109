using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Cli;

// Mirrors ForwardingMcpServerTool for resources: the bridge relays the upstream
// server's resource list to its own clients verbatim. The bridge-synthesised
// ResourceTemplate carries the upstream resource's own description and MIME type
// rather than SDK defaults.
internal sealed class ForwardingMcpServerResource : McpServerResource
{
    private readonly McpClientResource _upstreamResource;
    private readonly Action<string> _log;

    public ForwardingMcpServerResource(McpClientResource upstreamResource, Action<string> log)
    {
        ArgumentNullException.ThrowIfNull(upstreamResource);
        ArgumentNullException.ThrowIfNull(log);

        _upstreamResource = upstreamResource;
        _log = log;
    }

    /// <summary>
    /// The listed resource is the upstream's own, so URI, name and MIME type match exactly.
    /// </summary>
    public override Resource ProtocolResource => _upstreamResource.ProtocolResource;

    // A fixed resource's synthesised template is an exact-match one: its UriTemplate is
    // the resource URI verbatim (no placeholders), and the template-side fields are
    // copied from the same protocol resource rather than left to SDK defaults.
    public override ResourceTemplate ProtocolResourceTemplate
    {
        get
        {
            // Built fresh on each read; UriTemplate equals the plain URI, so it matches only that
            // exact address.
            var resource = _upstreamResource.ProtocolResource;
            return new ResourceTemplate
            {
                UriTemplate = resource.Uri,
                Name = resource.Name,
                Title = resource.Title,
                Description = resource.Description,
                MimeType = resource.MimeType,
            };
        }
    }

    public override IReadOnlyList<object> Metadata => [];

    public override bool IsMatch(string uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Ordinal and case-sensitive: a URI differing only in case or encoding is not this
        // resource.
        return string.Equals(uri, _upstreamResource.ProtocolResource.Uri, StringComparison.Ordinal);
    }

    public override ValueTask<ReadResourceResult> ReadAsync(
        RequestContext<ReadResourceRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        _log($"forwarding resources/read '{_upstreamResource.Uri}'");
        // Request parameters are not passed on; the upstream is read by the stored resource's own
        // URI.
        return _upstreamResource.ReadAsync(cancellationToken: cancellationToken);
    }
}
