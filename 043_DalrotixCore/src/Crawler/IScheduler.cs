/*
 * Schedules pages for crawling: a BlockingCollection holds the pages to hand out, and concurrent
 * sets of long URL hashes track crawled and processed URLs. Pages enter through AddRoot, Add,
 * AddRange or Insert and leave through GetNext or Fill. Both of these take a crawl depth that
 * defaults to 0.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler
{
    internal interface IScheduler
    {
        BlockingCollection<PageToCrawl> Pages { get; }

        ConcurrentHashSet<long> CrawledUrls { get; }

        ConcurrentHashSet<long> ProcessedUrlRepository { get; }

        bool Exists(long urlHash);

        bool DoesExist(PageToCrawl page);

        bool AlreadyCrawled(long urlHash);

        bool IsAlreadyCrawled(PageToCrawl page);

        int Remaining { get; }

        int NumberOfPagesToInsert { get; }

        bool AddProcessed(long urlHash);

        void AddRoot(PageToCrawl page);

        bool Add(PageToCrawl page, bool force = false);

        void AddRange(IEnumerable<PageToCrawl> pages);
        
        void AddRangeToMemory(IEnumerable<PageToCrawl> pages);

        bool ForceAdd(PageToCrawl page);

        /// <summary>
        /// markAsProcessed defaults to true, so callers must pass false explicitly to opt out.
        /// </summary>
        bool AddCrawled(PageToCrawl page, bool markAsProcessed = true);

        void AddCrawledRange(IEnumerable<PageToCrawl> pages);

        PageToCrawl GetNext(int crawlDepth = 0);

        bool Fill(int crawlDepth = 0);

        void Clear();

        void Reset();

        void Insert(PageToCrawl page);

        void SaveScheduledUrls();

        void ManualIncrementProcessed();
    }
}
