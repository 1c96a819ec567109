/*
 * Immutable JSON record describing one report hint: its current count, previous count and change,
 * plus optional coverage, an indexability split and sample URLs. Change is stored as supplied;
 * nothing here derives it from the two counts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

public sealed record ReportHint
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;
    [JsonPropertyName("urlFilterId")]
    public string UrlFilterId { get; init; } = string.Empty;
    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
    [JsonPropertyName("description")]
    public string? Description { get; init; }
    [JsonPropertyName("importance")]
    public string Importance { get; init; } = string.Empty;
    [JsonPropertyName("count")]
    public int Count { get; init; }
    [JsonPropertyName("previousCount")]
    public int PreviousCount { get; init; }
    [JsonPropertyName("change")]
    public int Change { get; init; }
    /// <summary>
    /// Coverage and the two indexability counts are nullable, so unset values stay null instead of
    /// defaulting to zero.
    /// </summary>
    [JsonPropertyName("coverage")]
    public decimal? Coverage { get; init; }
    [JsonPropertyName("indexableCount")]
    public int? IndexableCount { get; init; }
    [JsonPropertyName("nonIndexableCount")]
    public int? NonIndexableCount { get; init; }
    [JsonPropertyName("knowledgeBaseUrl")]
    public string? KnowledgeBaseUrl { get; init; }
    [JsonPropertyName("sampleUrls")]
    public List<string> SampleUrls { get; init; } = [];
    /// <summary>
    /// Set independently of SampleUrls; nothing here checks it against the list's length.
    /// </summary>
    [JsonPropertyName("sampleUrlsTruncated")]
    public bool SampleUrlsTruncated { get; init; }
}
