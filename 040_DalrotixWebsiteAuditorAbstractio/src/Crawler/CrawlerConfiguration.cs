namespace Dalrotix.WebsiteAuditor.Abstractions.Crawler;

/// <summary>
/// Represents the configuration for the crawling process.
/// </summary>
public sealed class CrawlerConfiguration
{
    /// <summary>
    /// The maximum number of html threads when crawling on Dalrotix (logical processor count).
    /// </summary>
    public int MaximumHtmlThreads { get; set; }

    /// <summary>
    /// The number of available html threads.
    /// </summary>
    public int AvailableHtmlThreads { get; set; }

    /// <summary>
    /// Maximum number of html URLs per second that can be crawled.
    /// </summary>
    public int MaximumHtmlUrlsPerSecond { get; set; }

    /// <summary>
    /// Maximum number of chrome instances that can be used when crawling.
    /// </summary>
    public int MaximumChromeInstances { get; set; }

    /// <summary>
    /// The number of available chrome instances.
    /// </summary>
    public int AvailableChromeInstances { get; set; }

    /// <summary>
    /// Maximum number of chrome URLs per second that can be crawled.
    /// </summary>
    public int MaximumChromeUrlsPerSecond { get; set; }

    /// <summary>
    /// Indicates whether concurrent crawling is enabled.
    /// </summary>
    public bool ConcurrentCrawling { get; set; }

    /// <summary>
    /// The limit on the number of audit process that can be running simultaneously when concurrent crawling is enabled.
    /// </summary>
    public int ConcurrentCrawlLimit { get; set; }

    /// <summary>
    /// Maximum number of URLs that can be crawled per single audit.
    /// </summary>
    public int MaximumUrlsPerCrawl { get; set; }

    /// <summary>
    /// Current running audit threads. Helps to identifier how many audits are currently running.
    /// </summary>
    public int CurrentThreadsRunning { get; set; }

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public string? Mode { get; set; }

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public int MaximumThreads => MaximumHtmlThreads;

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public int Logical => MaximumHtmlThreads;

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public int Current => CurrentThreadsRunning;

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public int Available => AvailableHtmlThreads;

    /// <summary>
    /// Backwards compatibility with V8 Desktop. Ignore this unless you are sure you need it
    /// </summary>
    [Obsolete("Required for backwards compatibility with V8 Desktop")]
    public bool ConcurrentEnabled => ConcurrentCrawling;
}
