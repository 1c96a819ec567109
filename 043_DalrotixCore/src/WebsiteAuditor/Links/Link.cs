using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Common.Hashing;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Links;

/// <summary>
/// One reportable link record. It is pooled, so every property set by the constructor or parsing
/// must also be restored in Reset.
/// </summary>
public class Link : IPoolable<Link>
{
    [JsonIgnore]
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    /// <summary>
    /// Only used when querying the database
    /// </summary>
    [MigrationIgnore]
    public int RowNumber { get; set; }

    /// <summary>
    /// The URL we are linking from
    /// </summary>
    public long UrlId { get; set; }

    /// <summary>
    /// The URL this <see cref="Href"/> was found on
    /// </summary>
    public long ParentUrlId { get; set; }

    /// <summary>
    /// A hash of the <see cref="Href"/> String
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long HrefHash { get; set; }

    /// <summary>
    /// URL we are linking from
    /// </summary>
    [MigrationIgnore]
    public string? Url { get; set; }

    /// <summary>
    /// A hash of the <see cref="Url"/> String
    /// </summary>
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? ParentUrlHash { get; set; }
  
    public Uri? Uri { get; set; }
    
    /// <summary>
    /// The raw URL we are linking to ie as it appears in the href attribute
    /// </summary>
    [ReportColumn("Target URL", "Link", null, "Empty")]
    public string? Href { get; set; }

    /// <summary>
    /// URL Rank of the target URL
    /// </summary>
    [ReportColumn("Target URL Rank (UR)", "Link", null, 0)]
    public decimal HrefUrlRank { get; set; }

    /// <summary>
    /// The URL the link was found on (linking from)
    /// </summary>
    [ReportColumn("Linking URL", "Link", null, "None")]
    public string? ReferringUrl { get; set; }

    /// <summary>
    /// URL Rank of the URL the link was found on (linking from)
    /// </summary>
    [ReportColumn("Linking URL Rank (UR)", "Link", null, 0)]
    public decimal ReferringUrlRank { get; set; }

    /// <summary>
    /// The anchor text of the link.  If null means it is an image with no alt text
    /// </summary>
    [ReportColumn("Anchor Text", "Link", null, "Empty")]
    public string? AnchorText { get; set; }

    /// <summary>
    /// Whether the link points to a bookmark
    /// </summary>
    [ReportColumn("Bookmark", "Link", null, "Empty")]
    public string? Bookmark { get; set; }

    /// <summary>
    /// Whether the URI / href of the link contains a bookmark
    /// </summary>
    [ReportColumn("Contains Bookmark", "Link", null, "Empty")]
    public bool? ContainsBookmark { get; set; }

    /// <summary>
    /// If populated, flag as true if the bookmark points to an ID or NAME which exists.
    /// </summary>
    [ReportColumn("Bookmark Found", "Link", null, "Empty")]
    public bool? BookmarkFound { get; set; }

    /// <summary>
    /// If populated, flag as true if the bookmark points to the URL the link is on.
    /// </summary>
    [ReportColumn("Bookmark to Self", "Link", null, "Empty")]
    public bool? BookmarkToSelf { get; set; }

    /// <summary>
    /// Word count of the anchor text
    /// </summary>
    public int Words { get; set; }

    /// <summary>
    /// Whether the link is JavaScript
    /// </summary>
    [ReportColumn("JavaScript Status", "Link", null, "No")]
    public JavaScriptLinkStatus IsJavaScript { get; set; }

    /// <summary>
    /// Whether the target URL is HTTPS
    /// </summary>
    public bool? IsHttps { get; set; }

    /// <summary>
    /// Whether the protocol scheme matches the site's protocol scheme
    /// </summary>
    public bool? IsCorrectProtocol { get; set; }

    /// <summary>
    /// Whether it has a rel=nofollow attribute
    /// </summary>
    [ReportColumn("Nofollow", "Link", null, "No")]
    public bool? IsNofollow { get; set; }
    
    public bool? IsRelNofollow { get; set; }

    public bool? IsRobotsNofollow { get; set; }

    /// <summary>
    /// Whether the destination page is set to noindex - from crawled data
    /// </summary>
    public bool? IsNoindex { get; set; }

    /// <summary>
    /// Whether the destination page is canonicalized - from crawled data
    /// </summary>
    public bool? IsCanonicalised { get; set; }

