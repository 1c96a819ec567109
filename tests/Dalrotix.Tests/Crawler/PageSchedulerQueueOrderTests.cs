using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.Crawler;

public class PageSchedulerQueueOrderTests
{
    static PageToCrawl Page(string path, int depth) => new(new Uri("http://127.0.0.1" + path)) { CrawlDepth = depth };

    // The website stage hands out its queued pages shallowest first (breadth-first), a page queued twice keeps its
    // first depth, and pages of the later stages (sitemap band from depth 500000000) wait for their own stage.
    [Fact]
    public void WebStageFetchesBreadthFirstAndLeavesLaterStages()
    {
        var directory = Directory.CreateTempSubdirectory("crawl-queue-").FullName;
        try
        {
            using (var cache = new PageSchedulerQueueSqliteCache(directory))
            {
                cache.InsertPages([Page("/deep", 2), Page("/", 0), Page("/sitemap-page", 500000000), Page("/mid", 1)]);
                cache.InsertPages([Page("/", 3)]);

                var web = cache.FetchNextBatch(startCrawlDepth: 0, firstInFirstOut: false);
                Assert.Equal(["/", "/mid", "/deep"], web.Pages.Select(p => new Uri(p.Url).AbsolutePath));
                Assert.Equal([0, 1, 2], web.Pages.Select(p => p.CrawlDepth));
                Assert.Equal(3, web.Remaining);

                cache.DeletePages(web.Pages);
                Assert.Empty(cache.FetchNextBatch(startCrawlDepth: 0, firstInFirstOut: false).Pages);

                var sitemap = cache.FetchNextBatch(startCrawlDepth: 500000000, firstInFirstOut: false);
                Assert.Equal(["/sitemap-page"], sitemap.Pages.Select(p => new Uri(p.Url).AbsolutePath));
            }
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(directory, recursive: true);
        }
    }
}
