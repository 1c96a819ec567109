/*
 * Selects which URL set a report query covers, with All as the zero default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ReportQueryType>))]
    public enum ReportQueryType
    {
        All,
        Internal,
        External,
        Resources,
    }
}
