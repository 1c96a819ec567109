namespace Dalrotix.Core.Robots.Caching;

using Dalrotix.Core.Crawler.Scheduling;
/// <summary>
/// Configuration options for the Redis-based disallowed URI cache
/// </summary>
public sealed class DisallowedUrisRedisCacheOptions : BaseRedisOptions
{
    /// <summary>
    /// Website audit crawl ID for unique cache key namespacing
    /// </summary>
    public long WebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// Whether to use Bloom filter for probabilistic checking
    /// </summary>
    public bool UseBloomFilter { get; set; } = true;

    /// <summary>
    /// Expected number of items for Bloom filter sizing
    /// </summary>
    public long BloomFilterExpectedItems { get; set; } = 1_000_000;

    /// <summary>
    /// Bloom filter false positive rate (0.0 to 1.0)
    /// </summary>
    public double BloomFilterFalsePositiveRate { get; set; } = 0.001;

    /// <summary>
    /// Whether to enable batch operations for better performance
    /// </summary>
    public bool EnableBatching { get; set; } = true;

    /// <summary>
    /// Maximum number of operations to batch together
    /// </summary>
    public int BatchSize { get; set; } = 100;
}
