/*
 * Store of pages waiting to be crawled, with root, single and bulk adds that return bool, plus
 * GetNext, Clear and Count. It is disposable.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler
{
    internal interface IPagesToCrawlRepository : IDisposable
    {
        bool AddRoot(PageToCrawl page);

        bool Add(PageToCrawl page);

        bool AddRange(IEnumerable<PageToCrawl> pages);

        PageToCrawl GetNext();

        void Clear();

        int Count();
    }
}
