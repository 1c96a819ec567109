/*
 * Wraps a parsed page so analysers can query it, and builds that wrapper from raw HTML text. The
 * factory's two entry points differ only in parser options: the default one drops comments and the
 * full one keeps them. Every query, the head and body accessors and Dispose are forwarded to the
 * single wrapped document.
 */
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Html.Parser;

namespace Dalrotix.HtmlParser;

/// <summary>
/// A parsed page as the analysers query it.
/// </summary>
public sealed class QueryableHtmlDocument : IQueryableHtmlDocument
{
    private readonly Serilog.ILogger _logger;

    public QueryableHtmlDocument(Serilog.ILogger logger, IHtmlDocument document)
    {
        // A null document throws before any field is set.
        ArgumentNullException.ThrowIfNull(document);
        _logger = logger;
        Document = document;
    }

    public IHtmlDocument Document { get; }

    /// <summary>
    /// The factory never sets this, so it stays null until a caller assigns it; TextExtractor puts
    /// it in its failure log.
    /// </summary>
    public Uri Uri { get; set; }

    /// <summary>
    /// This is the number of characters in the source text the document was parsed from, not a
    /// count over the DOM.
    /// </summary>
    public int Length => Document.Source.Memory.Length;

    /// <summary>
    /// The lang attribute of the html element, trimmed; null when absent or empty.
    /// </summary>
    public string Lang
    {
        get
        {
            var lang = Document.DocumentElement?.GetAttribute("lang")?.Trim();
            return string.IsNullOrEmpty(lang) ? null : lang;
        }
    }

    public IElement Head => Document.Head;

    public IElement Body => Document.Body;

    public IElement QuerySelector(string selectors) => Document.QuerySelector(selectors);

    public IHtmlCollection<IElement> QuerySelectorAll(string selectors) => Document.QuerySelectorAll(selectors);

    /// <summary>
    /// Disposing the wrapper disposes the wrapped document, which the wrapper owns.
    /// </summary>
    public void Dispose() => Document.Dispose();
}

/// <summary>
/// Parses HTML text into a queryable document.
/// </summary>
public static class QueryableHtmlDocumentFactory
{
    public static IQueryableHtmlDocument ToQueryableHtmlDocument(this ReadOnlyMemory<char> html, Serilog.ILogger logger = null)
        => Parse(html, logger, HtmlDocumentParser.DefaultHtmlParserOptions);

    public static IQueryableHtmlDocument ToQueryableFullHtmlDocument(this ReadOnlyMemory<char> html, Serilog.ILogger logger = null)
        => Parse(html, logger, HtmlDocumentParser.FullHtmlParserOptions);

    private static IQueryableHtmlDocument Parse(ReadOnlyMemory<char> html, Serilog.ILogger logger, HtmlParserOptions options)
    {
        // Without a logger, Serilog's global logger is used.
        logger ??= Serilog.Log.Logger;
        // Each call builds a new parser with the chosen options.
        var parser = new HtmlDocumentParser(logger, options);
        return new QueryableHtmlDocument(logger, parser.ParseHtml(html));
    }
}
