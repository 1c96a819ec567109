using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.DataStudio.Schemas;

/// <summary>
/// How Looker Studio aggregates a field by default (the schema's defaultAggregationType).
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<AggregationTypes>))]
public enum AggregationTypes
{
    [EnumMember(Value = "NONE")]
    NONE,
    [EnumMember(Value = "AVG")]
    AVG,
    [EnumMember(Value = "COUNT")]
    COUNT,
    [EnumMember(Value = "COUNT_DISTINCT")]
    COUNT_DISTINCT,
    [EnumMember(Value = "MAX")]
    MAX,
    [EnumMember(Value = "MIN")]
    MIN,
    [EnumMember(Value = "SUM")]
    SUM,
    [EnumMember(Value = "AUTO")]
    AUTO
}

/// <summary>
/// The operator of a dimensions filter in a Looker Studio data request.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<FilterOperators>))]
public enum FilterOperators
{
    [EnumMember(Value = "EQUALS")]
    EQUALS,
    [EnumMember(Value = "CONTAINS")]
    CONTAINS,
    [EnumMember(Value = "REGEXP_PARTIAL_MATCH")]
    REGEXP_PARTIAL_MATCH,
    [EnumMember(Value = "REGEXP_EXACT_MATCH")]
    REGEXP_EXACT_MATCH,
    [EnumMember(Value = "IN_LIST")]
    IN_LIST,
    [EnumMember(Value = "IS_NULL")]
    IS_NULL,
    [EnumMember(Value = "BETWEEN")]
    BETWEEN,
    [EnumMember(Value = "NUMERIC_GREATER_THAN")]
    NUMERIC_GREATER_THAN,
    [EnumMember(Value = "NUMERIC_GREATER_THAN_OR_EQUAL")]
    NUMERIC_GREATER_THAN_OR_EQUAL,
    [EnumMember(Value = "NUMERIC_LESS_THAN")]
    NUMERIC_LESS_THAN,
    [EnumMember(Value = "NUMERIC_LESS_THAN_OR_EQUAL")]
    NUMERIC_LESS_THAN_OR_EQUAL
}
