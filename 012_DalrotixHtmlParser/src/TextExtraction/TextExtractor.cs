/*
 * Turns a parsed HTML document into browser-like visible text and heading statistics. ExtractText
 * collects the body's text twice through Collect and Walk. The first pass covers the whole body
 * and gives the document word count. The second covers the content area: the configured selector's
 * element, or else the body with boilerplate regions added to the excluded set. Flush and Collapse
 * turn each block's raw text into one item with single spaces, CountHeadings queries each heading
 * level across the body, and the extension methods join, hash and split the items afterwards.
 */
using System.Text;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.TextExtraction;

namespace Dalrotix.HtmlParser.TextExtraction;

/// <summary>
/// Kept by reference and read on every ExtractText call, so changes made between calls apply to the
/// next extraction.
/// </summary>
public sealed class TextExtractorOptions
{
    /// <summary>
    /// Selector of the page's content area; when empty or not found, the body without its
    /// navigation, header, footer and aside areas is the content.
    /// </summary>
    public string ContentCssSelector { get; set; }

    /// <summary>
    /// Selectors of areas whose text is never extracted.
    /// </summary>
    public List<string> ExcludedSelectors { get; set; } = [];
}

/// <summary>
/// Filled by ExtractText; with countsOnly the Text list and HeaderTwos stay empty, while HeaderOnes
/// is filled either way.
/// </summary>
public sealed class TextExtractorResults
{
    /// <summary>
    /// The content area's text, one item per block (paragraph, heading, list item, cell ...).
    /// </summary>
    public List<TextExtractorItem> Text { get; set; } = [];

    /// <summary>
    /// One item per visible, non-excluded h1 in document order, its text collapsed to single
    /// spaces; its length equals Header1Count.
    /// </summary>
    public List<TextExtractorItem> HeaderOnes { get; set; } = [];

    /// <summary>
    /// Like HeaderOnes but for h2, and left empty when ExtractText runs with countsOnly.
    /// </summary>
    public List<TextExtractorItem> HeaderTwos { get; set; } = [];

    /// <summary>
    /// Counts of visible, non-excluded headings per level across the whole body, not only the
    /// content area.
    /// </summary>
    public int Header1Count { get; set; }
    public int Header2Count { get; set; }
    public int Header3Count { get; set; }
    public int Header4Count { get; set; }
    public int Header5Count { get; set; }
    public int Header6Count { get; set; }

    /// <summary>
    /// Words in the content area.
    /// </summary>
    public int TotalContentWords { get; set; }

    /// <summary>
    /// Words in the whole visible body.
    /// </summary>
    public int TotalDocumentWords { get; set; }
}

