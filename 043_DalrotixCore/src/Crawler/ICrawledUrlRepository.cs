/*
 * Remembers crawled URLs as long hashes in a concurrent set, and is disposable.
 */
using System;

namespace Dalrotix.Core.Crawler
{
    internal interface ICrawledUrlRepository : IDisposable
    {
        ConcurrentHashSet<long> CrawledUrls { get; }
        bool Contains(PageToCrawl page);
        bool AddIfNew(PageToCrawl page);
    }
}
