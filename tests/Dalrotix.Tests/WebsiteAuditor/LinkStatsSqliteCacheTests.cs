/*
 * Uses a SQLite-backed link-stats cache in a fresh temp directory. One test checks that per-target
 * counts are summed across batch writes, the other that an HTML node hash counts as new only once,
 * even after a flush.
 */
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Xunit;

namespace Dalrotix.Tests.WebsiteAuditor;

public sealed class LinkStatsSqliteCacheTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "dalrotix-linkstats-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void CountsForOneTargetAddUpAcrossBatches()
    {
        using (var cache = new LinkStatsSqliteCache(_directory, batchSize: 2))
        {
            // With batchSize 2, the second AddStats fills a batch. The third entry repeats target
            // 1 and must add to the stored counts: 3 + 2 = 5.
            cache.AddStats(new LinkStatsStruct { HrefHash = 1, InternalInlinkCount = 3, InternalFollowInlinkCount = 3 });
            cache.AddStats(new LinkStatsStruct { HrefHash = 2, InternalInlinkCount = 1, JavaScriptLinkCount = 1 });
            // The batch of two targets was written; this one goes into a later batch.
            cache.AddStats(new LinkStatsStruct { HrefHash = 1, InternalInlinkCount = 2, InternalNofollowInlinkCount = 2 });
            cache.Flush();

            var stats = cache.ReadAll();

            Assert.Equal(2, cache.GetCount());
            Assert.Equal(5, stats[1].InternalInlinkCount);
            // Follow and nofollow counts are kept apart: 3 comes from the first entry and 2 from
            // the third.
            Assert.Equal(3, stats[1].InternalFollowInlinkCount);
            Assert.Equal(2, stats[1].InternalNofollowInlinkCount);
            Assert.Equal(1, stats[2].JavaScriptLinkCount);
        }
    }

    [Fact]
    public void AnHtmlNodeHashIsNewOnlyOnceEvenAfterAFlush()
    {
        using var cache = new LinkStatsSqliteCache(_directory);

        Assert.True(cache.TryAddHtmlNodeHash(42, null));
        Assert.False(cache.TryAddHtmlNodeHash(42, null));
        cache.Flush();

        Assert.False(cache.TryAddHtmlNodeHash(42, null));
        // The batch returns only unseen hashes; 42 was added earlier, so only 7 comes back.
        Assert.Equal(new List<long> { 7 }, cache.TryAddHtmlNodeHashBatch(new long[] { 42, 7 }, null));
    }

    public void Dispose()
    {
        // Pooled connections are cleared so the directory's database files can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }
}
