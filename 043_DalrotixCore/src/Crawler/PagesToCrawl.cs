/*
 * Holds one batch of pages with counts of remaining and crawled pages, overall and for HTML.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Crawler;

public sealed class PagesToCrawl
{
    public int Remaining { get; set; }

    public int Crawled { get; set; }

    public int HtmlPagesRemaining { get; set; }

    public int HtmlPagesCrawled { get; set; }

    public IList<PageToCrawl> Pages { get; set; }
}
