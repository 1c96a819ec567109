/*
 * Deserialized response of a rows query. Rows stays null when the JSON has no rows field.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Data
{
    public class RowsResponse
    {
        [JsonPropertyName("rows")]
        public List<Row> Rows { get; set; }
    }
}
