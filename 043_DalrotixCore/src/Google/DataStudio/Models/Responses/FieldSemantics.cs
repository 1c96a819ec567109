/*
 * Holds the semantic metadata of one schema field, with the three enum properties read and written
 * as strings through JsonEnumToStringMemberConverter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Core.Google.DataStudio.Schemas;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.DataStudio.Models.Responses;

public sealed class FieldSemantics
{
    [JsonPropertyName("conceptType")]
    [JsonConverter(typeof(JsonEnumToStringMemberConverter<ConceptType>))]
    public ConceptType ConceptType { get; set; }

    /// <summary>
    /// Only this enum is nullable, so an absent key leaves null, while ConceptType and SemanticType
    /// fall back to their zero value.
    /// </summary>
    [JsonPropertyName("semanticGroup")]
    [JsonConverter(typeof(JsonEnumToStringMemberConverter<SemanticGroups>))]
    public SemanticGroups? SemanticGroup { get; set; }

    [JsonPropertyName("semanticType")]
    [JsonConverter(typeof(JsonEnumToStringMemberConverter<SemanticTypes>))]
    public SemanticTypes SemanticType { get; set; }

    [JsonPropertyName("isReaggregatable")]
    public bool? IsReaggregatable { get; set; } 
}