    /// <summary>
    /// Whether it has a rel=Sponsored attribute
    /// </summary>
    [ReportColumn("Sponsored", "Link", null, "No")]
    public bool? IsSponsored { get; set; }

    /// <summary>
    /// Whether it has a rel=UGC attribute
    /// </summary>
    [ReportColumn("UGC", "Link", null, "No")]
    public bool? IsUgc { get; set; }

    /// <summary>
    /// Whether it has an image link with alt text
    /// </summary>
    [ReportColumn("Image", "Link", null, "No")]
    public bool? IsImage { get; set; }

    /// <summary>
    /// MIGHT HAVE BEEN ASSIGNED PRE CHAPTER SCOPED AUDITS
    /// </summary>
    [ReportColumn("Location", "Link", null, "No")]
    public LinkLocation? Location { get; set; }

    /// <summary>
    /// Whether the link is internal
    /// </summary>
    [ReportColumn("Internal", "Link", null, "Content")]
    public bool IsInternal { get; set; }

    /// <summary>
    /// Whether the link is malformed?
    /// </summary>
    [ReportColumn("Malformed", "Link", null, "Content")]
    public bool? IsMalformed { get; set; }

    /// <summary>
    /// Whether the link points to localhost
    /// </summary>
    public bool? IsLocal { get; set; }

    /// <summary>
    /// How was the link processed
    /// </summary>
    [ReportColumn("Crawl Status", "Link", null, "Not Crawled")]
    public CrawlStatus CrawlStatus { get; set; }

    /// <summary>
    /// Whether it is a file path
    /// </summary>
    public bool? IsFilePath { get; set; }

    /// <summary>
    /// Used to indicate that we should insert this link (used for
    /// artificial links and links pointing to missed resources)
    /// </summary>
    [MigrationIgnore]
    public bool Insert { get; set; }

    /// <summary>
    /// Whether or not this link should be crawled
    /// </summary>
    [MigrationIgnore]
    public bool DontCrawl { get; set; }

    /// <summary>
    /// Would return true if the URL is in the blacklist file.
    /// </summary>
    [Obsolete]
    public bool? IsVulnerable { get; set; }

    /// <summary>
    /// Only used when querying the database
    /// </summary>
    [MigrationIgnore]
    public UriEntry? UriEntry { get; set; }

    /// <summary>
    /// Whether or not the link <see cref="Href"/> has been checked for being a JavaScript link
    /// </summary>
    [MigrationIgnore]
    public bool IsJavaScriptChecked { get; set; }

    /// <summary>
    /// Whether or not the link has a non-descriptive text
    /// Used by BantuGauge code
    /// </summary>
    [ReportColumn("Has Non-descriptive Text", "Link", null, "No")]
    public bool? NonDescriptiveText { get; set; }

    /// <summary>
    /// Whether the target page has a URL rank
    /// Used by BantuGauge code
    /// </summary>
    [ReportColumn("Has URL Rank", "Link", null, "No")]
    public bool? HasLinkEquity { get; set; }

    [Obsolete]
    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? HtmlNodeHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? HtmlNodeParentUrlTextHash { get; set; }

    [JsonConverter(typeof(NullableLongToStringConverter))]
    public long? HtmlNodeUrlTextHash { get; set; }

    /// <summary>
    /// The result of looking up the reverse index of the <see cref="Link"/>'s
    /// <see cref="UriEntry"/>.
    ///
    /// In other words: the number of <see cref="Link"/>'s who share the same <see cref="UriEntry"/>.
    ///
    /// Used for figuring both the <see cref="LinkLocation"/> and <see cref="NonDescriptiveText" />.
    /// </summary>
    [ReportColumn("Linking URLs", "Link", null, "Empty")]
    public long LinkingUrls { get; set; }

    [ReportColumn("CSS Path", "Link", null, "--")]
    public string? CssPath { get; set; }

    /// <summary>
    /// The nofollow flags start as false rather than null, so they report "No" unless the parser
    /// sets them. Reset restores the same values.
    /// </summary>
    public Link()
    {
        IsRobotsNofollow = false;
        IsNofollow = false;
        IsRelNofollow = false;
        CrawlStatus = CrawlStatus.NotCrawled;
    }
     
