/*
 * Adds every element of a span to a collection, and does nothing when the collection is null or
 * the span is empty.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Extensions;

public static class Collections
{
    public static void AddRange<T>(this ICollection<T>? list, ReadOnlySpan<T> source)
    {
        if (list == null)
        {
            return;
        }

        if (source.IsEmpty)
        {
            return;
        }

        foreach (var item in source)
        {
            list.Add(item);
        }
    }
}
