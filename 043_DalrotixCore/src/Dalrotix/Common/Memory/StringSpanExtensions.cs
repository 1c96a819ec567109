namespace Dalrotix.Common.Memory;

/// <summary>Splits text into spans over the same characters, without allocating a string per line.</summary>
public static class StringSpanExtensions
{
    /// <summary>The lines of the text (split on \r\n, \n, \r and the other Unicode line ends), blank ones included.</summary>
    public static System.Text.SpanLineEnumerator SplitLines(this string text) => text.AsSpan().EnumerateLines();
}
