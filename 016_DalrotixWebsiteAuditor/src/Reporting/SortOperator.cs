/*
 * Sort direction: Asc is 0 and so the default, and Desc is 1.
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<SortOperator>))]
    public enum SortOperator
    {
        Asc,
        Desc,
    }
}
