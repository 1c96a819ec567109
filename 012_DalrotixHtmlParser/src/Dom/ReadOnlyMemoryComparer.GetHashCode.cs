namespace Dalrotix.HtmlParser.Dom;

internal partial class ReadOnlyMemoryComparer
{
    /// <summary>
    /// Ordinal hash of the characters, matching Equals.
    /// </summary>
    public int GetHashCode(ReadOnlyMemory<char> obj) => string.GetHashCode(obj.Span, StringComparison.Ordinal);
}
