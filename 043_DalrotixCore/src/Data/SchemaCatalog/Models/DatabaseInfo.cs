using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Data.SchemaCatalog.Models
{
    /// <summary>
    /// One database/connection that tables are persisted in — an entry of the shared
    /// <c>databases.json</c> list.
    /// </summary>
    public sealed record DatabaseInfo
    {
        /// <summary>
        /// Empty or whitespace names are rejected when the registry validates databases.json.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; init; } = string.Empty;

        [JsonPropertyName("fileName")]
        public string? FileName { get; init; }

        [JsonPropertyName("summary")]
        public string Summary { get; init; } = string.Empty;

        /// <summary>
        /// A database with no "tables" key gets an empty list, so validation loops over nothing.
        /// </summary>
        [JsonPropertyName("tables")]
        public IReadOnlyList<DatabaseTableRef> Tables { get; init; } = Array.Empty<DatabaseTableRef>();
    }
}
