/*
 * Provides two lazy walks over a node structure: one follows a parent function upward until it
 * yields null, and the other yields a node and then, depth-first in pre-order, everything
 * reachable through a children function, where a null child sequence ends that branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Traverse<T>(T node, Func<T, T> parent)
        {
            // This is an iterator method, so the null check runs only when enumeration starts, not
            // when Traverse is called.
            if (parent is null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            for (T x = node; x is not null; x = parent(x)) yield return x;
        }

        public static IEnumerable<T> Traverse<T>(
            T node,
            Func<T, IEnumerable<T>> children)
        {
            if (children is null)
            {
                throw new ArgumentNullException(nameof(children));
            }

            yield return node;

            if (children(node) is { } c)
                foreach (T x in c.SelectMany(x => Traverse(x, children))) yield return x;

        }
    }
}
