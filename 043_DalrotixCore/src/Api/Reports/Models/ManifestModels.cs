/*
 * Plain records for parts of a report manifest (projection, statistics, related reports and data
 * source) that System.Text.Json reads or writes. Each property maps to a camelCase JSON name.
 * Non-nullable strings default to empty, and optional members stay null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

public sealed record ManifestProjection
{
    /// <summary>
    /// The empty default means a manifest without "type" still deserializes, so callers see an
    /// empty string rather than null.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = string.Empty;
    [JsonPropertyName("nameColumn")] public string? NameColumn { get; init; }
    [JsonPropertyName("valueColumn")] public string? ValueColumn { get; init; }
    [JsonPropertyName("labelColumn")] public string? LabelColumn { get; init; }
    [JsonPropertyName("fields")] public List<ManifestFieldMapping>? Fields { get; init; }
    [JsonPropertyName("columns")] public List<string>? Columns { get; init; }
    [JsonPropertyName("bucketLabels")] public List<string>? BucketLabels { get; init; }
    [JsonPropertyName("maxRows")] public int? MaxRows { get; init; }
}

public sealed record ManifestStatistic
{
    [JsonPropertyName("field")] public string Field { get; init; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
}

public sealed record ManifestRelatedReport
{
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("report")] public string Report { get; init; } = string.Empty;
}

public sealed record ManifestRelatedReports
{
    [JsonPropertyName("instructions")] public string Instructions { get; init; } = string.Empty;
    /// <summary>
    /// The list starts empty, so an omitted "reports" array yields no entries instead of null.
    /// </summary>
    [JsonPropertyName("reports")] public List<ManifestRelatedReport> Reports { get; init; } = new();
}

public sealed record ManifestSource
{
    [JsonPropertyName("type")] public string Type { get; init; } = string.Empty;
    [JsonPropertyName("key")] public string? Key { get; init; }
    [JsonPropertyName("provider")] public string? Provider { get; init; }
    [JsonPropertyName("method")] public string? Method { get; init; }
    /// <summary>
    /// The values are object?, so System.Text.Json fills them with JsonElement instances rather
    /// than typed values.
    /// </summary>
    [JsonPropertyName("args")] public Dictionary<string, object?>? Args { get; init; }
    [JsonPropertyName("fields")] public List<ManifestFieldMapping>? Fields { get; init; }
}