    /// <summary>
    /// Fills HtmlNodeParentUrlTextHash and HtmlNodeUrlTextHash from plain concatenations and
    /// returns the URL+text hash. An empty cssPath returns 0 and leaves both hashes untouched.
    /// </summary>
    public long BuildHashesFast(IElement element, string cssPath)
    {
        try
        {
            if (string.IsNullOrEmpty(cssPath))
            {
                return 0;
            }

            // A null AnchorText, meaning an image with no alt text, hashes the same as empty text.
            ReadOnlySpan<char> anchorTextSpan = (this.AnchorText ?? string.Empty).AsSpan();
            ReadOnlySpan<char> urlSpan = Href.AsSpan();

            // When both the referring URL and the text are empty, the parent hash is set to 0
            // instead of hashing an empty string.
            int totalParent = ReferringUrl.Length + anchorTextSpan.Length;
            HtmlNodeParentUrlTextHash = totalParent == 0 ? 0 : HashConcat(ReferringUrl.AsSpan(), anchorTextSpan);
            // The strings are joined with no separator, so Href "/a" with text "Go" hashes the
            // string "/aGo".
            HtmlNodeUrlTextHash = HashConcat(urlSpan, anchorTextSpan);

            return HtmlNodeUrlTextHash.Value;
        }
        catch (Exception)
        {
            // Any exception zeroes both hashes and returns 0, so 0 is read as "no hash".
            HtmlNodeParentUrlTextHash = 0;
            HtmlNodeUrlTextHash = 0;
            return 0;
        }
    }

    /// <summary>
    /// Inputs up to this many chars are joined on the stack. Longer ones use a pooled array.
    /// </summary>
    private const int MaxStackallocChars = 512;

    private static long HashConcat(ReadOnlySpan<char> first, ReadOnlySpan<char> second)
    {
        int len = first.Length + second.Length;
        char[]? rented = null;
        // The stack buffer always has the fixed size so the stackalloc size is constant. A rented
        // array may be longer than len.
        Span<char> buf = len <= MaxStackallocChars
            ? stackalloc char[MaxStackallocChars]
            : (rented = System.Buffers.ArrayPool<char>.Shared.Rent(len));
        try
        {
            first.CopyTo(buf);
            second.CopyTo(buf[first.Length..]);
            // Only the first len chars are hashed, because the tail of either buffer is leftover
            // data.
            return StringHasher.Hash(buf[..len]);
        }
        finally
        {
            // A rented array is returned even if hashing throws.
            if (rented != null) System.Buffers.ArrayPool<char>.Shared.Return(rented);
        }
    }

    private static ReadOnlySpan<char> HtmlChars => "html".AsSpan();

    private static ReadOnlySpan<char> BodyChars => "body".AsSpan();
     
