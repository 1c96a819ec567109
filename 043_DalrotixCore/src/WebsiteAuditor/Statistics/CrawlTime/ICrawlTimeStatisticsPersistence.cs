/*
 * Stores crawl-time statistics for one WebsiteAuditCrawlId. Saves take the live concurrent
 * dictionaries of resource hash counts and of content hashes mapped to URL hashes. Loads return
 * these as plain Dictionary and List forms. Whole CrawlStatistics objects are saved and loaded
 * alongside them, ClearAsync wipes the stored state, and implementations must be disposed.
 */
using System.Collections.Concurrent;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

public interface ICrawlTimeStatisticsPersistence : IDisposable
{
    long WebsiteAuditCrawlId { get; }

    Task SaveResourceHashCountsAsync(
        ConcurrentDictionary<ResourceHashKey, int> resourceHashCounts,
        CancellationToken cancellationToken = default);

    Task SaveContentHashUrlsAsync(
        ConcurrentDictionary<ContentHashKey, ConcurrentBag<long>> contentHashUrls,
        CancellationToken cancellationToken = default);

    Task<Dictionary<ResourceHashKey, int>> LoadResourceHashCountsAsync(
        CancellationToken cancellationToken = default);

    Task<Dictionary<ContentHashKey, List<long>>> LoadContentHashUrlsAsync(
        CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task SaveCrawlStatisticsAsync(
        CrawlStatistics crawlStatistics,
        CancellationToken cancellationToken = default);

    Task<CrawlStatistics> LoadCrawlStatisticsAsync(
        CancellationToken cancellationToken = default);
}
