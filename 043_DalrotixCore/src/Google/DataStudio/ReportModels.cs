/*
 * Three report enums, each tied to a custom JSON converter from Dalrotix.Json.Convertors. In
 * SemanticTypes and SemanticGroups every member has an EnumMember value equal to its own name, so
 * the text form and the identifier match. ReportType has no EnumMember values. Members take
 * implicit values from 0 upward, so inserting or reordering a member renumbers every later one,
 * which matters anywhere the integer form is stored.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.DataStudio;

/// <summary>
/// Thirty-four members numbered from TEXT at 0 to URL at 33; for example YEAR is 2 and DURATION is
/// 18.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<SemanticTypes>))]
public enum SemanticTypes : int
{
    [EnumMember(Value = "TEXT")]
    TEXT,
    [EnumMember(Value = "NUMBER")]
    NUMBER,
    [EnumMember(Value = "YEAR")]
    YEAR,
    [EnumMember(Value = "YEAR_QUARTER")]
    YEAR_QUARTER,
    [EnumMember(Value = "YEAR_MONTH")]
    YEAR_MONTH,
    [EnumMember(Value = "YEAR_WEEK")]
    YEAR_WEEK,
    [EnumMember(Value = "YEAR_MONTH_DAY")]
    YEAR_MONTH_DAY,
    [EnumMember(Value = "YEAR_MONTH_DAY_HOUR")]
    YEAR_MONTH_DAY_HOUR,
    [EnumMember(Value = "YEAR_MONTH_DAY_MINUTE")]
    YEAR_MONTH_DAY_MINUTE,
    [EnumMember(Value = "YEAR_MONTH_DAY_SECOND")]
    YEAR_MONTH_DAY_SECOND,
    [EnumMember(Value = "QUARTER")]
    QUARTER,
    [EnumMember(Value = "MONTH")]
    MONTH,
    [EnumMember(Value = "WEEK")]
    WEEK,
    [EnumMember(Value = "MONTH_DAY")]
    MONTH_DAY,
    [EnumMember(Value = "DAY_OF_WEEK")]
    DAY_OF_WEEK,
    [EnumMember(Value = "DAY")]
    DAY,
    [EnumMember(Value = "HOUR")]
    HOUR,
    [EnumMember(Value = "MINUTE")]
    MINUTE,
    [EnumMember(Value = "DURATION")]
    DURATION,
    [EnumMember(Value = "COUNTRY")]
    COUNTRY,
    [EnumMember(Value = "COUNTRY_CODE")]
    COUNTRY_CODE,
    [EnumMember(Value = "CONTINENT")]
    CONTINENT,
    [EnumMember(Value = "CONTINENT_CODE")]
    CONTINENT_CODE,
    [EnumMember(Value = "SUB_CONTINENT")]
    SUB_CONTINENT,
    [EnumMember(Value = "SUB_CONTINENT_CODE")]
    SUB_CONTINENT_CODE,
    [EnumMember(Value = "REGION")]
    REGION,
    [EnumMember(Value = "REGION_CODE")]
    REGION_CODE,
    [EnumMember(Value = "CITY")]
    CITY,
    [EnumMember(Value = "CITY_CODE")]
    CITY_CODE,
    [EnumMember(Value = "METRO_CODE")]
    METRO_CODE,
    [EnumMember(Value = "LATITUDE_LONGITUDE")]
    LATITUDE_LONGITUDE,
    [EnumMember(Value = "PERCENT")]
    PERCENT,
    [EnumMember(Value = "BOOLEAN")]
    BOOLEAN,
    [EnumMember(Value = "URL")]
    URL
}

/// <summary>
/// NUMERIC is 0 through CURRENCY at 3; the trailing comma adds no member.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<SemanticGroups>))]
public enum SemanticGroups : int
{
    [EnumMember(Value = "NUMERIC")]
    NUMERIC,
    [EnumMember(Value = "DATETIME")]
    DATETIME,
    [EnumMember(Value = "GEO")]
    GEO,
    [EnumMember(Value = "CURRENCY")]
    CURRENCY,
}

/// <summary>
/// Audit (0) is the value of any ReportType field left unset.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<ReportType>))]
public enum ReportType
{
    Audit,
    Monitoring,
}
