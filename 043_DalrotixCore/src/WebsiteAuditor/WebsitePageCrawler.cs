/*
 * Schedules the starting pages for the web stage of a website audit crawl: the configured root URL
 * first, then any seed URLs listed in the crawl settings. The root page passes through
 * CanSchedulePageToCrawl, while seed pages are added as scheduled directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor;

public class WebsitePageCrawler : PageCrawler
{
    public WebsitePageCrawler(
        Processes.CrawlerProcessOptions crawlerProcessOptions,
        CrawlContext crawlContext,
        WebsiteAuditCrawl websiteAuditCrawl
    ) : base(
        "Website Crawler",
        crawlerProcessOptions,
        crawlContext,
        websiteAuditCrawl,
        SchedulerCrawlStage.Web
    )
    {
    }

    protected override bool ScheduleUrls()
    {
        // The configured URL is parsed with the configured Uri as base, and the parsed entry is
        // taken from the second element of the returned tuple.
        var rootUri = UriCache.TryParse(UriType.Link, _crawlContext.CrawlConfiguration.Uri, _crawlContext.CrawlConfiguration.Url).Item2;
        
        // Add the root URL
        var rootPageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
        rootPageToCrawl.Initialize(rootUri);
        rootPageToCrawl.IsInternal = true;
        rootPageToCrawl.IsRoot = true;

        // When the root is rejected here the method still goes on to add seeds and returns true.
        if (CanSchedulePageToCrawl(rootPageToCrawl) == true)
        {
            PageScheduler.AddAsScheduled(rootPageToCrawl);
            Logger.Information("Root page scheduled for crawling: {RootUrl}", _crawlContext.CrawlConfiguration.Url);
        }

        // Add the seed URLs
        AddSeedUrls();

        return true;
    }

    private void AddSeedUrls()
    {
        if (WebsiteAuditCrawl.Settings.SeedUrlList.IsNotNullOrEmpty() == false)
        {
            return;
        }

        // The seed list is one string split on new lines; each piece is parsed by UriCache with
        // the configured root Uri as its base argument.
        var enumerator = new SpanSplitter.SplitEnumerator(WebsiteAuditCrawl.Settings.SeedUrlList.AsSpan(), SpanSplitter.Separaters.NewLine);
        var successCount = 0;
        var failureCount = 0;

        foreach (var seedUrlSpan in enumerator)
        {
            string seedUrl = seedUrlSpan.Characters.ToString();
            var (uriParsed, uriEntry) = UriCache.TryParse(UriType.Link, _crawlContext.CrawlConfiguration.Uri, seedUrl);

            // A line that fails to parse is counted and skipped rather than ending the loop.
            if (uriParsed == false)
            {
                failureCount++;
                continue;
            }

            var seedPageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            seedPageToCrawl.Initialize(uriEntry);
            seedPageToCrawl.IsInternal = true;
            seedPageToCrawl.IsRoot = false;
            seedPageToCrawl.Source = UriSource.SeedList;
            // Seeds are marked internal, non-root and from the seed list, and start one level
            // below the root at depth 1.
            seedPageToCrawl.CrawlDepth = 1;

            PageScheduler.AddAsScheduled(seedPageToCrawl);
            successCount++;
        }

        Logger.Information(
            "Seed URL processing completed - {SuccessCount} added, {FailureCount} failed to parse", 
            successCount, 
            failureCount
        );
    }
}
