/*
 * Body of a Search Console rows query: the date range, search type, dimensions, aggregation,
 * filter groups, data state and paging.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Data
{
    public class RowRequest
    {
        /// <summary>
        /// JsonIgnore keeps QuotaUser out of the serialized body, so its JSON name has no effect
        /// there.
        /// </summary>
        [JsonPropertyName("quotaUser")]
        [JsonIgnore]
        public string QuotaUser { get; set; }
        
        [JsonPropertyName("startDate")]
        public string StartDate { get; set; }

        [JsonPropertyName("endDate")]
        public string EndDate { get; set; }

        [JsonPropertyName("type")]
        public string SearchType { get; set; }

        [JsonPropertyName("dimensions")]
        public string[] Dimensions { get; set; }

        [JsonPropertyName("aggregationType")]
        public string AggregationType { get; set; }

        [JsonPropertyName("dimensionFilterGroups")]
        public DimensionFilterGroup[] DimensionFilterGroups { get; set; }

        [JsonPropertyName("dataState")]
        public string DataState { get; set; }

        /// <summary>
        /// RowLimit and StartRow are nullable so paging can be left unset. Whether a null is
        /// written depends on the serializer options in use.
        /// </summary>
        [JsonPropertyName("rowLimit")]
        public int? RowLimit { get; set; }

        [JsonPropertyName("startRow")]
        public int? StartRow { get; set; }
    }
}
