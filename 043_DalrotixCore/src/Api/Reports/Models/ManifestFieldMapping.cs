using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

/// <summary>
/// One field mapping entry: output column <c>label</c> taken from <c>from</c>.
/// </summary>
public sealed record ManifestFieldMapping
{
    /// <summary>
    /// Defaults to empty when the manifest omits it; Label names the output column.
    /// </summary>
    [JsonPropertyName("from")]
    public string From { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;
}
