/*
 * Display scope with three values: None (0, the default), Filters (1) and All (2).
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<ReportDisplayScope>))]
    public enum ReportDisplayScope
    {
        None,
        Filters,
        All,
    }
}
