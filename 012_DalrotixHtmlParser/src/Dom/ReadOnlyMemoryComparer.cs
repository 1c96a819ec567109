/*
 * Compares character memory by its text, ordinal and case-sensitive, so separate buffers holding
 * equal characters match.
 */
namespace Dalrotix.HtmlParser.Dom;

internal partial class ReadOnlyMemoryComparer : IEqualityComparer<ReadOnlyMemory<char>> {
  internal static readonly ReadOnlyMemoryComparer Instance = new();

  public bool Equals(ReadOnlyMemory<char> x, ReadOnlyMemory<char> y) => x.Span.Equals(y.Span, StringComparison.Ordinal);
}
