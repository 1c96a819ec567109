/*
 * Comparison operators for report predicates, numbered 0 to 17 in order, with Equal as the
 * default.
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<PredicateOperator>))]
    public enum PredicateOperator
    {
        Equal,
        DoesNotEqual,
        Contain,
        DoesNotContain,
        StartsWith,
        EndsWith,
        Empty,
        EmptyOrZero,
        GreaterThan,
        GreaterOrEqualTo,
        LessThan,
        LessOrEqualTo,
        In,
        NotIn,
        NotEmpty,
        Between,
        Regex,
        /// <summary>
        /// Listed last at 17 rather than beside LessThan (10), so the values are not grouped by
        /// meaning.
        /// </summary>
        LessThanOrEmptyOrZero,
    }
}
