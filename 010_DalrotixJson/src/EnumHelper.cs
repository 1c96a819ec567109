/*
 * Converts between enum values and strings, using an EnumMember attribute value as the string form
 * when one is present. Each lookup table is built once per enum type by reflection, in the static
 * initializer of a nested generic class. ToEnum, ToValueString and FromValueString then only read
 * these tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Dalrotix.Json;

public static class EnumHelper
{
    private static class StringToEnum<TEnum> where TEnum : struct, Enum
    {
        public static readonly IReadOnlyDictionary<string, TEnum> Cache = Compute();

        private static Dictionary<string, TEnum> Compute()
        {
            string[] names = GetNames<TEnum>();
            // Case-insensitive, and both the member name and its EnumMember value are keys: for
            // Active marked EnumMember "on", the strings "active", "ACTIVE" and "On" all give
            // Active.
            Dictionary<string, TEnum> dictionary = new Dictionary<string, TEnum>(StringComparer.OrdinalIgnoreCase);
            string[] array = names;
            foreach (string name in array)
            {
                FieldInfo field = typeof(TEnum).GetField(name);
                object rawValue = field?.GetValue(null);
                if (rawValue == null)
                {
                    continue;
                }
                TEnum value = (TEnum)rawValue;
                dictionary[name] = value;
                string enumMemberValue = field.GetCustomAttribute<EnumMemberAttribute>()?.Value;
                if (enumMemberValue != null)
                {
                    // A key that repeats an earlier name or EnumMember value overwrites that
                    // earlier entry.
                    dictionary[enumMemberValue] = value;
                }
            }
            return dictionary;
        }
    }

    private static class EnumToString<TEnum> where TEnum : struct, Enum
    {
        public static readonly IReadOnlyDictionary<TEnum, string> Cache = Compute();

        private static Dictionary<TEnum, string> Compute()
        {
            string[] names = GetNames<TEnum>();
            Dictionary<TEnum, string> dictionary = new Dictionary<TEnum, string>();
            string[] array = names;
            foreach (string name in array)
            {
                FieldInfo field = typeof(TEnum).GetField(name);
                string enumMemberValue = field.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? name;
                TEnum value = (TEnum)field.GetValue(null);
                // Members sharing one numeric value collapse to a single key, and the last name
                // GetNames returns for that value supplies the string.
                dictionary[value] = enumMemberValue;
            }
            return dictionary;
        }
    }

    public static string[] GetNames<TEnum>() where TEnum : struct, Enum
    {
        return Enum.GetNames<TEnum>();
    }

    public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum
    {
        return Enum.GetValues<TEnum>();
    }

    public static TEnum Parse<TEnum>(string value, bool ignoreCase) where TEnum : struct, Enum
    {
        return Enum.Parse<TEnum>(value, ignoreCase);
    }

    public static TEnum ToEnum<TEnum>(this string value) where TEnum : struct, Enum
    {
        // Throws KeyNotFoundException for a string matching neither a name nor an EnumMember
        // value; FromValueString is the form that does not throw.
        return StringToEnum<TEnum>.Cache[value];
    }

    public static string ToValueString<TEnum>(this TEnum value) where TEnum : struct, Enum
    {
        // Throws KeyNotFoundException for a value with no named member, such as a combined flags
        // value.
        return EnumToString<TEnum>.Cache[value];
    }

    public static TEnum FromValueString<TEnum>(string value) where TEnum : struct, Enum
    {
        if (!string.IsNullOrEmpty(value) && StringToEnum<TEnum>.Cache.TryGetValue(value, out var value2))
        {
            return value2;
        }
        // Fallback order is the DefaultEnumValue attribute, then the first value the cache
        // enumerates, then default(TEnum) for an enum without members.
        DefaultEnumValueAttribute customAttribute = typeof(TEnum).GetCustomAttribute<DefaultEnumValueAttribute>();
        if (customAttribute != null)
        {
            // Unboxing the boxed int works only when TEnum's underlying type is int; for an enum
            // based on byte or long it throws InvalidCastException.
            return (TEnum)(object)customAttribute.Value;
        }
        return StringToEnum<TEnum>.Cache.Values.FirstOrDefault();
    }
}
