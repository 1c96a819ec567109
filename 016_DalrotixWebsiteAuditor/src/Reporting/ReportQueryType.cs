/*
 * Which URLs a report query covers: All (0, the default), Internal, External or Resources (3).
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<ReportQueryType>))]
    public enum ReportQueryType
    {
        All,
        Internal,
        External,
        Resources,
    }
}
