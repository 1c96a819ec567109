/*
 * Carries the crawler's limits and its current load: HTML thread counts and rates, Chrome instance
 * counts and rates, concurrency settings and the URL cap. All of these are plain settable values
 * with no validation.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Crawler
{
    public sealed class CrawlerConfiguration
    {
        public int MaximumHtmlThreads { get; set; }
        public int AvailableHtmlThreads { get; set; }
        public int MaximumHtmlUrlsPerSecond { get; set; }
        public int MaximumChromeInstances { get; set; }
        public int AvailableChromeInstances { get; set; }
        public int MaximumChromeUrlsPerSecond { get; set; }
        public bool ConcurrentCrawling { get; set; }
        public int ConcurrentCrawlLimit { get; set; }
        public int MaximumUrlsPerCrawl { get; set; }
        public int CurrentThreadsRunning { get; set; }

        /// <summary>
        /// The obsolete read-only aliases only forward to MaximumHtmlThreads,
        /// CurrentThreadsRunning, AvailableHtmlThreads and ConcurrentCrawling, so setting those
        /// also changes what older callers read; Mode is stored alone, and no Chrome value has an
        /// alias.
        /// </summary>
        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public string Mode { get; set; }

        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public int MaximumThreads => MaximumHtmlThreads;

        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public int Logical => MaximumHtmlThreads;

        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public int Current => CurrentThreadsRunning;

        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public int Available => AvailableHtmlThreads;

        [Obsolete("Required for backwards compatibility with V8 Desktop")]
        public bool ConcurrentEnabled => ConcurrentCrawling;
    }
}
