using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Html;
using Dalrotix.HtmlParser.Html.Parser;

namespace Dalrotix.Core.Crawler;

/// <summary>
/// Reads a page's body into PageData: the raw bytes, the character set (Content-Type header first,
/// then a meta charset in the first bytes, else UTF-8), and for HTML the parsed response document,
/// which no render follows, so it is the rendered document too; other text bodies (CSS,
/// JavaScript, JSON, XML...) are kept decoded in ResourceBody.
/// </summary>
public sealed partial class WebContentExtractor : IWebContentExtractor
{
    private const int MetaCharSetScanBytes = 2048;

    private readonly ILogger _logger;
    private readonly HtmlParserOptions _htmlParserOptions;
    private readonly RepeatedEventLog _repeatedEvents;

    public WebContentExtractor()
        : this(Log.Logger)
    {
    }

    /// <summary>
    /// With <paramref name="storeHtml"/> the whole HTML document is kept when parsing, not only the
    /// parts the crawl's analysis reads.
    /// </summary>
    public WebContentExtractor(ILogger logger, bool storeHtml = false)
        : this(logger, PageHtmlDocuments.GetHtmlParserOptions(parseFullDocument: storeHtml), RepeatedEventLog.None)
    {
    }

    public WebContentExtractor(ILogger logger, HtmlParserOptions htmlParserOptions, RepeatedEventLog repeatedEvents)
    {
        _logger = logger ?? Log.Logger;
        _htmlParserOptions = htmlParserOptions;
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    public async Task<PageData> GetContent(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);

        var stopwatch = Stopwatch.StartNew();
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        stopwatch.Stop();

        var contentType = response.Content.Headers.ContentType;
        var pageData = new PageData
        {
            Bytes = bytes,
            DataLength = bytes.LongLength,
            DownloadTime = stopwatch.Elapsed.TotalMilliseconds,
        };

        var charSet = CleanCharSet(contentType?.CharSet) ?? MetaCharSet(bytes);
        pageData.CharSet = charSet;
        pageData.Encoding = GetEncoding(charSet);

        if (bytes.Length == 0)
        {
            return pageData;
        }

        var text = Decode(bytes, pageData.Encoding);
        if (IsHtml(contentType, bytes))
        {
            var documents = new PageHtmlDocuments(_logger, _htmlParserOptions, _repeatedEvents);
            documents.AddResponseAndRenderedHtml(text);
            pageData.HtmlDocument = documents;
        }
        else if (IsText(contentType))
        {
            pageData.ResourceBody = text;
        }

        return pageData;
    }

    /// <summary>
    /// For a page already fetched and parsed elsewhere (a browser): its character set comes from
    /// the Content-Type header, and its bytes are the response HTML in that encoding.
    /// </summary>
    public PageData GetContent(IPageHtmlDocuments pageHtmlDocuments, NameValueCollection headers)
    {
        var charSet = null as string;
        if (MediaTypeHeaderValue.TryParse(headers?["Content-Type"], out var contentType))
        {
            charSet = CleanCharSet(contentType.CharSet);
        }

        var encoding = GetEncoding(charSet);
        var bytes = pageHtmlDocuments is { HasResponseHtml: true }
            ? encoding.GetBytes(pageHtmlDocuments.ResponseHtml.Span.ToArray())
            : [];

        return new PageData
        {
            HtmlDocument = pageHtmlDocuments,
            CharSet = charSet,
            Encoding = encoding,
            Bytes = bytes,
            DataLength = bytes.LongLength,
        };
    }

    private static string? CleanCharSet(string? charSet)
    {
        var cleaned = charSet?.Trim().Trim('"', '\'').Trim();
        return string.IsNullOrEmpty(cleaned) ? null : cleaned;
    }

    /// <summary>
    /// The charset of a &lt;meta charset&gt; or &lt;meta http-equiv content="...; charset=..."&gt;
    /// in the first bytes of the body.
    /// </summary>
    private static string? MetaCharSet(byte[] bytes)
    {
        var head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, MetaCharSetScanBytes));
        var match = MetaCharSetRegex().Match(head);
        return match.Success ? CleanCharSet(match.Groups[1].Value) : null;
    }

    private static Encoding GetEncoding(string? charSet)
    {
        if (charSet is null)
        {
            return Encoding.UTF8;
        }

        try
        {
            return Encoding.GetEncoding(charSet);
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8;
        }
    }

    private static string Decode(byte[] bytes, Encoding encoding)
    {
        // A byte order mark names the encoding whatever the header says, and is not part of the text.
        var bomEncoding = null as Encoding;
        var bomLength = 0;
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
        {
            (bomEncoding, bomLength) = (Encoding.UTF8, 3);
        }
        else if (bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble))
        {
            (bomEncoding, bomLength) = (Encoding.Unicode, 2);
        }
        else if (bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble))
        {
            (bomEncoding, bomLength) = (Encoding.BigEndianUnicode, 2);
        }

        return (bomEncoding ?? encoding).GetString(bytes, bomLength, bytes.Length - bomLength);
    }

    private static bool IsHtml(MediaTypeHeaderValue? contentType, byte[] bytes)
    {
        var mediaType = contentType?.MediaType;
        if (mediaType is not null)
        {
            return mediaType.Equals("text/html", StringComparison.OrdinalIgnoreCase)
                || mediaType.Equals("application/xhtml+xml", StringComparison.OrdinalIgnoreCase);
        }

        // Without a Content-Type the body is sniffed for an HTML start.
        var start = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return start.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
            || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsText(MediaTypeHeaderValue? contentType)
    {
        var mediaType = contentType?.MediaType;
        return mediaType is not null
            && (mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                || mediaType.EndsWith("javascript", StringComparison.OrdinalIgnoreCase)
                || mediaType.EndsWith("json", StringComparison.OrdinalIgnoreCase)
                || mediaType.EndsWith("xml", StringComparison.OrdinalIgnoreCase));
    }

    [GeneratedRegex("""<meta[^>]+charset\s*=\s*["']?([A-Za-z0-9_.:\-]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex MetaCharSetRegex();
}