public static class TextExtractionExtensions
{
    /// <summary>
    /// The extracted text, one block per line.
    /// </summary>
    public static string BuildText(this List<TextExtractorItem> items)
    {
        // A null list also reaches this check as the extension's receiver, so Hash treats null
        // like an empty list.
        if (items == null || items.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var item in items)
        {
            // A separator is written only once something has been written, so leading items with
            // empty text leave no blank line while later ones do: items "a" and "" give "a\n".
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            sb.Append(item.TextAsMemory.Span);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Hash of the extracted text, so pages with the same text get the same value whatever their markup.
    /// </summary>
    public static long Hash(this List<TextExtractorItem> items) => StringHasher.Hash(items.BuildText());

    /// <summary>
    /// How many non-blank pieces the text falls into at the separators, e.g. sentences at . ! ?
    /// </summary>
    public static int SplitCount(this ReadOnlyMemory<char> text, char[] separators)
    {
        // Each pass takes the text up to the next separator and drops it with the separator: "Hi.
        // Yo!" with '.' and '!' gives the pieces "Hi" and " Yo", a count of 2, with nothing left
        // after the final '!'.
        var count = 0;
        var remaining = text.Span;
        while (!remaining.IsEmpty)
        {
            var index = remaining.IndexOfAny(separators);
            var piece = index < 0 ? remaining : remaining[..index];
            // An empty piece counts as white space, so consecutive separators such as ".." add
            // nothing.
            if (!piece.IsWhiteSpace())
            {
                count++;
            }

            // With no separator left, the rest was the last piece and the loop ends.
            remaining = index < 0 ? ReadOnlySpan<char>.Empty : remaining[(index + 1)..];
        }

        return count;
    }
}

/// <summary>
/// Extracts the visible text of a page the way a browser renders it: script, style, template,
/// noscript and hidden elements give no text, block elements start new items and white space is
/// collapsed.
/// </summary>
public sealed class TextExtractor
{
    /// <summary>
    /// Log template for failed extractions, also handed with the exception to the repeated-event
    /// check before logging.
    /// </summary>
    internal const string ExtractFailedTemplate = "Error extracting text for {Url}";

    /// <summary>
    /// Elements whose whole subtree Walk and AppendText skip, matched on LocalName ignoring case.
    /// </summary>
    private static readonly HashSet<string> NoTextElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "noscript", "template", "head", "title", "meta", "link", "iframe", "object", "embed",
        "svg", "canvas", "select", "option", "datalist", "textarea", "input", "audio", "video", "map"
    };

    /// <summary>
    /// Elements that close the current text block before and after their contents, so
    /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;" gives items "a" and "b" rather than "ab"; br and
    /// hr, having no children, just split the text around them.
    /// </summary>
    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "address", "article", "aside", "blockquote", "body", "br", "caption", "dd", "details", "dialog", "div", "dl", "dt",
        "fieldset", "figcaption", "figure", "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hgroup", "hr",
        "li", "main", "nav", "ol", "p", "pre", "section", "summary", "table", "tbody", "td", "tfoot", "th", "thead", "tr", "ul"
    };

    /// <summary>
    /// Regions treated as page chrome when no content root is found; the trailing i makes the role
    /// values match case-insensitively.
    /// </summary>
    private const string BoilerplateSelector =
        "nav, header, footer, aside, [role='navigation' i], [role='banner' i], [role='contentinfo' i], [role='complementary' i]";

    private readonly Serilog.ILogger _logger;
    private readonly TextExtractorOptions _options;
    private readonly RepeatedEventLog _repeatedEvents;

