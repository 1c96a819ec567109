/*
 * Axe result categories, kept in lower case as they stand; violations is 0 and so is the default
 * value.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<AxeResultType>))]
    public enum AxeResultType
    {
        violations,
        incomplete,
        inapplicable,
    }
}
