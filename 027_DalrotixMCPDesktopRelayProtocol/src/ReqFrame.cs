/*
 * Request frame with lowercase property names; its defaults make a new frame a GET of /mcp with an
 * empty id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public sealed class ReqFrame
{
    public string t { get; set; } = "req";

    public string id { get; set; } = "";

    public string method { get; set; } = "GET";

    public string path { get; set; } = "/mcp";

    public IDictionary<string, string>? headers { get; set; }

    /// <summary>
    /// Omitted from JSON when null, so frames without trace context carry no such keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? traceparent { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? tracestate { get; set; }

    public string? body { get; set; }
}
