/*
 * Report enabled flag, true when omitted from JSON, plus an optional reason.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

public sealed record ReportAvailability
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; } = true;
    [JsonPropertyName("reason")] public string? Reason { get; init; }
}
