/*
 * Holds a request body bound from JSON, with configuration and script parameters, a date range,
 * requested fields and nested dimension filters; GetReportType reads the config map to choose
 * Audit or Monitoring.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests
{
    public sealed class DataRequest
    {
        [JsonPropertyName("configParams")]
        public Dictionary<string, object> ConfigParams { get; set; }

        [JsonPropertyName("scriptParams")]
        public ScriptParams ScriptParam { get; set; }

        [JsonPropertyName("dateRange")]
        public DateRange DateRange { get; set; }

        [JsonPropertyName("fields")]
        public List<Field> Fields { get; set; }

        [JsonPropertyName("dimensionsFilters")]
        public List<List<DimensionsFilter>> DimensionsFilters { get; set; }

        public ReportType GetReportType()
        {
            // A null map, or no key in either casing, defaults to Audit.
            if (ConfigParams == null || (!ConfigParams.ContainsKey("ReportType") && !ConfigParams.ContainsKey("reportType")))
            {
                return ReportType.Audit;
            }

            // When both casings are present, "ReportType" wins.
            var val = ConfigParams.TryGetValue("ReportType", out var reportType) ? reportType : ConfigParams["reportType"];
            // System.Text.Json fills object-typed values with JsonElement, and a non-string
            // element such as a number gives null here.
            var reportTypeString = val is JsonElement element && element.ValueKind == JsonValueKind.String ? element.GetString() : val as string;
            if (reportTypeString == "audit" || reportTypeString == "Audit")
            {
                return ReportType.Audit;
            }

            // Any other value, including null or "AUDIT", yields Monitoring.
            return ReportType.Monitoring;
        }
    }
}
