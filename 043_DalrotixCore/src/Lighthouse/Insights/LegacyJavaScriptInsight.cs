using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Html;
using Dalrotix.Core.WebsiteAuditor.Urls;
using PuppeteerSharp;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// Applies Lighthouse's <c>legacy-javascript</c> audit to pages that have already been crawled.
///
/// <para>This is a post-processing step: it runs the detector over the script bodies the crawler already
/// captured and over the inline scripts in the page's own markup.</para>
///
/// <para><b>Reproducing Lighthouse</b> means reproducing three decisions, not just the modern-feature list:</para>
/// <list type="number">
///   <item><description>Which scripts get scanned: only main-frame, non-extension scripts</description></item>
///   <item><description>Which of those get reported: only the ones with 5,000 <b>bytes</b> of source or more</description></item>
///   <item><description>How the bytes saved become bytes transferred - by Lighthouse's compression ratio, because
///     Lighthouse never measures a transfer size</description></item>
/// </list>
/// </summary>
internal static partial class LegacyJavaScriptInsight
{
    /// <summary>
    /// Lighthouse skips any script shorter than this, and reports nothing if no script clears it.
    /// </summary>
    internal const int ByteThreshold = 5000;

    private static readonly IReadOnlyList<string> NoMatches = Array.Empty<string>();

    /// <summary>
    /// Detection results memoised per crawl configuration; the table lets the cache go with its configuration.
    /// </summary>
    private static readonly ConditionalWeakTable<IWebsiteAuditorConfiguration, CrawlScripts> ScriptsByCrawl = new();

