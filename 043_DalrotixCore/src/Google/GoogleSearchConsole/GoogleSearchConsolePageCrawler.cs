/*
 * Schedules crawl URLs and collects per-URL search metrics from Google Search Console rows rather
 * than from links found on pages. ScheduleUrls reads the site and date window from the crawl
 * configuration, builds a data collector over a client for that site, subscribes RowsReceived to
 * it and calls Fetch. Each batch of rows is filtered against the page scheduler, optionally
 * scheduled or reported as already crawled, and turned into GoogleSearchConsoleData items passed
 * to DataReceived. The two flags set at the start of ScheduleUrls are read by RowsReceived, so
 * rows handled before ScheduleUrls runs would see their default false values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Google;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public partial class GoogleSearchConsolePageCrawler : PageCrawler
    {
        private readonly GoogleAccount _googleAccount;
        /// <summary>
        /// Stays null unless keywords are enabled and brand keywords are configured;
        /// ProcessKeywordData then treats every keyword as unbranded.
        /// </summary>
        private readonly string[] _brandKeywords;

        /// <summary>
        /// Invoked once per row batch, with an empty list when the batch has no rows; with no
        /// subscriber the processed items are discarded.
        /// </summary>
        public Action<List<GoogleSearchConsoleData>> DataReceived;

        private bool _fetchingKeywords;
        private bool _crawlGoogleSearchConsole;

        /// <summary>
        /// Serves both as the log message and as the key RepeatedEventLog uses to decide whether a
        /// repeated row failure is still logged.
        /// </summary>
        internal const string RowFailedTemplate = "Error collecting Google Search Console data for row {Url}";

        public GoogleSearchConsolePageCrawler(
            CrawlerProcessOptions crawlerProcessOptions,
            CrawlContext crawlContext,
            WebsiteAuditCrawl websiteAuditCrawl,
            GoogleAccount googleAccount)
            : base(
                "GSC Crawler",
                crawlerProcessOptions,
                crawlContext,
                websiteAuditCrawl,
                SchedulerCrawlStage.GoogleSearchConsole)
        {
            _googleAccount = googleAccount;
            var websiteAuditorConfiguration = crawlerProcessOptions.WebsiteAuditorConfiguration;

            if (websiteAuditorConfiguration.DoKeywords && websiteAuditorConfiguration.BrandKeywords.IsNotNullOrEmpty())
            {
                // Splitting on each character of the newline sequence plus RemoveEmptyEntries
                // handles both CRLF and LF input; for example "acme\r\n  Acme Ltd \r\n \r\n" gives
                // "acme" and "Acme Ltd", because the whitespace-only line is filtered out and the
                // rest are trimmed.
                _brandKeywords = websiteAuditorConfiguration.BrandKeywords
                    .Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => !l.IsNullOrWhiteSpace())
                    .Select(l => l.Trim())
                    .ToArray();

                Logger.Information("Configured {BrandKeywordCount} brand keywords", _brandKeywords.Length);
            }

            Logger.Information("GoogleSearchConsolePageCrawler initialized successfully");
        }

        protected override bool ScheduleUrls()
        {
            Logger.Information("Starting URL scheduling from Google Search Console");

            try
            {
                var googleSearchConsoleSettings = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings;
                // Cached in fields so RowsReceived can read them for every row without going back
                // to the configuration.
                _fetchingKeywords = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings.FetchKeywords;
                _crawlGoogleSearchConsole = _crawlContext.CrawlConfiguration.CrawlGoogleSearchConsole;

                var siteUrl = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings.SiteUrl;
                var siteUri = new Uri(siteUrl);

                // A Days value below 1 falls back to 30. The window ends yesterday: with Days = 7
                // the start is 8 days before today and the end is 7 days after that.
                var days = googleSearchConsoleSettings.Days < 1 ? 30 : googleSearchConsoleSettings.Days;
                var startDate = DateTime.Today.AddDays(-(days + 1));
                var endDate = startDate.AddDays(days);

                Logger.Information("SiteUrl: {SiteUrl}, DateRange: {StartDate} to {EndDate}, FetchKeywords: {FetchKeywords}",
                    siteUrl, startDate, endDate, googleSearchConsoleSettings.FetchKeywords);

                var machineId = StaticServiceProvider.Common.SettingsHelper.Settings.MachineId;

                var dataCollector =
                    new GoogleSearchConsoleDataCollector(
                        new GoogleSearchConsoleClient(siteUri, Settings, _googleAccount, machineId, Logger),
                        googleSearchConsoleSettings,
                        CancellationTokenSource,
                        Logger);

                // The handler is attached before Fetch so that no batch delivered through the
                // event is missed.
                dataCollector.RowsReceived += RowsReceived;

                Logger.Information("Starting data fetch from Google Search Console");
                dataCollector.Fetch();
            }
            catch (OperationCanceledException) when (CancellationTokenSource.IsCancellationRequested)
            {
                Logger.Information("Google Search Console data fetch stopped for {Url}", _crawlContext.CrawlConfiguration.Url);
                return false;
            }
            catch (Exception e)
            {
                Logger.Error(e,
                    "Error occurred whilst fetching Google Search Console data for {Url}",
                    _crawlContext.CrawlConfiguration.Url);

                return false;
            }
            finally
            {
                // Runs on success and failure alike, reporting how many repeated row errors were
                // suppressed during this fetch.
                RepeatedEventLog.For(_crawlContext.CrawlConfiguration).LogSuppressedCounts();
            }

            Logger.Information("URL scheduling completed successfully");
            return true;
        }

        private void RowsReceived(List<Data.Row> rows)
        {
            // Cancellation is checked before the batch and again per row so a large batch stops
            // promptly.
            ThrowIfCancellationRequested();

            var processedData = new List<GoogleSearchConsoleData>();

            if (!rows.HasItems())
            {
                Logger.Information("No rows received from Google Search Console");
                DataReceived?.Invoke(processedData);
                return;
            }

            Logger.Information("Processing {RowCount} rows from Google Search Console", rows.Count);

            foreach (var row in rows)
            {
                ThrowIfCancellationRequested();

                // Rows without a URL cannot be hashed or scheduled and are silently dropped.
                if (row == null || row.Url.IsNullOrEmpty())
                {
                    continue;
                }

                // Execute an early check for scheduled or excluded URLs.
                var urlHash = 0L;
                // The first filter uses the hash carried on the row so rejected rows avoid URL
                // parsing. Because && binds tighter than ||, a row is skipped when it is excluded,
                // or when crawling from Search Console is off and the URL was not already
                // scheduled.
                if (row.UrlHash != null)
                {
                    var hashValue = row.UrlHash.Value;
                    if (hashValue != 0L)
                    {
                        urlHash = hashValue;
                        if (!_crawlGoogleSearchConsole && !PageScheduler.IsScheduled(urlHash)
                            || PageScheduler.IsExcluded(urlHash))
                        {
                            continue;
                        }
                    }
                }

                // Get or add to the cache.
                var (success, uriEntry) = UriCache.TryParse(row.Url);
                if (!success)
                {
                    continue;
                }

                // Up the url hash in case it was missing
                var rowUrlHash = urlHash;
                // The parsed entry's hash replaces the row's hash. The filter is repeated only
                // when they differ, for example when the row carried no hash, since an equal hash
                // was already checked above.
                urlHash = uriEntry.UriHash;

                // Execute an early check for scheduled or excluded URLs.
                if (urlHash != rowUrlHash && (!_crawlGoogleSearchConsole && !PageScheduler.IsScheduled(urlHash) || PageScheduler.IsExcluded(uriEntry.UriHash)))
                {
                    continue;
                }

                try
                {
                    // Scheduling happens only when Search Console crawling is on and neither page
                    // limit is reached; the data item below is built either way.
                    if (!MaximumPagesToCrawlLimitReached && _crawlGoogleSearchConsole)
                    {
                        var maximumHtmlPagesLimitReached = HasMaximumHtmlPagesBeenScheduled(UriSource.GoogleSearchAnalytics);

                        if (!maximumHtmlPagesLimitReached)
                        {
                            // Always send through the raw url (e.g. do not attempt to prefer the HTTPS version).
                            var canBeScheduled = CanUriBeScheduled(
                                uriEntry.Uri,
                                uriEntry.UriHash,
                                UriSource.GoogleSearchAnalytics,
                                uriEntry.IsInternal,
                                uriEntry.IsSubdomain,
                                false,
                                out var notProcessed);

                            if (!canBeScheduled)
                            {
                                // A URL rejected as already processed still gets this row's data
                                // attached through the already-crawled event.
                                if (notProcessed)
                                {
                                    // If the URL has already been crawled, we should still update the URL with this data
                                    var pageToCrawl = CreatePageToCrawl(uriEntry);
                                    FirePageAlreadyCrawledEvent(pageToCrawl);
                                }
                            }
                            else
                            {
                                if (PageScheduler.IsScheduled(uriEntry.UriHash))
                                {
                                    // This URL was already scheduled, so wasn't rejected by the Page Scheduler, and therefore won't fire a
                                    // PageAlreadyCrawledCallback. In this case, we just call the event now.
                                    var pageToCrawl = CreatePageToCrawl(uriEntry);
                                    FirePageAlreadyCrawledEvent(pageToCrawl);
                                }
                                else
                                {
                                    var isDisallowed = false;
                                    // When disallowed URLs are not crawled, the continue below
                                    // skips the rest of the row, so no GoogleSearchConsoleData
                                    // item is produced for it either.
                                    if (IsDisallowed(uriEntry, UriSource.GoogleSearchAnalytics, out var rule))
                                    {
                                        isDisallowed = true;
                                        LogDisallowedUri(uriEntry.Uri);

                                        // If crawl disallowed Urls is disabled, raise the event if required and move on.
                                        if (!_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
                                        {
                                            if (RobotsDotTextHelper.ShouldSaveDisallowedUris(
                                                    _crawlContext.CrawlConfiguration,
                                                    UriSource.GoogleSearchAnalytics))
                                            {
                                                var pageToCrawl = CreatePageToCrawl(uriEntry);
                                                FirePageCrawlDisallowedEventAsync(pageToCrawl, DisallowedMessage, rule);
                                            }
                                            // Do not Schedule, we are done with this one
                                            continue;
                                        }
                                    }

                                    var pageToSchedule = CreatePageToCrawl(uriEntry);
                                    if (CanPageBeScheduled(pageToSchedule))
                                    {
                                        // When disallowed URLs are crawled, the page is scheduled
                                        // but carries the flag and matching robots.txt rule.
                                        if (isDisallowed)
                                        {
                                            pageToSchedule.Disallowed = true;
                                            pageToSchedule.RobotsTxtRule = rule;
                                        }

                                        PageScheduler.AddAsScheduled(pageToSchedule);
                                    }
                                }
                            }
                        }
                    }

                    // Keyed by the parsed entry's hash, so rows for the same URL written
                    // differently can map to one page only if the cache normalises them to one
                    // hash.
                    var data = new GoogleSearchConsoleData
                    {
                        UrlHash = urlHash,
                        Clicks = row.Clicks,
                        Ctr = row.Ctr,
                        Impressions = row.Impressions,
                        Position = row.Position
                    };

                    if (_fetchingKeywords)
                    {
                        ProcessKeywordData(row, data);
                    }

                    processedData.Add(data);
                }
                catch (Exception e)
                {
                    // A failing row is dropped and the loop continues; the error is logged only
                    // while RepeatedEventLog allows it for this template.
                    if (RepeatedEventLog.For(_crawlContext.CrawlConfiguration).ShouldLog(Logger, RowFailedTemplate, e))
                    {
                        Logger.Error(e, RowFailedTemplate, row.Url);
                    }
                }
            }

            // The list holds only rows that passed every filter and did not throw.
            Logger.Information("Processed {ProcessedDataCount} Google Search Console data items", processedData.Count);
            DataReceived?.Invoke(processedData);
        }
        
        /// <summary>
        /// Copies the row's keyword onto the data item with its word count, and flags it as branded
        /// when it contains one of the configured brand keywords (case-insensitive).
        /// </summary>
        private void ProcessKeywordData(Data.Row row, GoogleSearchConsoleData data)
        {
            data.Keyword = row.Keyword;
            // An empty or null keyword leaves KeywordCount and Branded at their defaults.
            if (data.Keyword.IsNullOrEmpty())
            {
                return;
            }

            // Counts space-separated words, ignoring runs of spaces: "blue  running shoes" gives
            // 3.
            data.KeywordCount = data.Keyword.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            // Matching is a case-insensitive substring test, so the brand "acme" marks both "ACME
            // shoes" and "acmeshop login" as branded.
            data.Branded = _brandKeywords != null
                && _brandKeywords.Any(k => data.Keyword.Contains(k, StringComparison.InvariantCultureIgnoreCase));
        }

        private static PageToCrawl CreatePageToCrawl(UriEntry uriEntry)
        {
            // The object comes from a shared pool and is reinitialised from the cache entry, so no
            // state from a previous use should survive Initialize.
            var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            pageToCrawl.Initialize(uriEntry);

            // Every page created here is marked internal and tagged with the Search Console
            // source, whatever the entry's own IsInternal value.
            pageToCrawl.IsInternal = true;
            pageToCrawl.CrawlDepth = 700000000;
            pageToCrawl.Source = UriSource.GoogleSearchAnalytics;

            return pageToCrawl;
        }
    }
}
