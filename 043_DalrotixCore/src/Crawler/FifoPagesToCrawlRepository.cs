/*
 * In-memory first-in, first-out queue of pages, backed by a ConcurrentQueue; AddRoot is a plain
 * Add, every add returns true, and GetNext returns null when the queue is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler
{
    internal class FifoPagesToCrawlRepository : IPagesToCrawlRepository, IDisposable
    {
        private ConcurrentQueue<PageToCrawl> _urlQueue = new ConcurrentQueue<PageToCrawl>();

        public bool AddRoot(PageToCrawl page)
        {
            return this.Add(page);
        }

        public bool Add(PageToCrawl page)
        {
            _urlQueue.Enqueue(page);

            return true;
        }

        public bool AddRange(IEnumerable<PageToCrawl> pages)
        {
            foreach (var page in pages)
            {
                _urlQueue.Enqueue(page);
            }

            return true;
        }

        public PageToCrawl GetNext()
        {
            PageToCrawl page;

            _urlQueue.TryDequeue(out page);

            return page;
        }

        public void Clear()
        {
            // Clear swaps in a new queue instead of emptying the current one.
            _urlQueue = new ConcurrentQueue<PageToCrawl>();
        }

        public int Count()
        {
            return _urlQueue.Count;
        }

        public virtual void Dispose()
        {
            // After Dispose the queue field is null, so any later call throws
            // NullReferenceException.
            _urlQueue = null;
        }
    }
}
