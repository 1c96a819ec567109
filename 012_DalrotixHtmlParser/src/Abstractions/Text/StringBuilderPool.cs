using System.Collections.Concurrent;
using System.Text;

namespace Dalrotix.HtmlParser.Abstractions.Text;

/// <summary>
/// A small pool of StringBuilders for the parser's string work. Builders that grew very large are
/// dropped rather than kept.
/// </summary>
public static class StringBuilderPool
{
    private const int MaxPooled = 32;
    private const int MaxCapacity = 1024 * 1024;
    private static readonly ConcurrentBag<StringBuilder> Pool = [];

    public static StringBuilder Obtain()
    {
        if (Pool.TryTake(out var sb))
        {
            return sb;
        }

        return new StringBuilder(1024);
    }

    public static void ReturnToPool(StringBuilder sb)
    {
        if (sb == null || sb.Capacity > MaxCapacity || Pool.Count >= MaxPooled)
        {
            return;
        }

        sb.Clear();
        Pool.Add(sb);
    }
}
