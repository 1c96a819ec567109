using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Dom;

namespace Dalrotix.HtmlParser.Html.Parser;

/// <summary>
/// What the parser keeps of a page. Comments are only needed where the whole markup is searched
/// or extracted.
/// </summary>
public readonly record struct HtmlParserOptions
{
    public bool KeepComments { get; init; }
}

/// <summary>
/// Parses HTML the way a browser does (HTML5 tree construction, done by AngleSharp). Scripting is
/// on, as in the browser that renders pages, so noscript content is text, not elements.
/// </summary>
public sealed class HtmlDocumentParser
{
    /// <summary>
    /// For analysis: the DOM without comments.
    /// </summary>
    public static readonly HtmlParserOptions DefaultHtmlParserOptions = new() { KeepComments = false };

    /// <summary>
    /// For content extraction and HTML content search: the whole markup, comments included.
    /// </summary>
    public static readonly HtmlParserOptions FullHtmlParserOptions = new() { KeepComments = true };

    /// <summary>
    /// For content search on text only, where comments never match.
    /// </summary>
    public static readonly HtmlParserOptions TextOnlySearchHtmlParserOptions = new() { KeepComments = false };

    private readonly Serilog.ILogger _logger;
    private readonly AngleSharp.Html.Parser.HtmlParser _parser;

    public HtmlDocumentParser(Serilog.ILogger logger, HtmlParserOptions? options = null)
    {
        _logger = logger;
        var parserOptions = options ?? DefaultHtmlParserOptions;
        _parser = new AngleSharp.Html.Parser.HtmlParser(new AngleSharp.Html.Parser.HtmlParserOptions
        {
            IsScripting = true,
            SkipComments = !parserOptions.KeepComments
        });
    }

    public IHtmlDocument ParseHtml(ReadOnlyMemory<char> source)
    {
        var document = _parser.ParseDocument(source.ToString());
        return new ParsedHtmlDocument(document, source);
    }
}
