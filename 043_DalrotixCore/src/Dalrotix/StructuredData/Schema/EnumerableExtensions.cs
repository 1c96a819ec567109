/*
 * Offers two lazy walks over linked nodes. One follows a parent function upward from a node. The
 * other visits a node and then its descendants depth-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.StructuredData.Schema
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Yields the node, then each result of parent in turn, and stops at the first null. A null
        /// starting node yields nothing. As with any iterator method, the null check on parent runs
        /// only when enumeration begins.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(T node, Func<T, T> parent)
        {
            if (parent == null)
                throw new ArgumentNullException(nameof(parent));

            T current = node;
            while (current != null)
            {
                yield return current;
                current = parent(current);
            }
        }
        
        /// <summary>
        /// Yields in pre-order: the node first, then each child's whole subtree before the next
        /// child. The node is yielded even when it is null. The children relation must have no
        /// cycles, or enumeration never ends.
        /// </summary>
        public static IEnumerable<T> Traverse<T>(T node, Func<T, IEnumerable<T>> children)
        {
            if (children == null)
                throw new ArgumentNullException(nameof(children));
            
            
            yield return node;

            var childNodes = children(node);
            
            // A null child collection is treated as a leaf.
            if (childNodes != null)
            {
                foreach (var child in childNodes.SelectMany(x => Traverse(x, children)))
                    yield return child;
            }
        }
    }
}
