using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Crawler.PageScheduler;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// Provides configuration options for the LinkSchedulerRedisCache, including storage mode, sharding, and Redis
/// connection settings.
/// </summary>
public sealed class LinkSchedulerRedisCacheOptions : BaseRedisOptions
{
    /// <summary>
    /// Gets or sets the storage mode used for link caching, which determines how, when and if link uniqueness is checked.
    /// </summary>
    public LinkStorageMode StorageMode { get; set; }

    /// <summary>
    /// Number of shards to distribute hashes across. Recommended: 40-56.
    /// Higher count = more memory isolation, more operations on finalization.
    /// </summary>
    public int ShardCount { get; set; } = 40;

    /// <summary>
    /// Batch size for flushing to Redis buffer. Separate parameter for clarity.
    /// </summary>
    public int FlushBatchSize { get; set; } = 10_000;

    /// <summary>
    /// Enable Bloom filter for tier 2 (better memory efficiency, load-based tiering)
    /// </summary>
    public bool UseBloomFilter { get; set; } = true;

    /// <summary>
    /// Memory threshold for auto-selecting mode (MB). Above this -> Bloom filter.
    /// </summary>
    public long AutoTierThresholdMB { get; set; } = 5000;

    /// <summary>
    /// When using Bloom filter, expected total unique URLs.
    /// Undersize = higher false positive rate. Oversize = more memory waste.
    /// Rule of thumb: (num_shards * avg_urls_per_shard_in_lru) * 5
    /// </summary>
    public long BloomFilterExpectedItems { get; set; } = 10_000_000;

    /// <summary>
    /// Bloom filter false positive rate (0.0 - 1.0).
    /// Lower = more memory, more accuracy. 0.001 = 0.1% false positives.
    /// </summary>
    public double BloomFilterFalsePositiveRate { get; set; } = 0.001;

    /// <summary>
    /// Maximum items in Redis buffer before blocking writes (backpressure).
    /// Prevents unbounded memory growth if Redis can't keep up.
    /// </summary>
    public int MaxRedisBufferSize { get; set; } = 1_000_000;

    /// <summary>
    /// How often to check memory pressure (in tier 2)
    /// </summary>
    public int MemoryCheckIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Target crawl ID for exporting data to a SQLite database. This matches the crawl ID on the database
    /// </summary>
    public long WebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// Gets or sets the directory path where data files will be stored. This is used when writing to SQLite database,
    /// and/or breaking down temporary sqlite databases for merging sorted results when finishing the crawl
    /// </summary>
    public string? DataDirectory { get; set; }

    /// <summary>
    /// Enable parallel finalization operations (merge, export to SQLite).
    /// </summary>
    public bool EnableParallelProcessing { get; set; } = true;

    /// <summary>
    /// Maximum degree of parallelism for concurrent operations.
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>
    /// Delete shard files after merge to reclaim disk space.
    /// Keep false if you need to debug or re-run merge queries.
    /// </summary>
    public bool DeleteShardsAfterMerge { get; set; } = true;

    /// <summary>
    /// SQLite journal mode: WAL is faster for concurrent reads/writes.
    /// Options: DELETE (default journal), WAL (write-ahead logging), MEMORY
    /// </summary>
    public string SqliteJournalMode { get; set; } = "WAL";

    /// <summary>
    /// SQLite synchronous mode: NORMAL provides good speed with reasonable durability.
    /// Options: OFF (fastest, least durable), NORMAL, FULL (slowest, most durable)
    /// </summary>
    public string SqliteSynchronous { get; set; } = "NORMAL";

    /// <summary>
    /// SQLite page size in bytes. Larger pages can improve write performance for large datasets.
    /// Options: 1024, 2048, 4096, 8192, 16384, 32768, 65536
    /// </summary>
    public int SqlitePageSize { get; set; } = 4096;

    /// <summary>
    /// SQLite cache size in pages. Negative values = KB (e.g., -20000 = 20MB cache).
    /// Higher = faster bulk operations, more memory usage.
    /// </summary>
    public int SqliteCacheSize { get; set; } = -20000;
}
