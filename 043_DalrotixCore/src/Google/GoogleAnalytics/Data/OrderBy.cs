using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleAnalytics.Data;

/// <summary>
/// One sort key for a report request; all three fields are sent as plain strings under their JSON
/// names.
/// </summary>
public sealed class OrderBy
{
    /// <summary>
    /// Gets or Sets FieldName
    /// </summary>
    [JsonPropertyName("fieldName")]
    public string FieldName { get; set; }

    /// <summary>
    /// Gets or Sets OrderType
    /// </summary>
    [JsonPropertyName("orderType")]
    public string OrderType { get; set; }

    /// <summary>
    /// Gets or Sets SortOrder
    /// </summary>
    [JsonPropertyName("sortOrder")]
    public string SortOrder { get; set; }
}
