/*
 * Keeps a page's HTML in two forms, the raw response text and the rendered text, each paired with
 * a queryable document parsed by the single HtmlDocumentParser created in the constructor. The Add
 * methods store text and parse it; Html and HtmlDocument then prefer the rendered form and fall
 * back to the response form. AddResponseAndRenderedHtml and the HtmlDocument getter can make both
 * document properties point at one instance, so Clear and Dispose compare references and dispose a
 * shared instance only once. GetHtmlParserOptions lets callers pick parser options from the crawl
 * configuration before constructing the object.
 */
using System;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.Abstractions.Html.Dom;
using Dalrotix.HtmlParser.Html.Parser;
using Dalrotix.HtmlParser.Parser;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Html;

public sealed class PageHtmlDocuments : IPageHtmlDocuments, System.IDisposable
{
    internal const string ParseRenderedFailedTemplate = "Error Parsing Rendered HTML Memory Source";

    internal const string ParseResponseFailedTemplate = "Error Parsing Response HTML Memory Source";

    internal const string DisposeResponseFailedTemplate = "Error disposing ResponseDocument";

    internal const string DisposeRenderedFailedTemplate = "Error disposing RenderedDocument";

    private readonly Serilog.ILogger _logger;

    private readonly RepeatedEventLog _repeatedEvents;

    private bool _isDisposed;

    /// <summary>
    /// Both flags test the raw text length, not the parsed documents, so text that failed to parse
    /// still counts as present.
    /// </summary>
    public bool HasResponseHtml => ResponseHtml.Length > 0;

    public bool HasRenderedHtml => RenderedHtml.Length > 0;

    public System.ReadOnlyMemory<char> ResponseHtml { get; private set; }

    public System.ReadOnlyMemory<char> RenderedHtml { get; private set; }

    /// <summary>
    /// Rendered text wins whenever it is non-empty; otherwise the response text is returned, which
    /// may itself be empty.
    /// </summary>
    public System.ReadOnlyMemory<char> Html
    {
        get
        {
            if (RenderedHtml.Length != 0)
            {
                return RenderedHtml;
            }

            return ResponseHtml;
        }
    }

    public IQueryableHtmlDocument ResponseDocument { get; private set; }

    public IQueryableHtmlDocument RenderedDocument { get; private set; }

    /// <summary>
    /// The getter has a side effect: with no rendered document it stores ResponseDocument into
    /// RenderedDocument, so afterwards both properties hold one instance even though RenderedHtml
    /// may still be empty, and that instance keeps being returned until RenderedDocument is
    /// replaced or cleared.
    /// </summary>
    public IQueryableHtmlDocument HtmlDocument => RenderedDocument ?? (RenderedDocument = ResponseDocument);

    public PageHtmlDocuments(Serilog.ILogger logger, System.Nullable<HtmlParserOptions> htmlParserOptions = default(System.Nullable<HtmlParserOptions>), RepeatedEventLog repeatedEvents = null)
    {
        ArgumentNullException.ThrowIfNull(logger, "logger");
        _logger = logger.ForContext(base.GetType());
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
        InitHtmlParser(logger, htmlParserOptions);
    }

    public static HtmlParserOptions GetHtmlParserOptions(bool parseFullDocument = false)
    {
        if (!parseFullDocument)
        {
            return HtmlDocumentParser.DefaultHtmlParserOptions;
        }

        return HtmlDocumentParser.FullHtmlParserOptions;
    }

    /// <summary>
    /// Content extraction always takes the full options. Content search takes the text-only options
    /// only when the list has at least one item and every item is TextOnly; a null or empty list,
    /// or any item with TextOnly false, gives the full options. With neither feature the default
    /// options apply.
    /// </summary>
    public static HtmlParserOptions GetHtmlParserOptions(IWebsiteAuditorConfiguration config)
    {
        if (config.DoContentExtraction)
        {
            return HtmlDocumentParser.FullHtmlParserOptions;
        }

        if (config.DoContentSearch)
        {
            if (config.ContentSearchItems is { Count: > 0 } && config.ContentSearchItems.TrueForAll((ContentSearchItem i) => i.TextOnly))
            {
                return HtmlDocumentParser.TextOnlySearchHtmlParserOptions;
            }

            return HtmlDocumentParser.FullHtmlParserOptions;
        }

        return HtmlDocumentParser.DefaultHtmlParserOptions;
    }

    private void InitHtmlParser(Serilog.ILogger logger, System.Nullable<HtmlParserOptions> htmlParserOptions = default(System.Nullable<HtmlParserOptions>))
    {
        _htmlDocumentParser = new HtmlDocumentParser(logger, htmlParserOptions);
    }

    private HtmlDocumentParser _htmlDocumentParser;

    /// <summary>
    /// Null, empty or whitespace-only input is ignored and leaves earlier rendered HTML in place;
    /// the outer catch only sees what escapes the memory overload, which already catches parse
    /// errors itself.
    /// </summary>
    public void AddRenderedHtml(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        try
        {
            AddRenderedHtml(source.AsMemory());
        }
        catch (System.Exception exception)
        {
            _logger.Warning(exception, "Error adding rendered HTML");
        }
    }

