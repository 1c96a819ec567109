/*
 * Holds an enum's fallback integer, which FromValueString casts back when no string matches.
 */
using System;
namespace Dalrotix.Json;

[AttributeUsage(AttributeTargets.Enum)]
public sealed class DefaultEnumValueAttribute : Attribute
{
    public int Value { get; }

    public DefaultEnumValueAttribute(int value)
    {
        Value = value;
    }
}
