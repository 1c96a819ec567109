using System;

namespace Dalrotix.Json.Convertors;

/// <summary>
/// Enum to and from its EnumMember string, as JsonStringEnumMemberConverter does.
/// </summary>
public sealed class JsonEnumToStringMemberConverter<TEnum> : JsonStringEnumMemberConverter<TEnum> where TEnum : struct, Enum
{
}
