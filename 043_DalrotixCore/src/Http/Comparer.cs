/*
 * Orders Cookie objects for non-generic sorting: by name ignoring case, then by domain ignoring
 * case, then by path case-sensitively. For example, cookies named SID and sid tie on name and fall
 * through to domain and path, but paths /a and /A still differ.
 */
using System;
using System.Collections;
using System.Net;

namespace Dalrotix.Core.Http
{
    internal class Comparer : IComparer
    {
        int IComparer.Compare(Object ol, Object or)
        {
            // Both arguments must be Cookie instances, because anything else fails the cast with
            // InvalidCastException.
            Cookie l = (Cookie)ol;
            Cookie r = (Cookie)or;

            int res;

            if ((res = string.Compare(l.Name, r.Name, StringComparison.OrdinalIgnoreCase)) != 0)
            {
                return res;
            }

            if ((res = string.Compare(l.Domain, r.Domain, StringComparison.OrdinalIgnoreCase)) != 0)
            {
                return res;
            }

            if ((res = string.Compare(l.Path, r.Path, StringComparison.Ordinal)) != 0)
            {
                return res;
            }

            return 0;   // cookies are equal
        }
    }
}