    /// <summary>
    /// The logger falls back to Serilog's silent logger; options are required.
    /// </summary>
    public TextExtractor(Serilog.ILogger logger, TextExtractorOptions options, RepeatedEventLog repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _logger = logger ?? Serilog.Core.Logger.None;
        _options = options;
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    /// <summary>
    /// Extracts the page text. With countsOnly, only the word and heading counts and the h1 items
    /// (the response mapping compares the h1 text) are filled. Returns null when the document cannot be read.
    /// </summary>
    public TextExtractorResults ExtractText(IQueryableHtmlDocument document, bool countsOnly = false)
    {
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            var results = new TextExtractorResults();
            // A document without a DOM or body gives empty results with zero counts; null is
            // returned only from the catch below.
            var body = document.Document?.Body;
            if (body == null)
            {
                return results;
            }

            // Elements are matched by object reference; an excluded element hides its whole
            // subtree, because Walk never descends into it and IsExcluded checks every ancestor.
            var excluded = new HashSet<IElement>(ReferenceEqualityComparer.Instance);
            // A null selector list and blank selectors are skipped.
            foreach (var selector in _options.ExcludedSelectors ?? [])
            {
                if (!string.IsNullOrWhiteSpace(selector))
                {
                    AddAll(excluded, body.QuerySelectorAll(selector));
                }
            }

            var documentItems = new List<TextExtractorItem>();
            // Document words cover the whole body minus the configured exclusions, boilerplate
            // regions included.
            Collect(body, excluded, documentItems);
            results.TotalDocumentWords = CountWords(documentItems);

            var contentItems = new List<TextExtractorItem>();
            // Only the first element matching the content selector is used; a blank selector or no
            // match falls back to the body.
            var contentRoot = string.IsNullOrWhiteSpace(_options.ContentCssSelector) ? null : body.QuerySelector(_options.ContentCssSelector);
            if (contentRoot != null)
            {
                Collect(contentRoot, excluded, contentItems);
            }
            else
            {
                // A copy, so boilerplate regions are excluded only from the content pass, while
                // the heading counts below still see just the configured exclusions.
                var contentExcluded = new HashSet<IElement>(excluded, ReferenceEqualityComparer.Instance);
                AddAll(contentExcluded, body.QuerySelectorAll(BoilerplateSelector));
                Collect(body, contentExcluded, contentItems);
            }

            results.TotalContentWords = CountWords(contentItems);

            // Headings are counted over the whole body, not the content root, so an h1 inside a
            // header region still counts.
            results.Header1Count = CountHeadings(body, "h1", excluded, results.HeaderOnes);
            // With countsOnly the h2 texts are not built; the h1 texts always are.
            results.Header2Count = CountHeadings(body, "h2", excluded, countsOnly ? null : results.HeaderTwos);
            // h3 to h6 pass no list, so only their counts are computed.
            results.Header3Count = CountHeadings(body, "h3", excluded, null);
            results.Header4Count = CountHeadings(body, "h4", excluded, null);
            results.Header5Count = CountHeadings(body, "h5", excluded, null);
            results.Header6Count = CountHeadings(body, "h6", excluded, null);

            // With countsOnly, Text stays the empty list created with the results.
            if (!countsOnly)
            {
                results.Text = contentItems;
            }

            return results;
        }
        catch (Exception ex)
        {
            // Every failure returns null, but the warning is written only when the repeated-event
            // log allows it for this template and exception.
            if (_repeatedEvents.ShouldLog(_logger, ExtractFailedTemplate, ex))
            {
                _logger.Warning(ex, ExtractFailedTemplate, document.Uri);
            }

            return null;
        }
    }

    /// <summary>
    /// An element matched by several selectors is held once, since adding it again leaves the set
    /// unchanged.
    /// </summary>
    private static void AddAll(HashSet<IElement> set, IHtmlCollection<IElement> elements)
    {
        foreach (var element in elements)
        {
            set.Add(element);
        }
    }

    /// <summary>
    /// Counts each match of the tag with no excluded or hidden ancestor, itself included; when
    /// items is given, it also records the heading's text.
    /// </summary>
    private static int CountHeadings(IElement body, string tag, HashSet<IElement> excluded, List<TextExtractorItem> items)
    {
        var count = 0;
        foreach (var heading in body.QuerySelectorAll(tag))
        {
            // IsExcluded walks every ancestor, so a heading inside a hidden div or an excluded
            // region is neither counted nor recorded.
            if (IsExcluded(heading, excluded))
            {
                continue;
            }

            count++;
            if (items != null)
            {
                var text = new StringBuilder();
                AppendText(heading, text);
                // Unlike Flush, this adds an item even when the heading collapses to empty text.
                items.Add(new TextExtractorItem(Collapse(text)));
            }
        }

        return count;
    }

