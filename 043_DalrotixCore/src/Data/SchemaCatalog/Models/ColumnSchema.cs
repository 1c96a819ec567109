/*
 * A record for one column entry read from a table's schema JSON, with each property bound to a
 * camelCase key. Required text fields default to an empty string, so a missing key yields ""
 * rather than null. Optional fields stay null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Data.SchemaCatalog.Models
{
    /// <summary>One entry of the per-table column schema catalog.</summary>
    public sealed record ColumnSchema
    {
        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("alias")]
        public string Alias { get; init; } = string.Empty;

        [JsonPropertyName("summary")]
        public string Summary { get; init; } = string.Empty;

        [JsonPropertyName("storageType")]
        public string StorageType { get; init; } = string.Empty;

        [JsonPropertyName("logicalType")]
        public string LogicalType { get; init; } = string.Empty;

        /// <summary>
        /// Nullable like Unit, Examples and EnumValues, so readers must null-check these fields
        /// rather than expect empty values.
        /// </summary>
        [JsonPropertyName("aiNotes")]
        public string? AiNotes { get; init; }

        [JsonPropertyName("unit")]
        public string? Unit { get; init; }

        [JsonPropertyName("examples")]
        public IReadOnlyList<string>? Examples { get; init; }

        [JsonPropertyName("enumValues")]
        public IReadOnlyList<EnumValue>? EnumValues { get; init; }

        [JsonPropertyName("internal")]
        public bool Internal { get; init; }
    }
}