    public void AddRenderedHtml(System.ReadOnlyMemory<char> source)
    {
        try
        {
            // The text is stored before parsing, so if parsing throws, RenderedHtml holds the new
            // text while RenderedDocument keeps the previous document or null; the warning is
            // written only when the repeated-event log allows it.
            if (source.Length != 0)
            {
                RenderedHtml = source;
                IHtmlDocument dom = _htmlDocumentParser.ParseHtml(source);
                RenderedDocument = new QueryableHtmlDocument(_logger, dom);
            }
        }
        catch (System.Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, ParseRenderedFailedTemplate, exception))
            {
                _logger.Warning(exception, ParseRenderedFailedTemplate);
            }
        }
    }

    public void AddResponseHtml(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        try
        {
            AddResponseHtml(source.AsMemory());
        }
        catch (System.Exception exception)
        {
            _logger.Warning(exception, "Error adding response HTML");
        }
    }

    public void AddResponseHtml(System.ReadOnlyMemory<char> source)
    {
        try
        {
            if (source.Length != 0)
            {
                // As in the rendered overload, the text is set before the parse, so a failed parse
                // leaves ResponseHtml and ResponseDocument out of step.
                ResponseHtml = source;
                IHtmlDocument dom = _htmlDocumentParser.ParseHtml(source);
                ResponseDocument = new QueryableHtmlDocument(_logger, dom);
            }
        }
        catch (System.Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, ParseResponseFailedTemplate, exception))
            {
                _logger.Warning(exception, ParseResponseFailedTemplate);
            }
        }
    }

    public void AddResponseAndRenderedHtml(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return;
        }

        try
        {
            AddResponseAndRenderedHtml(source.AsMemory());
        }
        catch (System.Exception exception)
        {
            _logger.Warning(exception, "Error adding response and rendered HTML");
        }
    }

    public void AddResponseAndRenderedHtml(System.ReadOnlyMemory<char> source)
    {
        try
        {
            // Parses once and points both rendered properties at the response text and document,
            // so Html and HtmlDocument return them and disposal must treat the document as shared;
            // on a parse failure only ResponseHtml has changed.
            if (source.Length != 0)
            {
                ResponseHtml = source;
                IHtmlDocument dom = _htmlDocumentParser.ParseHtml(source);
                ResponseDocument = new QueryableHtmlDocument(_logger, dom);
                RenderedHtml = ResponseHtml;
                RenderedDocument = ResponseDocument;
            }
        }
        catch (System.Exception exception)
        {
            if (_repeatedEvents.ShouldLog(_logger, ParseResponseFailedTemplate, exception))
            {
                _logger.Warning(exception, ParseResponseFailedTemplate);
            }
        }
    }

    /// <summary>
    /// Detaches all four properties before disposing, so the object is empty even when a dispose
    /// throws; each failure is logged without throttling. Clear does not set _isDisposed, so the
    /// object can be filled again.
    /// </summary>
    public void Clear()
    {
        IQueryableHtmlDocument responseDocument = ResponseDocument;
        IQueryableHtmlDocument renderedDocument = RenderedDocument;
        ResponseHtml = default(System.ReadOnlyMemory<char>);
        RenderedHtml = default(System.ReadOnlyMemory<char>);
        ResponseDocument = null;
        RenderedDocument = null;
        try
        {
            responseDocument?.Dispose();
        }
        catch (System.Exception exception)
        {
            _logger.Warning(exception, DisposeResponseFailedTemplate);
        }

        if (renderedDocument == responseDocument)
        {
            return;
        }

        try
        {
            renderedDocument?.Dispose();
        }
        catch (System.Exception exception2)
        {
            _logger.Warning(exception2, DisposeRenderedFailedTemplate);
        }
    }

    /// <summary>
    /// The finalizer passes false, so the documents are left alone and the object is only marked
    /// disposed.
    /// </summary>
    ~PageHtmlDocuments()
    {
        this.Dispose(isDisposing: false);
    }

    /// <summary>
    /// Runs once; later calls return at once. Only an explicit Dispose releases the documents, with
    /// the same steps as Clear but throttled warnings.
    /// </summary>
    private void Dispose(bool isDisposing)
    {
        if (_isDisposed)
        {
            return;
        }

        if (isDisposing)
        {
            IQueryableHtmlDocument responseDocument = ResponseDocument;
            IQueryableHtmlDocument renderedDocument = RenderedDocument;
            ResponseDocument = null;
            RenderedDocument = null;
            ResponseHtml = default(System.ReadOnlyMemory<char>);
            RenderedHtml = default(System.ReadOnlyMemory<char>);
            try
            {
                responseDocument?.Dispose();
            }
            catch (System.Exception exception)
            {
                if (_repeatedEvents.ShouldLog(_logger, DisposeResponseFailedTemplate, exception))
                {
                    _logger.Warning(exception, DisposeResponseFailedTemplate);
                }
            }

            if (renderedDocument != responseDocument)
            {
                try
                {
                    renderedDocument?.Dispose();
                }
                catch (System.Exception exception2)
                {
                    if (_repeatedEvents.ShouldLog(_logger, DisposeRenderedFailedTemplate, exception2))
                    {
                        _logger.Warning(exception2, DisposeRenderedFailedTemplate);
                    }
                }
            }
        }

        _isDisposed = true;
    }

    /// <summary>
    /// Suppressing finalization after cleanup keeps the finalizer from running later.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(isDisposing: true);
        System.GC.SuppressFinalize(this);
    }
}
