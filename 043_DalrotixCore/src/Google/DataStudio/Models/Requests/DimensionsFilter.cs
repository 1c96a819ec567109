/*
 * Describes one dimension filter: the field name, the values to match, and the filter type and
 * operator read from JSON as enums; DataRequest holds these as nested lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Core.Google.DataStudio.Schemas;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests
{
    public sealed class DimensionsFilter
    {
        [JsonPropertyName("fieldName")]
        public string FieldName { get; set; }

        [JsonPropertyName("values")]
        public List<string> Values { get; set; }

        [JsonPropertyName("type")]
        public DimensionFilterType FilterType { get; set; }

        [JsonPropertyName("operator")]
        public FilterOperators FilterOperator { get; set; }
    }
}
