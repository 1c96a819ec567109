/*
 * Collects crawl-time statistics: each URL is tracked, and hashes of its body text, title, meta
 * description and H1 are recorded. Those counts are later streamed back as duplicate-resource and
 * duplicate-content pairs. Every hash method takes the URL's hash and an optional hreflang, and
 * the combined variant takes both the title and meta description hashes. FlushAsync,
 * LoadStateAsync and ClearAsync manage the tracked state across the crawl, and implementations
 * must be disposed.
 */
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

public interface ICrawlTimeStatistics : IDisposable
{
    CrawlStatistics CrawlStatistics { get; set; }
    void TrackStatistics(UrlResource url);
    void TrackContentHash(long bodyTextHash, long urlHash, string? hrefLang = null);
    void TrackTitleHash(long titleHash, long urlHash, string? hrefLang = null);
    void TrackMetaDescriptionHash(long metaDescriptionHash, long urlHash, string? hrefLang = null);
    void TrackH1Hash(long h1Hash, long urlHash, string? hrefLang = null);
    void TrackTitleAndMetaDescriptionHash(long titleHash, long metaDescriptionHash, long urlHash, string? hrefLang = null);

    Task FlushAsync(CancellationToken cancellationToken = default);
    IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(CancellationToken cancellationToken = default);
    IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(
        bool hasHreflang,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default);

    int GetTrackedUrlCount();
    Task LoadStateAsync(CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
