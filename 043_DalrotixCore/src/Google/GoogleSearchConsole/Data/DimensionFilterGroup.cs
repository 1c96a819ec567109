/*
 * Bundles several dimension filters under one group type for the request's dimensionFilterGroups
 * array.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Data
{
    public class DimensionFilterGroup
    {
        [JsonPropertyName("groupType")]
        public string GroupType { get; set; }

        [JsonPropertyName("filters")]
        public DimensionFilter[] Filters { get; set; }
    }
}
