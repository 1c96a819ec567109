/*
 * Attribute carrying a tag type string; only the constructor sets it, because the setter is
 * private.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public sealed class TagTypeAttribute : Attribute
{
    public TagTypeAttribute(string type)
    {
        Type = type;
    }

    public string Type { get; private set; }
}
