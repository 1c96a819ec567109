/*
 * Immutable JSON record holding a named count, its previous count and a change value; Change is
 * stored as given, not computed here.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

public sealed record ReportCountSeries
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
    [JsonPropertyName("count")]
    public int Count { get; init; }
    [JsonPropertyName("previousCount")]
    public int PreviousCount { get; init; }
    [JsonPropertyName("change")]
    public int Change { get; init; }
}
