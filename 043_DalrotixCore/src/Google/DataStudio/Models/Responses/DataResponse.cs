/*
 * Models a JSON data reply of schema fields, rows of string values, a filters flag and optional
 * error and request text.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Responses
{
    public sealed record DataResponse
    {
        [JsonPropertyName("schema")]
        public List<SchemaField> Schema { get; set; } = new();

        [JsonPropertyName("rows")]
        public List<DataRow> Rows { get; set; } = new();

        [JsonPropertyName("filtersApplied")]
        public bool FiltersApplied { get; set; } = false;

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("request")]
        public string? Request { get; set; }        
    }

    public sealed record DataRow
    {
        /// <summary>
        /// Unlike Schema and Rows, this has no default, so a row missing "values" keeps null.
        /// </summary>
        [JsonPropertyName("values")]
        public string[] Values { get; set; } = null!;
    }
}
