/*
 * A single filter condition: the field, the operator, the value, the data type and how it joins
 * other conditions.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.WebsiteAuditor.Reporting;

[JsonConverter(typeof(PredicateJsonConverter))]
public sealed class Predicate
{
    public string Field { get; set; }

    public PredicateOperator PredicateOperator { get; set; }

    public object Value { get; set; }

    public FieldDataType DataType { get; set; }

    public PredicateConditionOperator ConditionOperator { get; set; }
}
