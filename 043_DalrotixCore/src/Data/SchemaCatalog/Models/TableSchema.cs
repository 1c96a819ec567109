using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Data.SchemaCatalog.Models
{
    /// <summary>One table file of the schema catalog: the table's name and its columns by property name.</summary>
    public sealed record TableSchema
    {
        [JsonPropertyName("table")]
        public string Table { get; init; } = string.Empty;

        [JsonPropertyName("columns")]
        public IReadOnlyDictionary<string, ColumnSchema> Columns { get; init; } = new Dictionary<string, ColumnSchema>(StringComparer.Ordinal);
    }

    /// <summary>The catalog's <c>databases.json</c>: every database/connection tables are persisted in.</summary>
    public sealed record DatabaseList
    {
        [JsonPropertyName("databases")]
        public IReadOnlyList<DatabaseInfo> Databases { get; init; } = Array.Empty<DatabaseInfo>();
    }

    /// <summary>A table of one database, linked to its column-schema file.</summary>
    public sealed record DatabaseTableRef
    {
        [JsonPropertyName("table")]
        public string Table { get; init; } = string.Empty;

        [JsonPropertyName("schema")]
        public string? Schema { get; init; }

        [JsonPropertyName("clrType")]
        public string? ClrType { get; init; }

        /// <summary>Shadow tables are listed without a schema link.</summary>
        [JsonPropertyName("shadow")]
        public bool Shadow { get; init; }
    }

    /// <summary>One allowed value of an enum-typed column.</summary>
    public sealed record EnumValue;
}
