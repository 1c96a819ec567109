/*
 * Logical joiner for predicate conditions: And (0, the default) or Or (1).
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<PredicateConditionOperator>))]
    public enum PredicateConditionOperator
    {
        And,
        Or,
    }
}