    private static readonly SearchValues<string> ScriptOrCommentOpen =
        SearchValues.Create(["<!--", "<script"], StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One cache per configuration instance; the table holds the configuration weakly, so the cache
    /// is released with it.
    /// </summary>
    internal static CrawlScripts Crawl(IWebsiteAuditorConfiguration configuration) =>
        ScriptsByCrawl.GetValue(configuration, static _ => new CrawlScripts());

    /// <summary>
    /// The threshold is compared against the UTF-16 length, so a UTF-8 body with multi-byte
    /// characters is measured as JavaScript counts it; shorter scripts skip the detector and report
    /// no savings.
    /// </summary>
    private static LegacyJavaScriptDetector.Result DetectIfLongEnough(ReadOnlySpan<byte> utf8) =>
        LegacyJavaScriptDetector.Utf16Length(utf8) >= ByteThreshold
            ? LegacyJavaScriptDetector.Detect(utf8)
            : new LegacyJavaScriptDetector.Result(NoMatches, 0, LegacyJavaScriptDetector.Utf16Length(utf8));

    /// <summary>
    /// Warms the cache for a resource before any page is applied; the result is read later through
    /// Apply.
    /// </summary>
    internal static void DetectResource(IWebsiteAuditorConfiguration configuration, CrawledPage resource) =>
        Crawl(configuration).GetOrDetect(resource.UriHash, resource.ChromeRequestEntry);

    /// <summary>
    /// Fills the page's legacy-JavaScript script count and wasted bytes from its own script resources and
    /// inline scripts. Detection is memoised per crawl, but every count is derived from the page's own requests.
    /// </summary>
    internal static void Apply(CrawledPage crawledPage, UrlResource urlResource,
        IWebsiteAuditorConfiguration configuration)
    {
        var crawl = Crawl(configuration);

        var count = 0;
        long bytes = 0;

        var pageEntry = crawledPage.ChromeRequestEntry;
        // Scripts are compared with this frame; when the page has no frame id, every frame is in
        // scope.
        var mainFrameId = pageEntry?.NetworkRequestRecord?.FrameId;
        foreach (var resource in urlResource.Resources ?? [])
        {
            var entry = resource?.ChromeRequestEntry;
            if (resource == null || entry == null || entry.Type != ResourceType.Script || !IsInScope(entry, mainFrameId))
                continue;

            // The resource cache is keyed by the URL hash, so a script shared across pages is
            // detected once per crawl.
            var scanned = crawl.GetOrDetect(resource.UrlHash, entry);
            if (scanned is null || !Fails(scanned.Result))
                continue;

            // The decoded length recorded at detection stands in when the request record lacks
            // one.
            var request = ScriptRequestOf(entry, scanned.DecodedBytes);
            var wastedBytes = TransferBytes(scanned.Result, request);

            // Overwritten on every apply, not set once: the crawl is shared across requests.
            resource.LegacyJavaScriptWastedBytes = wastedBytes;
            resource.LegacyJavaScriptSignals = string.Join(", ", scanned.Result.Matches);

            count++;
            bytes += wastedBytes;
        }

        var document = crawledPage.Data?.HtmlDocument;
        if (document is not null && document.HasResponseHtml)
        {
            long? inlineBytes = null;
            ScriptRequest? documentRequest = null;

            var html = document.ResponseHtml;
            foreach (var range in InlineScripts(html.Span))
            {
                var text = html.Span[range];
                var result = crawl.GetOrDetect(text);
                if (!Fails(result))
                    continue;

                // All inline scripts share the document's own request, so it is built once and
                // only when a script fails.
                documentRequest ??= DocumentRequestOf(pageEntry, html.Span);

                inlineBytes = (inlineBytes ?? 0) + TransferBytes(result, documentRequest);
                count++;
            }
            bytes += inlineBytes ?? 0;
        }

        // Both totals are assigned, not added, so applying the same page again gives the same
        // figures.
        urlResource.LegacyJavaScriptScripts = count;
        urlResource.LegacyJavaScriptWastedBytes = bytes;
    }

    /// <summary>
    /// A script is reported only when it is at least <see cref="ByteThreshold"/> long and would save at least
    /// as many bytes.
    /// </summary>
    internal static bool Fails(LegacyJavaScriptDetector.Result result) =>
        result.Length >= ByteThreshold && result.EstimatedByteSavings >= ByteThreshold;

    /// <summary>
    /// Excludes browser-extension scripts and scripts from frames other than the page's main frame.
    /// </summary>
    private static bool IsInScope(EntryItem entry, string? mainFrameId)
    {
        if (entry.Uri?.Scheme == "chrome-extension")
            return false;

        // Without a main frame id there is nothing to compare against, so every frame is in scope.
        return mainFrameId is null || string.Equals(entry.NetworkRequestRecord?.FrameId, mainFrameId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Lighthouse weights the wasted bytes by the compression ratio: <c>transferSize * (uncompSize /
    /// contentLength)</c>, with both sizes defaulting to the content length. <see cref="JsRound"/> is
    /// <c>Math.round</c>, which rounds half-way cases toward +Infinity.
    /// </summary>
    internal static long TransferBytes(LegacyJavaScriptDetector.Result result, ScriptRequest? request) =>
        JsRound(result.EstimatedByteSavings * CompressionRatio(request, result.Length));

    internal static double CompressionRatio(ScriptRequest? request, int contentLength)
    {
        // With no request record the savings are reported uncompressed, at a ratio of 1.
        if (request is not { } r) return 1;

        var total = r.DecodedBodyLength ?? contentLength;
        var encoded = EstimateCompressedContentSize(r, total);
        // A zero size on either side would give a ratio of 0 or a division by zero, so both fall
        // back to 1. With a 100,000-byte body and 25,000 encoded bytes the ratio is 0.25, and
        // 20,000 bytes saved become 5,000 transferred.
        return total == 0 || encoded == 0 ? 1 : encoded / total;
    }

    /// <summary>
    /// Lighthouse's <c>estimateCompressedContentSize</c>, whose ratio is what multiplies
    /// <see cref="LegacyJavaScriptDetector.Result.EstimatedByteSavings"/>.
    /// </summary>
    private static double EstimateCompressedContentSize(ScriptRequest r, double totalBytes)
    {
        // Probably served from the browser's cache: no network bytes to go by, so assume a typical ratio.
        if (IsServedFromBrowserCache(r))
            return JsRound(totalBytes * 0.33);

        var decodedBody = r.DecodedBodyLength ?? 0.0;
        // An uncompressed response transfers its decoded size, so the ratio for a script is 1
        // unless it was compressed.
        var encoded = r.IsCompressed ? r.EncodedDataLength : decodedBody;
        // For a script the encoded length is returned as is, so the ratio is encoded bytes over
        // the total.
        if (r.IsScript)
            return encoded;

        // A missing, zero or non-finite decoded length gives a ratio of 1 instead of dividing by
        // it.
        var good = double.IsFinite(decodedBody) && decodedBody > 0;
        var ratio = good ? encoded / decodedBody : 1.0;
        return JsRound(totalBytes * ratio);
    }

    /// <summary>
    /// The "probably served by the browser's HTTP cache" test: a 304, or an <c>encodedDataLength</c> under 1% of
    /// the body.
    /// </summary>
    private static bool IsServedFromBrowserCache(ScriptRequest r)
    {
        // A failed request or one without response headers is never treated as cached.
        if (r is not { HasResponseHeaders: true, Failed: false }) return false;
        if (r.StatusCode == 304) return true;
        var decodedBody = r.DecodedBodyLength ?? 0.0;
        // With no decoded length the ratio is taken as 0, so a responded, non-failed request with
        // no body size always counts as cached.
        return (decodedBody > 0 ? r.EncodedDataLength / decodedBody : 0.0) < 0.01;
    }

    /// <summary>
    /// The script's request as <see cref="EstimateCompressedContentSize"/> reads it, or null when the entry has no
    /// network record; <paramref name="decodedBytes"/> stands in for a missing decoded body size.
    /// </summary>
    private static ScriptRequest? ScriptRequestOf(EntryItem entry, int decodedBytes) =>
        RequestOf(entry, isScript: true, decodedBytes);

    /// <summary>
    /// The page's own request, which inline scripts share, or null without a network record; the UTF-8 size
    /// of the markup stands in for a missing decoded body size.
    /// </summary>
    private static ScriptRequest? DocumentRequestOf(EntryItem? pageEntry, ReadOnlySpan<char> html) =>
        pageEntry is null ? null : RequestOf(pageEntry, isScript: false, System.Text.Encoding.UTF8.GetByteCount(html));

    private static ScriptRequest? RequestOf(EntryItem entry, bool isScript, int decodedBytes)
    {
        if (entry.NetworkRequestRecord is not { } record)
            return null;

        var headers = record.ResponseHeaders;
        return new ScriptRequest(
            IsScript: isScript,
            HasResponseHeaders: headers is { Count: > 0 },
            Failed: record.LoadingFailedUtc.HasValue,
            StatusCode: record.StatusCode ?? (int?)entry.StatusCode,
            EncodedDataLength: record.EncodedDataLength ?? entry.EncodedDataLength,
            DecodedBodyLength: entry.TimingDecodedBodySize ?? decodedBytes,
            IsCompressed: DocumentLatencyInsight.IsRequestCompressed(headers));
    }

    /// <summary>JavaScript's <c>Math.round</c>: half-way cases go toward +Infinity.</summary>
    private static long JsRound(double value) => (long)Math.Floor(value + 0.5);

    /// <summary>
    /// Scans page markup for inline, executable <c>&lt;script&gt;</c> elements, skipping comments, external
    /// scripts, <c>nomodule</c> scripts and non-JavaScript types.
    /// </summary>
    internal static List<Range> InlineScripts(ReadOnlySpan<char> html)
    {
        var result = new List<Range>();
        var index = 0;

        while (index < html.Length)
        {
            // Jump straight to the next `<!--` or `<script`.
            var found = html[index..].IndexOfAny(ScriptOrCommentOpen);
            if (found < 0) break;
            var start = index + found;
            var rest = html[(start + 1)..];

            if (rest.StartsWith("!--", StringComparison.Ordinal))
            {
                var end = rest.IndexOf("-->", StringComparison.Ordinal);
                // Resume just past the closing `-->`: start + 1 is where `!--` begins, end is
                // relative to that, and 3 skips the marker itself. An unterminated comment hides
                // everything after it, so scanning stops.
                index = end < 0 ? html.Length : start + 1 + end + 3;
                continue;
            }

            if (!IsTagNamed(rest, "script"))
            {
                // A match such as `<scripts` is not a script tag; step one character so the next
                // search starts past this `<`.
                index = start + 1;
                continue;
            }

            var openEnd = rest.IndexOf('>');
            // An unclosed open tag means there is no attribute list or body to read, so scanning
            // stops.
            if (openEnd < 0)
                break;

            var attributes = rest["script".Length..openEnd];
            var textStart = start + 1 + openEnd + 1;
            // Script text is raw text, so only a real `</script` end tag ends it; a `<script` or
            // `<!--` inside the body is not treated as markup because scanning resumes at the end
            // of the text.
            var closeTag = IndexOfEndTag(html[textStart..]);
            // A script with no end tag runs to the end of the document.
            var textEnd = closeTag < 0 ? html.Length : textStart + closeTag;

            if (!HasAttribute(attributes, "src") &&
                !HasAttribute(attributes, "nomodule") &&
                IsJavaScriptType(AttributeValue(attributes, "type")))
            {
                result.Add(textStart..textEnd);
            }

            // Continue after the text rather than after the open tag, so nothing inside a script
            // body is taken for another script.
            index = textEnd;
        }

        return result;
    }

    private static bool IsTagNamed(ReadOnlySpan<char> rest, string name) =>
        rest.Length > name.Length &&
        rest.StartsWith(name, StringComparison.OrdinalIgnoreCase) &&
        rest[name.Length] is '\t' or '\n' or '\u000c' or '\r' or ' ' or '/' or '>';

    private static int IndexOfEndTag(ReadOnlySpan<char> text)
    {
        var offset = 0;

        while (true)
        {
            // An end tag is `</script` followed by whitespace, `/`, `>` or the end of the text.
            var found = text[offset..].IndexOf("</script", StringComparison.OrdinalIgnoreCase);
            if (found < 0) return -1;

            var begin = offset + found;
            var close = begin + "</script".Length;
            // A match at the very end of the text still counts, so a truncated document ending in
            // `</script` closes the script.
            if (close >= text.Length || text[close] is '\t' or '\n' or '\u000c' or '\r' or ' ' or '/' or '>')
                return begin;

            // Not an end tag, such as `</scripts`; search again after the matched text.
            offset = close;
        }
    }

    private static bool HasAttribute(ReadOnlySpan<char> attributes, string name) =>
        AttributeIndex(attributes, name) >= 0;

    private static string? AttributeValue(ReadOnlySpan<char> attributes, string name)
    {
        var index = AttributeIndex(attributes, name);
        if (index < 0) return null;

        var rest = attributes[(index + name.Length)..].TrimStart();
        // A bare attribute such as `type` with no `=` has an empty value, which IsJavaScriptType
        // treats as JavaScript.
        if (rest.IsEmpty || rest[0] != '=') return string.Empty;

        rest = rest[1..].TrimStart();
        if (rest.IsEmpty) return string.Empty;

        if (rest[0] is '"' or '\'')
        {
            var end = rest[1..].IndexOf(rest[0]);
            // An unterminated quote takes the rest of the attribute text as the value.
            return (end < 0 ? rest[1..] : rest.Slice(1, end)).ToString();
        }

        var terminator = rest.IndexOfAny(" \t\n\r\u000c>");
        return (terminator < 0 ? rest : rest[..terminator]).ToString();
    }

    private static int AttributeIndex(ReadOnlySpan<char> attributes, string name)
    {
        var offset = 0;

        while (true)
        {
            var found = attributes[offset..].IndexOf(name, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return -1;

            var begin = offset + found;
            var after = begin + name.Length;
            // The name counts only at an attribute boundary, so `src` inside `data-src` or inside
            // a quoted value such as `a"src` is rejected unless a quote or separator precedes it.
            var atStart = begin == 0 ||
                attributes[begin - 1] is '\t' or '\n' or '\u000c' or '\r' or ' ' or '"' or '\'' or '/';
            var atEnd = after >= attributes.Length ||
                attributes[after] is '\t' or '\n' or '\u000c' or '\r' or ' ' or '/' or '=' or '>';

            if (atStart && atEnd) return begin;
            offset = after;
        }
    }

    private static bool IsJavaScriptType(string? type)
    {
        // A missing or blank type means classic JavaScript; any other type, such as JSON or a
        // template, is not executed and is skipped.
        if (string.IsNullOrWhiteSpace(type)) return true;

        var value = type.Trim();
        return value.Equals("module", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("text/javascript", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("application/javascript", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("application/ecmascript", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("text/ecmascript", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("text/x-javascript", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("application/x-javascript", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class CrawlScripts
    {
        /// <summary>
        /// Keyed by the resource's URL hash, so a script shared by many pages is scanned once.
        /// </summary>
        public readonly ConcurrentDictionary<long, ScannedScript?> ByUrlHash = new();

        public ScannedScript? GetOrDetect(long urlHash, EntryItem? entry)
        {
            // A cached null is returned as well, so a resource scanned once is never scanned again
            // for this crawl.
            if (ByUrlHash.TryGetValue(urlHash, out var cached)) return cached;

            // No body means nothing to detect. Not cached, so a later resource that does carry one is still scanned.
            if (entry is null || entry.Type != ResourceType.Script || entry.BodyLength == 0)
                return null;

            var result = DetectIfLongEnough(entry.GetBodySpan());
            var scanned = new ScannedScript(result, entry.BodyLength);
            // TryAdd keeps whichever result was stored first; the result returned here is still
            // the one just computed.
            ByUrlHash.TryAdd(urlHash, scanned); // A racing apply may have stored an identical result first.
            return scanned;
        }

        /// <summary>
        /// Keyed by a 64-bit xxHash3 of the inline text, so the same inline script on many pages is scanned once.
        /// </summary>
        public readonly ConcurrentDictionary<ulong, LegacyJavaScriptDetector.Result> ByInlineText = new();

        public LegacyJavaScriptDetector.Result GetOrDetect(ReadOnlySpan<char> inlineText)
        {
            // Short inline text is never hashed or cached; it fails the threshold anyway.
            if (inlineText.Length < ByteThreshold)
                return new LegacyJavaScriptDetector.Result(NoMatches, 0, inlineText.Length);

            // The UTF-16 bytes of the text are hashed, so identical text gives the same key on
            // every page.
            var key = XxHash3.HashToUInt64(MemoryMarshal.AsBytes(inlineText));
            if (ByInlineText.TryGetValue(key, out var cached)) return cached;

            var result = LegacyJavaScriptDetector.Detect(inlineText);
            ByInlineText.TryAdd(key, result);
            return result;
        }
    }

    /// <summary>
    /// The outcome of one detector run together with the script's decoded length; the body itself is not kept.
    /// </summary>
    internal sealed record ScannedScript(LegacyJavaScriptDetector.Result Result, int DecodedBytes);

    /// <summary>What <c>estimateCompressedContentSize</c> reads off the network record and headers.</summary>
    internal readonly record struct ScriptRequest(
        bool IsScript,
        bool HasResponseHeaders,
        bool Failed,
        int? StatusCode,
        double EncodedDataLength,
        double? DecodedBodyLength,
        bool IsCompressed);
}