    /// <summary>
    /// The walk continues above the body through every ParentElement until it reaches null.
    /// </summary>
    private static bool IsExcluded(IElement element, HashSet<IElement> excluded)
    {
        for (var current = element; current != null; current = current.ParentElement)
        {
            if (excluded.Contains(current) || IsHidden(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the tree in document order; text of inline elements joins the current block, each
    /// block element closes it.
    /// </summary>
    private static void Collect(IElement root, HashSet<IElement> excluded, List<TextExtractorItem> items)
    {
        // One builder is shared across the whole walk and carries inline text from element to
        // element until a block boundary flushes it; the final Flush emits any text after the last
        // block.
        var block = new StringBuilder();
        Walk(root, excluded, items, block);
        Flush(block, items);
    }

    private static void Walk(INode node, HashSet<IElement> excluded, List<TextExtractorItem> items, StringBuilder block)
    {
        foreach (var child in node.ChildNodes)
        {
            // Text nodes go in raw; white space is collapsed only when the block is flushed.
            if (child.NodeType == NodeType.Text)
            {
                block.Append(child.NodeValue);
                continue;
            }

            // Excluded, no-text and hidden elements are skipped along with all their descendants,
            // and non-element nodes such as comments add nothing.
            if (child is not IElement element || excluded.Contains(element) || NoTextElements.Contains(element.LocalName) || IsHidden(element))
            {
                continue;
            }

            // Images add no text; their alt attribute is not read.
            if (element.LocalName == "img")
            {
                continue;
            }

            // Flushing both before and after a block keeps the text around it out of the block's
            // item: "a<div>b</div>c" gives "a", "b" and "c".
            var isBlock = BlockElements.Contains(element.LocalName);
            if (isBlock)
            {
                Flush(block, items);
            }

            Walk(element, excluded, items, block);

            if (isBlock)
            {
                Flush(block, items);
            }
        }
    }

    /// <summary>
    /// Gathers a heading's text without splitting it: a block child gets a space before its text
    /// instead of a new item, so "&lt;h1&gt;A&lt;div&gt;B&lt;/div&gt;&lt;/h1&gt;" reads "A B" once
    /// collapsed.
    /// </summary>
    private static void AppendText(INode node, StringBuilder text)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == NodeType.Text)
            {
                text.Append(child.NodeValue);
            }
            else if (child is IElement element && !NoTextElements.Contains(element.LocalName) && !IsHidden(element))
            {
                if (BlockElements.Contains(element.LocalName))
                {
                    text.Append(' ');
                }

                AppendText(element, text);
            }
        }
    }

    /// <summary>
    /// Hidden means a hidden attribute, whatever its value, or an inline style containing
    /// display:none or visibility:hidden; spaces are removed first, so "display : none" matches
    /// too. Classes and stylesheets are not read.
    /// </summary>
    private static bool IsHidden(IElement element)
    {
        if (element.HasAttribute("hidden"))
        {
            return true;
        }

        var style = element.GetAttribute("style");
        if (string.IsNullOrEmpty(style))
        {
            return false;
        }

        var compact = style.Replace(" ", string.Empty);
        return compact.Contains("display:none", StringComparison.OrdinalIgnoreCase)
               || compact.Contains("visibility:hidden", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clears the buffer on every call that finds text; a block of only white space collapses to
    /// empty and adds no item.
    /// </summary>
    private static void Flush(StringBuilder block, List<TextExtractorItem> items)
    {
        if (block.Length == 0)
        {
            return;
        }

        var text = Collapse(block);
        block.Clear();
        if (text.Length > 0)
        {
            items.Add(new TextExtractorItem(text));
        }
    }

    private static string Collapse(StringBuilder text)
    {
        var sb = new StringBuilder(text.Length);
        // Starting as if a space came before drops leading white space. Any run of white space
        // becomes one space, and a trailing space is cut below: "  a \n b  " becomes "a b".
        var lastWasSpace = true;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                    lastWasSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }

        if (sb.Length > 0 && sb[^1] == ' ')
        {
            sb.Length--;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Words are white-space separated tokens holding at least one letter or digit.
    /// </summary>
    private static int CountWords(List<TextExtractorItem> items)
    {
        // A token from WordsAsMemory counts once when any of its characters is a letter or digit,
        // and the inner loop stops at the first such character; a token of only punctuation counts
        // nothing.
        var count = 0;
        foreach (var item in items)
        {
            foreach (var word in item.WordsAsMemory)
            {
                foreach (var c in word.Span)
                {
                    if (char.IsLetterOrDigit(c))
                    {
                        count++;
                        break;
                    }
                }
            }
        }

        return count;
    }
}
