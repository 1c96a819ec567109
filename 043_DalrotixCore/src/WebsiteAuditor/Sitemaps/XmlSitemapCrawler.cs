/*
 * Feeds the URLs listed in XML sitemaps into the crawl scheduler. Website sitemap URLs from
 * configuration are downloaded and parsed first, then local sitemap files. The extractor raises
 * SitemapParsed for each batch of URLs. Each batch is scheduled page by page and saved, then its
 * hreflang alternates are scheduled and saved, and then the batch is republished through
 * SitemapUrlsFoundByCrawler. While this runs, the shared ThreadManager limit is lowered to one
 * thread and restored afterwards. Two flags record the end of the download and file passes, and
 * the audit's ParsedXmlSitemaps progress becomes Complete only when both are set.
 */
using System;
using System.Linq;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using ExtractedXmlSitemapUrls = System.Collections.Generic.List<Dalrotix.Core.WebsiteAuditor.Sitemaps.ExtractedXmlSitemapUrl>;
using ExtractedXmlSitemaps = System.Collections.Generic.List<Dalrotix.Core.WebsiteAuditor.Sitemaps.ExtractedXmlSitemap>;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps
{
    internal class XmlSitemapCrawler : ScheduledCrawler
    {
        private readonly int _processCompletion;
        private bool _downloadCompleted;
        private bool _filesCompleted;

        /// <summary>
        /// True only after ExtractWebsiteXmlSitemaps and ExtractXmlSitemapFiles have each either
        /// finished or found nothing to do; ScheduleUrls uses it to decide whether to mark the
        /// sitemap stage Complete.
        /// </summary>
        public bool IsFinished => _filesCompleted && _downloadCompleted;

        public XmlSitemapCrawler(CrawlContext crawlContext, WebsiteAuditCrawl websiteAuditCrawl, ChromeClient chromeClient, ILogger logger, IWebsiteAuditorConfiguration crawlConfiguration, IScheduler scheduler, SchedulerRobotsDotText robotsDotText, Settings settings, int processCompletion)
            : base(crawlContext, websiteAuditCrawl, chromeClient, logger, crawlConfiguration, robotsDotText, scheduler, 500000000, settings, null)
        {
            _processCompletion = processCompletion;
        }

        /// <summary>
        /// Returns true when the sitemap stage is done or has nothing to do, and false when
        /// extraction threw; such an exception leaves ParsedXmlSitemaps at Running and is only
        /// logged at Debug level.
        /// </summary>
        protected override bool ScheduleUrls()
        {
            //no sitemaps to crawl - exit
            if (!_crawlContext.CrawlConfiguration.CrawlSitemaps || (_crawlContext.CrawlConfiguration.XmlSitemaps.IsNullOrEmpty() && !_crawlContext.CrawlConfiguration.XmlSitemapFiles.HasItems()))
            {
                WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Complete;
                _sitemapCrawlComplete = true;
                return true;
            }

            // A stage already marked Complete is not extracted again, so a repeated call after a
            // successful pass returns true at once.
            if (this.WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps == WebsiteAuditProgressState.Complete)
            {
                return true;
            }

            // The current limit is captured before it is lowered so that the finally block can
            // restore it even if extraction throws.
            var maxThreads = ThreadManager.MaxThreads;
            bool result = false;

            try
            {
                //Sitemaps thread only uses 1 thread
                ThreadManager.ResetMaxThreads(1);

                WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Running;

                ExtractAndScheduleSitemapUrls();

                // On a normal return both extraction passes have set their flags, so this is true;
                // an exception jumps past it and result stays false.
                if (IsFinished)
                {
                    WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Complete;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Logger?.Debug(ex, "An error occured whilst extracting and scheduling sitemap URLs");
            }
            finally
            {
                ThreadManager.ResetMaxThreads(maxThreads);
            }

            return result;
        }

        /// <summary>
        /// The download pass runs before the file pass, and each sets its own completion flag,
        /// which IsFinished combines.
        /// </summary>
        private void ExtractAndScheduleSitemapUrls()
        {
            ExtractWebsiteXmlSitemaps();

            ExtractXmlSitemapFiles();
        }

        private void ScheduleExtractedUrls(ExtractedXmlSitemapUrls urls)
        {
            if (!urls.HasItems())
            {
                return;
            }

            foreach (ExtractedXmlSitemapUrl url in urls)
            {
                // The source depends on the entry's own Hreflang: an entry with an empty Hreflang
                // is tagged XMLSitemap, and one with a value such as en-gb is tagged
                // XMLSitemapHreflang.
                ScheduleSitemapUrl(url, url.Hreflang.IsNullOrEmpty() ? UriSource.XMLSitemap : UriSource.XMLSitemapHreflang);
            }

            //Save URLS
            _scheduler.SaveScheduledUrls();

            //Hreflang URLs
            foreach (ExtractedXmlSitemapHreflang hreflang in urls.SelectMany(u => u.Hreflangs).DistinctBy(h => h.Url))
            {
                // Alternates from all entries in the batch are flattened and de-duplicated by Url,
                // so an alternate listed under several entries is scheduled once per batch, still
                // passing through the already-queued check.
                ScheduleSitemapUrl(hreflang.Url, hreflang.SitemapUrlHash, UriSource.XMLSitemapHreflang);
            }

            //Save Remaining URLS
            _scheduler.SaveScheduledUrls();

            // The batch is published only after both saves, and the list is cleared only after
            // this synchronous event call has returned.
            XmlSitemapUrlsExtract(urls);

            urls.Clear();
        }

        private void ExtractXmlSitemapFiles()
        {
            // With no configured files the file pass counts as finished immediately, so IsFinished
            // can still become true.
            if (!_crawlContext.CrawlConfiguration.XmlSitemapFiles.HasItems())
            {
                _filesCompleted = true;
                return;
            }

            XmlSitemapExtractor sitemapExtractor = new XmlSitemapExtractor(_crawlContext.CrawlConfiguration, CancellationTokenSource);
            sitemapExtractor.Finished += XmlSitemapExtractionFinished;
            sitemapExtractor.Message += FireEventLog;
            // Unlike the download pass, no handler is attached to ExternalHreflangSitemapParsed
            // here, so file sitemaps do not raise ExternalHreflangSitemapUrlsFoundByCrawler
            // through this crawler.
            sitemapExtractor.SitemapParsed += SitemapParsed;

            var paths = _crawlContext.CrawlConfiguration.XmlSitemapFiles.Select(u => u.FilePath);
            // Each configured file entry contributes only its FilePath; parsed URLs come back
            // through the SitemapParsed handler.
            sitemapExtractor.ExtractFiles(paths);

            sitemapExtractor?.Clear();

            _filesCompleted = true;
        }

        private void ExtractWebsiteXmlSitemaps()
        {
            // A null setting becomes an empty string and surrounding whitespace is trimmed, so
            // whitespace-only input counts as no sitemaps.
            var xmlSiteMaps = _crawlContext.CrawlConfiguration.XmlSitemaps?.Trim() ?? string.Empty;

            if (string.IsNullOrEmpty(xmlSiteMaps))
            {
                _downloadCompleted = true;
                return;
            }

            // Lines are split on '\n' or '\r', so a "\r\n" list with blank lines splits too; each
            // entry is trimmed and blank entries are dropped.
            var sitemaps = XmlSitemapPageCrawler.SplitXmlSitemapList(xmlSiteMaps);

            if (!sitemaps.HasItems())
            {
                _downloadCompleted = true;
                return;
            }

            XmlSitemapExtractor sitemapExtractor = new XmlSitemapExtractor(_crawlContext.CrawlConfiguration, CancellationTokenSource);
            sitemapExtractor.Finished += XmlSitemapExtractionFinished;
            sitemapExtractor.Message += FireEventLog;
            sitemapExtractor.SitemapParsed += SitemapParsed;
            sitemapExtractor.ExternalHreflangSitemapParsed += ExternalHreflangSitemapParsed;

            // Distinct means a sitemap listed twice is added once. Once _crawlComplete is set the
            // loop stops adding sitemaps, but Extract still runs for those already added.
            foreach (string xmlSitemap in sitemaps.Distinct())
            {
                if (_crawlComplete)
                {
                    break;
                }

                sitemapExtractor.AddSitemap(xmlSitemap);
            }

            sitemaps?.Clear();

            // Extraction starts only after every remaining sitemap has been queued with
            // AddSitemap.
            sitemapExtractor.Extract();

            sitemapExtractor?.Clear();

            _downloadCompleted = true;
        }

        private void SitemapParsed(ExtractedXmlSitemapUrls urls)
        {
            // Empty batches are ignored, so they cause no save and no SitemapUrlsFoundByCrawler
            // event.
            if (!urls.HasItems())
            {
                return;
            }

            ScheduleExtractedUrls(urls);
        }

        private void ScheduleSitemapUrl(ExtractedXmlSitemapUrl url, UriSource source)
        {
            if (url == null)
            {
                return;
            }

            ScheduleSitemapUrl(url.Url, url.SitemapUrlHash, source);
        }

        private void ScheduleSitemapUrl(string url, long sitemapUrlHash, UriSource source)
        {
            var uri = UriUtilities.Create(url);

            // When UriUtilities.Create returns null, the entry is skipped without raising any
            // event.
            if (uri == null)
            {
                return;
            }

            PageToCrawl page = new PageToCrawl(uri);
            page.SitemapUrlHash = sitemapUrlHash;

            // A URL that is already queued or already crawled is not added again; instead it
            // raises the already-crawled event, carrying the SitemapUrlHash just set.
            if (_scheduler.DoesExist(page) || _scheduler.IsAlreadyCrawled(page))
            {
                FirePageAlreadyCrawledEvent(page);
            }
            else
            {
                ScheduleSitemapPageToCrawl(page, source);
            }
        }

        private void ScheduleSitemapPageToCrawl(PageToCrawl pageToCrawl, UriSource source)
        {
            // Once the page limit is reached, further sitemap URLs are dropped without any event.
            if (MaximumPagesToCrawlLimitReached)
            {
                return;
            }

            bool isSoftInternal;
            // The out value goes to IsSubDomain, while the return value goes to IsInternal.
            bool isInternal = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, pageToCrawl.Uri, out isSoftInternal);

            pageToCrawl.IsSubDomain = isSoftInternal;
            pageToCrawl.Source = source;
            pageToCrawl.IsInternal = isInternal;
            pageToCrawl.CrawlDepth = 500000000;
            pageToCrawl.IsRoot = false;

            // Three filters run in order: crawl rules, parameterized URLs, then include or exclude
            // rules. The first one to reject the page ends its scheduling.
            if (!ShouldCrawlPage(pageToCrawl, null))
            {
                return;
            }

            if (!ShouldCrawlParameterizedUrl(pageToCrawl))
            {
                return;
            }

            if (!ShouldCrawlIncludeOrExcluedUrl(pageToCrawl))
            {
                return;
            }

            _scheduler.Add(pageToCrawl, true);
        }

        private void ExternalHreflangSitemapParsed(ExtractedXmlSitemapUrls urls)
        {
            if (!urls.HasItems())
            {
                return;
            }

            // Batches from external hreflang sitemaps are only republished here, never scheduled
            // for crawling.
            FireExternalHreflangSitemapUrlsFoundByCrawlerEvent(urls);
        }

        #region Events

        private void XmlSitemapUrlsExtract(ExtractedXmlSitemapUrls xmlSitemapUrls)
        {
            FireSitemapUrlsFoundByCrawlerEvent(xmlSitemapUrls);
        }

        private void XmlSitemapExtractionFinished(ExtractedXmlSitemaps xmlSitemaps)
        {
            FireSitemapsFoundByCrawlerEvent(xmlSitemaps);
        }

        public event EventHandler<SitemapsFoundByCrawlerArgs> SitemapsFoundByCrawler;

        protected virtual void FireSitemapsFoundByCrawlerEvent(ExtractedXmlSitemaps xmlSitemaps)
        {
            // Any exception thrown by a subscriber is caught and discarded, so a failing handler
            // does not end extraction; the two Fire methods below behave the same way.
            try
            {
                SitemapsFoundByCrawler?.Invoke(this, new SitemapsFoundByCrawlerArgs(_crawlContext, xmlSitemaps));
            }
            catch
            {
            }
        }

        public event EventHandler<SitemapUrlsFoundByCrawlerArgs> SitemapUrlsFoundByCrawler;

        protected virtual void FireSitemapUrlsFoundByCrawlerEvent(ExtractedXmlSitemapUrls xmlSitemapUrls)
        {
            try
            {
                SitemapUrlsFoundByCrawler?.Invoke(this, new SitemapUrlsFoundByCrawlerArgs(_crawlContext, xmlSitemapUrls));
            }
            catch
            {
            }
        }

        public event EventHandler<SitemapUrlsFoundByCrawlerArgs> ExternalHreflangSitemapUrlsFoundByCrawler;

        protected virtual void FireExternalHreflangSitemapUrlsFoundByCrawlerEvent(ExtractedXmlSitemapUrls xmlSitemapUrls)
        {
            try
            {
                ExternalHreflangSitemapUrlsFoundByCrawler?.Invoke(this, new SitemapUrlsFoundByCrawlerArgs(_crawlContext, xmlSitemapUrls));
            }
            catch
            {
            }
        }
        #endregion
    }
}
