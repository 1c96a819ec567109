/*
 * Holds one named report figure as JSON: current and previous values plus their change, each
 * nullable so an absent figure serializes as null.
 */
using System.Text.Json.Serialization;


namespace Dalrotix.Core.Api.Reports.Models;


public sealed record ReportStatistic
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("current")]
    public long? Current { get; init; }

    [JsonPropertyName("previous")]
    public long? Previous { get; init; }

    [JsonPropertyName("change")]
    public long? Change { get; init; }
}
