using System.Text.Json.Serialization;
using Dalrotix.Core.Google.DataStudio.Schemas;

namespace Dalrotix.Core.Google.DataStudio.Models.Responses;

/// <summary>
/// One field of a Looker Studio connector schema (getSchema/getData "schema" entries). Only name and data type
/// are always sent; the rest are left out of the JSON when unset.
/// </summary>
public sealed class SchemaField
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Label { get; set; }

    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }

    [JsonPropertyName("group")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Group { get; set; }

    [JsonPropertyName("dataType")]
    public DataType DataType { get; set; }

    [JsonPropertyName("semantics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FieldSemantics Semantics { get; set; }

    [JsonPropertyName("defaultAggregationType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AggregationTypes? DefaultAggregationType { get; set; }
}
