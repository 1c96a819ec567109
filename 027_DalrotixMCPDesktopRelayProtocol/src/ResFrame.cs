/*
 * Response counterpart of ReqFrame; headers starts as null despite its non-nullable type.
 */
using System.Collections.Generic;

namespace Dalrotix.MCP.Desktop.Relay.Protocol;

public sealed class ResFrame
{
    public string t { get; set; } = "res";

    public string id { get; set; } = "";

    public int status { get; set; }

    public IDictionary<string, string> headers { get; set; } = null!;

    public string? body { get; set; }
}
