/*
 * Carries the per-page inputs for URI parsing: the page address and base, the raw and rendered
 * DOMs, the response headers and the anchor flags.
 */
using System.Collections.Specialized;
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.Uris;

public sealed record UriParserOptions
{
    public bool HtmlRenderedJavaScript { get; init; }
    public bool IncludeAnchors { get; init; }
    public bool IncludeAnchorBookmarks { get; init; }
    public Uri? Uri { get; init; }
    public Uri? BaseUri { get; set; }
    public IQueryableHtmlDocument? ResponseDom { get; init; }
    public IQueryableHtmlDocument? RenderedDom { get; init; }
    public NameValueCollection? HttpHeaders { get; init; }
}
