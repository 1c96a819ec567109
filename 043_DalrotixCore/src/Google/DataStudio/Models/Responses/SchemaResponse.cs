/*
 * Response body listing the schema fields; the JSON name "schema" maps to the Fields list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Responses
{
    public sealed class SchemaResponse
    {
        [JsonPropertyName("schema")]
        public List<SchemaField> Fields { get; set; }
    }
}
