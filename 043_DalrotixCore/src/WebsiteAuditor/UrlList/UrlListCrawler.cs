/*
 * Feeds a scheduled crawl from URL list files. When list crawling is on and files are configured,
 * it extracts every URL from the files and offers each one to the scheduler. Each URL goes through
 * duplicate checks, the page limit and the crawler's parameter, include/exclude and page filters
 * before it is added, and is tagged as coming from a URL list. A process completion value above
 * zero skips extraction entirely.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using System;
using System.Linq;
using Dalrotix.Common.Extensions;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor.UrlList
{
    internal class UrlListCrawler : ScheduledCrawler
    {
        /// <summary>
        /// Above zero, ScheduleUrls does no work; zero or less lets extraction run.
        /// </summary>
        private readonly int _processCompletion;

        public UrlListCrawler(CrawlContext crawlContext,
            WebsiteAuditCrawl websiteAuditCrawl,
            ChromeClient chromeClient,
            ILogger logger,
            IWebsiteAuditorConfiguration crawlConfiguration,
            IScheduler scheduler,
            SchedulerRobotsDotText robotsDotText,
            Settings settings,
            int processCompletion)
            : base(crawlContext, websiteAuditCrawl, chromeClient, logger, crawlConfiguration, robotsDotText, scheduler, 900000000, settings)
        {
            _processCompletion = processCompletion;
        }

        protected override bool ScheduleUrls()
        {
            // Every path returns true, including when list crawling is off or no list files are
            // set.
            if (!_crawlContext.CrawlConfiguration.CrawlUrlList || !_crawlContext.CrawlConfiguration.UrlListFiles.HasItems())
            {
                return true;
            }

            if (_processCompletion > 0)
            {
                //We've already scheduled the URLs from URL Lists, and they all go to the database
                return true;
            }

            this.ExtractAndScheduleUrls();
            this.FireEventLog("URL List Auditor Started");

            return true;
        }

        private void ExtractAndScheduleUrls()
        {
            var urlListFiles = _crawlContext.CrawlConfiguration.UrlListFiles
                .Select(u => u.FilePath);

            if (!urlListFiles.HasItems())
            {
                return;
            }

            this.FireEventLog("Extracting URLs from URL List files.");

            UrlExtractor urlExtractor = new UrlExtractor(_crawlContext.RootUri);
            var urls = urlExtractor.Extract(urlListFiles, _crawlContext.CancellationTokenSource.Token);

            if (urls.HasItems())
            {
                var count = urls.Count;
                for (int i = 0; i < count; i++)
                {
                    // Every 10,000 URLs, counting from the first, progress is logged and the
                    // scheduler saves what it holds. With 25,000 URLs this happens at i = 0,
                    // 10,000 and 20,000.
                    if (i % 10000 == 0)
                    {
                        this.FireEventLog($"Scheduling {i} of {count} URLs");
                        _scheduler.SaveScheduledUrls();
                    }

                    var uri = urls[i];
                    this.ScheduleUrl(uri);
                }
            }

            this.FireEventLog("URLs Scheduled");
            // The log line and the clear also run when nothing was extracted. Clearing releases
            // the extracted URLs once all have been offered to the scheduler.
            urls.Clear();
        }

        private void ScheduleUrl(Uri uri)
        {
            // Null entries from extraction are skipped without any event.
            if (uri == null)
            {
                return;
            }

            PageToCrawl pageToCrawl = new PageToCrawl(uri);
            // A URL already queued or already crawled is reported through the already-crawled
            // event and is not scheduled twice.
            if (_scheduler.DoesExist(pageToCrawl) || _scheduler.IsAlreadyCrawled(pageToCrawl))
            {
                this.FirePageAlreadyCrawledEvent(pageToCrawl);
                return;
            }

            this.SchedulePageToCrawl(pageToCrawl);
        }

        private void SchedulePageToCrawl(PageToCrawl pageToCrawl)
        {
            // Once the page limit is reached, further URLs are dropped silently.
            if (this.MaximumPagesToCrawlLimitReached)
            {
                return;
            }

            pageToCrawl.Source = UriSource.UrlList;
            pageToCrawl.IsInternal = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, pageToCrawl.Uri,
                out bool isSubdomain);
            pageToCrawl.IsSubDomain = isSubdomain;
            pageToCrawl.CrawlDepth = 900000000; //We don't know the CrawlDepth for URL List items or Google Analytics/Search Console items
            pageToCrawl.IsRoot = false;

            // The three filters run in this order, and the first one to reject stops the page.
            // Only a page that passes all three reaches the scheduler.
            if (!this.ShouldCrawlParameterizedUrl(pageToCrawl))
            {
                return;
            }

            if (!this.ShouldCrawlIncludeOrExcluedUrl(pageToCrawl))
            {
                return;
            }

            if (!this.ShouldCrawlPage(pageToCrawl))
            {
                return;
            }

            _scheduler.Add(pageToCrawl);
        }
    }
}
