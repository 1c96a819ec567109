/*
 * Holds the requested start and end dates as raw text; DataResponseConfig parses them and flags
 * empty values.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests
{
    public sealed class DateRange
    {
        [JsonPropertyName("startDate")]
        public string StartDate { get; set; }

        [JsonPropertyName("endDate")]
        public string EndDate { get; set; }
    }
}
