/*
 * Axe rule tags in lower case, grouped by WCAG version and then by level; wcag2a is 0, the
 * default, and wcag22aaa is 8.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<AxeTag>))]
    public enum AxeTag
    {
        wcag2a,
        wcag2aa,
        wcag2aaa,
        wcag21a,
        wcag21aa,
        wcag21aaa,
        wcag22a,
        wcag22aa,
        wcag22aaa,
    }
}
