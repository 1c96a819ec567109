using System.ComponentModel;
using System.Reflection;

namespace Dalrotix.Common.Extensions;

public static class Enumerations
{
    /// <summary>
    /// The [Description] of the enum member; without one the member name, or empty when
    /// <paramref name="emptyWhenMissing"/>.
    /// </summary>
    public static string DescriptionAttr(this Enum value, bool emptyWhenMissing = false) => DescriptionAttr((object)value, emptyWhenMissing);

    public static string DescriptionAttr(object value, bool emptyWhenMissing = false)
    {
        var name = value.ToString()!;
        var description = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        return description ?? (emptyWhenMissing ? string.Empty : name);
    }

    /// <summary>The member of the enum type whose [Description] equals the text (ignoring case), or null.</summary>
    public static object? GetValueFromDescription(Type enumType, string description)
    {
        foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            if (string.Equals(field.GetCustomAttribute<DescriptionAttribute>()?.Description, description, StringComparison.OrdinalIgnoreCase))
            {
                return field.GetValue(null);
            }
        }

        return null;
    }
}
