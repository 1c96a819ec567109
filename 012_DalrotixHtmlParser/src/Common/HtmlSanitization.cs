/*
 * Holds the switches choosing which element kinds a sanitization pass removes, and its result:
 * output HTML, counts of misplaced elements per document region, and an optional exception.
 */
namespace Dalrotix.HtmlParser.Common;

public sealed class HtmlSanitizationOptions {
  public bool RemoveStyleTags { get; set; }
  public bool RemoveJavaScriptScriptTags { get; set; }
  public bool RemoveNoscriptTags { get; set; }
  public bool RemoveInvalidHeadElements { get; set; }
}

public sealed class HtmlSanitizationResult {
  public string SanitizedHtml { get; init; } = string.Empty;
  public int InvalidElementsBeforeDoctype { get; init; }
  /// <summary>
  /// Case-insensitive, so element type names differing only by case, such as "META" and "meta", are
  /// stored once.
  /// </summary>
  public HashSet<string> InvalidHeadElementTypes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
  public int InvalidElementsInHead { get; init; }
  public int InvalidElementsBetweenHeadAndBody { get; init; }
  public int InvalidElementsAfterBody { get; init; }
  public Exception? Exception { get; init; }
}