    /// <summary>
    /// Builds a path key from each element's name plus its id, or its class when there is no id.
    /// Non-element nodes and html/body are skipped. For example, div id="main" then a class="nav"
    /// gives "divmainanav". Returns the hash of that key joined with the anchor text.
    /// </summary>
    public long BuildHashes(IEnumerable<IElement> elements)
    {
        var stringBuilder = ObjectPools.StringBuilderPool.Get();

        try
        { 
            foreach (var element in elements)
            {
                var name = element.NodeName.AsSpan();
                var hasId = !string.IsNullOrEmpty(element.Id);
                var hasClassName = !string.IsNullOrEmpty(element.ClassName);

                if (element.NodeType == NodeType.Element
                    && !name.Equals(HtmlChars, StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(BodyChars, StringComparison.OrdinalIgnoreCase))
                {
                    stringBuilder.Append(element.NodeName);
                    if (hasId)
                    {
                        stringBuilder.Append(element.Id);
                    }
                    else if (hasClassName)
                    {
                        stringBuilder.Append(element.ClassName);
                    }
                }
            }

            // The path key is copied to a string here because the builder is returned to the pool
            // in finally.
            var cssSpan = stringBuilder.ToString();

            var anchorTextSpan = (this.AnchorText ?? string.Empty).AsSpan();

            var cssPathHashTuple = (cssSpan, this.AnchorText ?? string.Empty);

            var cssPathTotalLength = cssSpan.Length + anchorTextSpan.Length;

            // string.Create writes both parts straight into the result, so no intermediate joined
            // string is allocated.
            var cssPathHash = StringHasher.Hash(string.Create(cssPathTotalLength, cssPathHashTuple, static (span, state) =>
            {
                var (innerCssSpan, innerAnchorTextSpan) = state;
                var cssPathSpan = innerCssSpan.AsSpan();
                var anchorSpan = innerAnchorTextSpan.AsSpan();

                var cssDestination = span[..cssPathSpan.Length];
                cssPathSpan.CopyTo(cssDestination);

                // Empty anchor text copies nothing, and the length already excludes it.
                if (anchorSpan.Length > 0)
                {
                    var anchorDestination = span.Slice(cssPathSpan.Length, anchorSpan.Length);
                    anchorSpan.CopyTo(anchorDestination);
                }
            }));

            // This hashes the same referring URL + text join as BuildHashesFast, so both methods
            // give matching parent values.
            var parentUrlHashTuple = (ReferringUrl, this.AnchorText ?? string.Empty);
            var parentUrlTextHashLength = ReferringUrl.Length + anchorTextSpan.Length;

            HtmlNodeParentUrlTextHash = StringHasher.Hash(string.Create(parentUrlTextHashLength, parentUrlHashTuple, static (span, state) =>
            {
                var (innerParentUrlSpan, innerAnchorTextSpan) = state;
                var parentSpan = innerParentUrlSpan.AsSpan();
                var anchorSpan = innerAnchorTextSpan.AsSpan();

                var parentDestination = span[..parentSpan.Length];
                parentSpan.CopyTo(parentDestination);

                if (anchorSpan.Length > 0)
                {
                    var anchorDestination = span.Slice(parentSpan.Length, anchorSpan.Length);
                    anchorSpan.CopyTo(anchorDestination);
                }
            }));

            // This hashes the same Href + text join as BuildHashesFast, so duplicate detection
            // agrees between the two paths.
            var urlHashTuple = (Href, this.AnchorText ?? string.Empty);
            var urlTextHashTotalLength = Href.Length + anchorTextSpan.Length;
            HtmlNodeUrlTextHash = StringHasher.Hash(string.Create(urlTextHashTotalLength, urlHashTuple, static (span, state) =>
            {
                var (innerUrlSpan, innerAnchorTextSpan) = state;
                var urlSpan = innerUrlSpan.AsSpan();
                var anchorSpan = innerAnchorTextSpan.AsSpan();

                var urlDestination = span[..urlSpan.Length];
                urlSpan.CopyTo(urlDestination);

                if (anchorSpan.Length > 0)
                {
                    var anchorDestination = span.Slice(urlSpan.Length, anchorSpan.Length);
                    anchorSpan.CopyTo(anchorDestination);
                }
            }));

            return cssPathHash;
        }
        catch
        {
            // Any failure zeroes both stored hashes and returns 0.
            HtmlNodeParentUrlTextHash= 0;
            HtmlNodeUrlTextHash = 0;
            return 0;
        }
        finally
        {
            // The builder is always returned to the pool, whether the method succeeded or failed.
            Dalrotix.Core.ObjectPools.Return(stringBuilder);
        }
    }

    /// <summary>
    /// Returns the record to its constructor state for reuse from the pool. Nofollow flags go back
    /// to false and CrawlStatus to NotCrawled, matching the constructor.
    /// </summary>
    public void Reset()
    {
        RowNumber = 0;
        UrlId = 0;
        ParentUrlId = 0;
        HrefHash = 0;
        Url = null;
        ParentUrlHash = null;
        Uri = null;
        Href = null;
        HrefUrlRank = 0;
        ReferringUrl = null;
        ReferringUrlRank = 0;
        AnchorText = null;
        Bookmark = null;
        ContainsBookmark = null;
        BookmarkFound = null;
        BookmarkToSelf = null;
        Words = 0;
        IsJavaScript = JavaScriptLinkStatus.No;
        IsHttps = null;
        IsCorrectProtocol = null;
        IsNofollow = false;
        IsRelNofollow = false;
        IsRobotsNofollow = false;
        IsNoindex = null;
        IsCanonicalised = null;
        IsSponsored = null;
        IsUgc = null;
        IsImage = null;
        Location = null;
        IsInternal = false;
        IsMalformed = null;
        IsLocal = null;
        CrawlStatus = CrawlStatus.NotCrawled;
        IsFilePath = null;
        Insert = false;
        DontCrawl = false;
        IsVulnerable = null;
        UriEntry = null;
        IsJavaScriptChecked = false;
        NonDescriptiveText = null;
        HasLinkEquity = null;
        HtmlNodeHash = null;
        HtmlNodeParentUrlTextHash = null;
        HtmlNodeUrlTextHash = null;
        LinkingUrls = 0;
        CssPath = null;
    }
}
