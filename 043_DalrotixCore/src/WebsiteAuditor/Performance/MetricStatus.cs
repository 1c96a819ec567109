/*
 * Three-band rating for a performance metric: good, needs improvement or poor.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Performance
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<MetricStatus>))]
    public enum MetricStatus
    {
        Good,
        NeedsImprovement,
        Poor
    }
}
