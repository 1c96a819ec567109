/*
 * Holds one URL queued for crawling, with its hash, parent link, redirect chain, retry state and
 * robots.txt outcome. The constructors and Initialize load it from a UriEntry.
 * FillUrlsAndUriHashes derives missing URL strings and hashes from the Uri objects, and
 * FillUrisAndUriHashes does the reverse, building Uri objects from the strings. Reset clears the
 * page data so a pool can hand the instance out again, and it returns any linked RedirectedFrom
 * page to the CrawledPage pool.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Uris;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Crawler;

public class PageToCrawl : IPoolable<PageToCrawl>
{
    public const int DefaultWebCrawlDepth = 0;
    /// <summary>
    /// Each non-crawler source gets its own base depth, spaced 100,000,000 apart and far above the
    /// crawler default of 0.
    /// </summary>
    public const int DefaultSitemapDepth = 500_000_000;
    public const int DefaultGoogleAnalyticsDepth = 600_000_000;
    public const int DefaultGoogleSearchConsoleDepth = 700_000_000;
    public const int DefaultMobileDepth = 800_000_000;
    public const int DefaultUrlListDepth = 900_000_000;

    /// <summary>
    /// A zero value here makes GetUriHostHash hash Uri.Host again on every read.
    /// </summary>
    private readonly long _uriHostHash;

    /// <summary>
    /// The two lease flags are left out of JSON, and Reset does not clear them.
    /// </summary>
    [JsonIgnore]
    public bool IsFirstLease { get; set; }

    [JsonIgnore]
    public bool IsCheckedOut { get; set; }

    public int RowId { get; set; }
    public long Id { get; set; }

    /// <summary>
    /// The 64-bit hash is written through LongToStringConverter, so it appears as a JSON string
    /// rather than a number.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UriHash { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long UriHostHash => GetUriHostHash();

    public Uri Uri { get; set; }
    public string Url { get; set; }
    public UriSource Source { get; set; }
    public CrawlSource CrawlSource { get; set; }
    public RedirectType RedirectType { get; set; }
    public Uri ParentUri { get; set; }
    public string ParentUrl { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long SitemapUrlHash { get; set; }

    public bool IsSubDomain { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long RedirectedFromHash { get; set; }

    public bool RedirectLoop { get; set; }
    public Uri RedirectedToUri { get; set; }
    public string RedirectedToUrl { get; set; }
    public Uri RedirectedFromUri { get; set; }

    [JsonConverter(typeof(LongToStringConverter))]
    public long RedirectedToHash { get; set; }

    public string RedirectedFromUrl { get; set; }
    public string ExpectedLanguage { get; set; }
    public bool IsRoot { get; set; }
    public bool IsInternal { get; set; }
    public bool IsNofollow { get; set; }
    public int CrawlDepth { get; set; }
    public CrawledPage RedirectedFrom { get; set; }
    public int RedirectPosition { get; set; }
    public bool IsRetry { get; set; }
    public bool Retrying { get; set; }
    public decimal RetryAfter { get; set; }
    public int RetryCount { get; set; }

    public DateTime? CrawlStart { get; set; }
    public bool Disallowed { get; set; }
    public string RobotsTxtRule { get; set; }

    public PageToCrawl()
    {
    }

    /// <summary>
    /// Treats the URI as internal and not a subdomain, and computes its hash directly.
    /// </summary>
    internal PageToCrawl(Uri uri)
    {
        Initialize(new UriEntry { Uri = uri, IsInternal = true, IsSubdomain = false, UriHash = UriHelper.UriHash(uri) });
    }

    public PageToCrawl(UriEntry uriEntry)
    {
        Initialize(uriEntry);
    }

    /// <summary>
    /// Falls back from the stored field to a hash of the host, and then to 0 when there is no Uri,
    /// so 0 means the host hash is unknown.
    /// </summary>
    private long GetUriHostHash() =>
        _uriHostHash != 0 ? _uriHostHash :
        Uri == null ? 0 :
        StringHasher.HashText(Uri.Host);

    public void Initialize(UriEntry uriEntry)
    {
        Uri = uriEntry.Uri;
        // -1 is the starting position here, while Reset leaves 0, so a pooled instance needs
        // Initialize to get -1 back.
        RedirectPosition = -1;
        // Url stays null when the entry has no Uri.
        Url = Uri?.OriginalUrl();
        UriHash = uriEntry.UriHash;
        IsInternal = uriEntry.IsInternal;
        IsSubDomain = uriEntry.IsSubdomain;
    }

    /// <summary>
    /// A zero hash or an empty string counts as missing, and a value already present is never
    /// overwritten.
    /// </summary>
    internal void FillUrlsAndUriHashes()
    {
        if (Uri != null)
        {
            if (UriHash == 0)
                UriHash = UriHelper.UriHash(Uri);

            if (string.IsNullOrEmpty(Url))
                Url = Uri?.OriginalUrl();
        }

        if (RedirectedToUri != null)
        {
            if (RedirectedToHash == 0)
                RedirectedToHash = UriHelper.UriHash(RedirectedToUri);

            if (string.IsNullOrEmpty(RedirectedToUrl))
                RedirectedToUrl = RedirectedToUri?.OriginalUrl();
        }

        if (RedirectedFromUri != null)
        {
            if (RedirectedFromHash == 0)
                RedirectedFromHash = UriHelper.UriHash(RedirectedFromUri);

            if (string.IsNullOrEmpty(RedirectedFromUrl))
                RedirectedFromUrl = RedirectedFromUri?.OriginalUrl();
        }

        if (string.IsNullOrEmpty(ParentUrl) && ParentUri != null)
            ParentUrl = ParentUri?.OriginalUrl();
    }

    /// <summary>
    /// This is the reverse of FillUrlsAndUriHashes: it builds Uri objects from the strings, then
    /// hashes them.
    /// </summary>
    internal void FillUrisAndUriHashes()
    {
        if (Uri == null && !string.IsNullOrEmpty(Url) && Uri == null)
            Uri = UriHelper.TryCreate(Url);

        // This runs after the Uri is built, so a Uri parsed from Url is hashed in the same call.
        if (Uri != null && UriHash == 0)
            UriHash = UriHelper.UriHash(Uri);

        if (RedirectedToUri == null && !string.IsNullOrEmpty(RedirectedToUrl))
        {
            if (RedirectedToUri == null)
                RedirectedToUri = UriHelper.TryCreate(RedirectedToUrl);
        }

        // The redirect target is parsed before it is hashed, matching the order used for the main
        // Uri.
        if (RedirectedToUri != null && RedirectedToHash == 0)
            RedirectedToHash = UriHelper.UriHash(RedirectedToUri);

        if (RedirectedFromUri == null && !string.IsNullOrEmpty(RedirectedFromUrl))
        {
            if (RedirectedFromUri == null)
                RedirectedFromUri = UriHelper.TryCreate(RedirectedFromUrl);
        }

        if (RedirectedFromUri != null && RedirectedFromHash == 0)
            RedirectedFromHash = UriHelper.UriHash(RedirectedFromUri);

        // We should always have a RedirectedFromUri, if we have a ParentUri 
        if (ParentUri != null && RedirectedFromHash == 0)
            RedirectedFromHash = UriHelper.UriHash(RedirectedFromUri);

        // ParentUri is rebuilt last, and unlike the other links it gets no hash.
        if (ParentUri == null && !string.IsNullOrEmpty(ParentUrl))
        {
            if (ParentUri == null)
                ParentUri = UriHelper.TryCreate(ParentUrl);
        }
    }

    /// <summary>
    /// Returns null when no Uri is set.
    /// </summary>
    public override string ToString() => Uri?.OriginalUrl();

    /// <summary>
    /// IsFirstLease and IsCheckedOut are not touched, and _uriHostHash is readonly, so it keeps
    /// whatever the constructor set.
    /// </summary>
    public void Reset()
    {
        RowId = 0;
        Id = 0;
        UriHash = 0;
        Uri = null;
        Url = null;
        Source = UriSource.Root;
        CrawlSource = CrawlSource.Crawler;
        RedirectType = RedirectType.None;
        ParentUri = null;
        ParentUrl = null;
        SitemapUrlHash = 0;
        IsSubDomain = false;
        RedirectedFromHash = 0;
        RedirectLoop = false;
        RedirectedToUri = null;
        RedirectedToUrl = null;
        RedirectedFromUri = null;
        RedirectedToHash = 0;
        RedirectedFromUrl = null;
        ExpectedLanguage = null;
        IsRoot = false;
        IsInternal = false;
        IsNofollow = false;
        // CrawlDepth and RedirectPosition both drop to 0 here, not to the -1 that Initialize uses
        // for RedirectPosition.
        CrawlDepth = default;
        RedirectPosition = default;
        IsRetry = false;
        Retrying = false;
        RetryAfter = default;
        RetryCount = default;
        CrawlStart = null;
        Disallowed = false;
        RobotsTxtRule = null;
        // The linked CrawledPage goes back to its own pool, and the reference is cleared so the
        // reused instance no longer points at a page the pool may hand out again.
        if (RedirectedFrom != null)
        {
            ObjectPoolRegistry.CrawledPagePool.Return(RedirectedFrom);
            RedirectedFrom = null;
        }
    }
}
