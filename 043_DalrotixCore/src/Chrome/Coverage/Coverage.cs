/*
 * Flattens nested coverage ranges from the Chrome profiler into sorted, non-overlapping ranges
 * that ran at least once. Each input range becomes a start point and an end point, and
 * CoverageEntryPoint.CompareTo orders them so nesting is kept. A sweep then keeps a stack of hit
 * counts whose top belongs to the innermost open range. CoverageEntryRange compares by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.Chrome.Protocol.Chrome.Profiler;

namespace Dalrotix.Core.Chrome.Coverage
{
    public class Coverage
    {
        /// <summary>
        /// Example: outer [0,100) count 1 and inner [20,40) count 0 give points 0s, 20s, 40e, 100e.
        /// [0,20) is emitted, [20,40) is skipped because the top count is 0, and [40,100) starts a
        /// new range because the last one ends at 20. Results of length 0 or 1 are dropped.
        /// </summary>
        internal static CoverageEntryRange[] ConvertToDisjointRanges(List<CoverageRange> nestedRanges)
        {
            var points = new List<CoverageEntryPoint>();
            for (var i = 0; i < nestedRanges.Count; i++)
            {
                var range = nestedRanges[i];
                points.Add(new CoverageEntryPoint
                {
                    Offset = range.StartOffset,
                    Type = 0,
                    Range = range
                });
                points.Add(new CoverageEntryPoint
                {
                    Offset = range.EndOffset,
                    Type = 1,
                    Range = range
                });
            }
            // At a shared offset, ends sort before starts, outer ranges open first and inner
            // ranges close first. That lets each end pop its own range's count.
            points.Sort();

            var hitCountStack = new List<int>();
            var results = new List<CoverageEntryRange>();
            var lastOffset = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var point = points[i];
                
                // Output needs an open range, positive width and a hit innermost range. Before the
                // first start the stack is empty, so the initial lastOffset of 0 emits nothing.
                if (hitCountStack.Count > 0 && lastOffset < point.Offset && hitCountStack[hitCountStack.Count - 1] > 0)
                {
                    var lastResult = results.Count > 0 ? results[results.Count - 1] : null;
                    // Touching covered segments, such as the parts around a nested range that was
                    // also hit, merge into one result.
                    if (lastResult != null && lastResult.End == lastOffset)
                    {
                        // extend last result
                        lastResult.End = point.Offset;
                    }
                    else
                    {
                        // new range
                        results.Add(new CoverageEntryRange
                        {
                            Start = lastOffset,
                            End = point.Offset
                        });
                    }
                }

                lastOffset = point.Offset;

                if (point.Type == 0) // Type 0 is `start`, type 1 is `end`.
                {
                    hitCountStack.Add(point.Range.Count);
                }
                else
                {
                    hitCountStack.RemoveAt(hitCountStack.Count - 1);
                }
            }

            // Filter out empty ranges
            return results.Where(range => range.End - range.Start > 1).ToArray();
        }
    }

    public class CoverageEntry
    {
        public string Url { get; set; }

        public CoverageEntryRange[] Ranges { get; set; }

        public string Text { get; set; }
    }

    internal class CoverageEntryPoint : IComparable<CoverageEntryPoint>
    {
        public int Offset { get; internal set; }
        public int Type { get; internal set; }
        public CoverageRange Range { get; internal set; }

        /// <summary>
        /// Orders by offset, then ends before starts. Among starts, longer ranges come first; among
        /// ends, shorter ones come first.
        /// </summary>
        public int CompareTo(CoverageEntryPoint other)
        {
            if (Offset != other.Offset)
            {
                return Offset - other.Offset;
            }
            if (Type != other.Type)
            {
                // Type 1 is an end, so this is negative when this point ends and the other starts.
                return other.Type - Type;
            }
            var aLength = Range.EndOffset - Range.StartOffset;
            var bLength = other.Range.EndOffset - other.Range.StartOffset;

            // Make `zero size` range to appear before `non-zero size` range to help with
            // zero ranges later in the result.
            if (Type == 0)
            {
                return bLength - aLength;
            }
            return aLength - bLength;
        }
    }

    public class CoverageEntryRange
    {
        public int Start { get; internal set; }
        public int End { get; internal set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            var range = obj as CoverageEntryRange;

            return range.Start == Start && range.End == End;
        }

        public override int GetHashCode()
        {
            // Built from both fields, so ranges that are equal under Equals share a hash code.
            return (Start.GetHashCode() * 397) ^ (End.GetHashCode() * 397);
        }
    }
}
