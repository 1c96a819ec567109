using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// One dataset entry in the manifest (name / description / source /
/// projection).
/// </summary>
public sealed record ManifestDataset
{
    /// <summary>
    /// Empty when the manifest omits the name.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;

    [JsonPropertyName("description")] public string? Description { get; init; }

    /// <summary>
    /// Source and Projection default to empty objects, so a dataset missing them is never null.
    /// </summary>
    [JsonPropertyName("source")] public ManifestSource Source { get; init; } = new();

    [JsonPropertyName("projection")] public ManifestProjection Projection { get; init; } = new();
}
