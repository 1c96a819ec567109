/*
 * Three schema enums, each marked Flags and tied to the custom converter, with upper-case
 * EnumMember text for every member. The zero member of each, Dimension, STRING and INCLUDE, is
 * also the value of an unset field of that type.
 */
using System;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.DataStudio.Schemas;

[Flags]
[JsonConverter(typeof(JsonStringEnumMemberConverter<ConceptType>))]
public enum ConceptType : int
{
    [EnumMember(Value = "DIMENSION")]
    Dimension = 0,
    [EnumMember(Value = "METRIC")]
    Metric = 1
}

[Flags]
[JsonConverter(typeof(JsonStringEnumMemberConverter<DataType>))]
public enum DataType : int
{
    [EnumMember(Value = "STRING")]
    STRING = 0,
    [EnumMember(Value = "NUMBER")]
    NUMBER = 1,
    [EnumMember(Value = "BOOLEAN")]
    BOOLEAN = 2
}

[Flags]
[JsonConverter(typeof(JsonStringEnumMemberConverter<DimensionFilterType>))]
public enum DimensionFilterType : int
{
    [EnumMember(Value = "INCLUDE")]
    INCLUDE = 0,
    [EnumMember(Value = "EXCLUDE")]
    EXCLUDE = 1
}
