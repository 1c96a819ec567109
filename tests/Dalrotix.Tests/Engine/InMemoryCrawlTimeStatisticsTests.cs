/*
 * InMemoryCrawlTimeStatistics holds hashes in memory and hands them to an
 * ICrawlTimeStatisticsPersistence when flushed. The test counts how often content hashes are
 * saved, using a persistence stub whose first save fails.
 */
using System.Collections.Concurrent;
using Dalrotix.Core.WebsiteAuditor.Statistics;
using Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;
using Xunit;

namespace Dalrotix.Tests.Engine;

public sealed class InMemoryCrawlTimeStatisticsTests
{
    // A flush whose save fails leaves its statistics for the final flush at dispose, even when nothing is
    // tracked after the failure.
    [Fact]
    public async Task FailedFlush_IsSavedAgainAtDispose()
    {
        var persistence = new FailingOncePersistence();
        // The flush threshold is set to its maximum, so the one tracked hash never triggers a
        // flush. Only the explicit FlushAsync and Dispose save anything.
        var statistics = new InMemoryCrawlTimeStatistics(Serilog.Core.Logger.None, persistence, flushThreshold: int.MaxValue);
        statistics.TrackTitleHash(1, 2);

        // The first save fails, and its IOException surfaces from FlushAsync.
        await Assert.ThrowsAsync<IOException>(() => statistics.FlushAsync());
        statistics.Dispose();

        // Dispose made a second save even though nothing was tracked after the failure, so the
        // failed statistics were kept for it.
        Assert.Equal(2, persistence.ContentSaves);
    }

    /// <summary>
    /// Only SaveContentHashUrlsAsync has behavior of its own. Every other member completes at once
    /// or returns empty data.
    /// </summary>
    private sealed class FailingOncePersistence : ICrawlTimeStatisticsPersistence
    {
        public int ContentSaves;
        public long WebsiteAuditCrawlId => 1;

        public Task SaveResourceHashCountsAsync(ConcurrentDictionary<ResourceHashKey, int> resourceHashCounts, CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// The counter goes to 1 on the first call, which fails with an IOException. The second
        /// call makes it 2 and succeeds.
        /// </summary>
        public Task SaveContentHashUrlsAsync(ConcurrentDictionary<ContentHashKey, ConcurrentBag<long>> contentHashUrls, CancellationToken cancellationToken = default) =>
            ++ContentSaves == 1 ? Task.FromException(new IOException("disk full")) : Task.CompletedTask;

        public Task<Dictionary<ResourceHashKey, int>> LoadResourceHashCountsAsync(CancellationToken cancellationToken = default) => Task.FromResult(new Dictionary<ResourceHashKey, int>());
        public Task<Dictionary<ContentHashKey, List<long>>> LoadContentHashUrlsAsync(CancellationToken cancellationToken = default) => Task.FromResult(new Dictionary<ContentHashKey, List<long>>());
        public Task ClearAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SaveCrawlStatisticsAsync(CrawlStatistics crawlStatistics, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<CrawlStatistics> LoadCrawlStatisticsAsync(CancellationToken cancellationToken = default) => Task.FromResult<CrawlStatistics>(null!);
        public void Dispose() { }
    }
}
