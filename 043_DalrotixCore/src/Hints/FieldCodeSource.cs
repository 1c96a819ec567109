using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints;

/// <summary>
/// Describes the database column and value(s) that trigger the associated banner or hint logic.
/// </summary>
public sealed record FieldCodeSource
{
    /// <summary>
    /// Word or words from the column name, e.g.<br />
    /// - is_pagination_indexation<br />
    /// - matches<br />
    /// - validation_error_count
    /// </summary>
    [JsonPropertyName("property")]
    public string Property { get; set; }

    /// <summary>
    /// Value of the database column that triggers the logic for this banner or hint.
    /// </summary>
    [JsonPropertyName("triggerValue")]
    public object TriggerValue { get; set; }

    /// <summary>
    /// Technical instructions referring to how the value is queried or constructed.
    /// </summary>
    [JsonPropertyName("technicalDetails")]
    public TechnicalDetails TechnicalDetails { get; set; }
}
