/*
 * Holds a dataset's availability conditions read from JSON: two lists of setting names, plus an
 * optional license and an optional disabled-reason string.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// Dataset availability metadata.
/// </summary>
public sealed record ManifestAvailability
{
    /// <summary>
    /// When absent from the JSON, both lists stay empty rather than null.
    /// </summary>
    [JsonPropertyName("requiresSettings")] public List<string> RequiresSettings { get; init; } = [];

    [JsonPropertyName("requiresAnyOfSettings")] public List<string> RequiresAnyOfSettings { get; init; } = [];

    [JsonPropertyName("minLicense")] public string? MinLicense { get; init; }

    [JsonPropertyName("disabledReason")] public string? DisabledReason { get; init; }
}
