/*
 * Pulls page-level Google Analytics 4 metrics for the crawled site and feeds them into both the
 * crawl schedule and subscribers. ScheduleUrls checks for a Google account and a GA4
 * configuration, builds the client, then hands off to GetGA4UrlData, which pages through report
 * rows in a loop. Each row from the root host becomes an absolute URL. Depending on flags, crawl
 * limits and robots rules, the row may be scheduled as a page to crawl, and it is turned into a
 * GaUrlData record with rounded derived ratios. Each fetched page's records go out together
 * through DataReceived, and cancellation or errors end the loop with a log entry.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Contracts.Google;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Microsoft.Extensions.ObjectPool;
using Dalrotix.Core.Google.GoogleAnalytics.RunReport;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    /// <summary>
    /// A crawler stage that gets its URLs from analytics rows rather than from links; the base
    /// constructor tags it with the GoogleAnalytics scheduler stage.
    /// </summary>
    public class GoogleAnalyticsPageCrawler : PageCrawler
    {
        /// <summary>
        /// Credentials for the analytics client; when null, ScheduleUrls logs an error and returns
        /// false without building a client.
        /// </summary>
        private readonly GoogleAccount _googleAccount;

        /// <summary>
        /// Raised once per fetched report page with that page's records, the total row count taken
        /// from the first page, the running count of rows read, and the percentage of the total
        /// read so far.
        /// </summary>
        public Action<List<GaUrlData>, int, int, decimal> DataReceived;

        public Action<List<GaSpeedData>, int, int, decimal> SpeedDataReceived;
        
        /// <summary>
        /// Copied from the crawl configuration only in the GA4 branch. It gates scheduling of URLs
        /// but not collection of metrics, so when it is false, rows are still reported through
        /// DataReceived.
        /// </summary>
        private bool _crawlGoogleAnalytics;

        public GoogleAnalyticsPageCrawler(CrawlerProcessOptions crawlerProcessOptions, 
            CrawlContext crawlContext,
            WebsiteAuditCrawl websiteAuditCrawl,
            GoogleAccount googleAccount,
            bool collectSiteSpeedData)
            : base("Google Analytics Crawler", crawlerProcessOptions, crawlContext, websiteAuditCrawl, SchedulerCrawlStage.GoogleAnalytics)
        {
            _googleAccount = googleAccount;
        }

        /// <summary>
        /// Returns true once GetGA4UrlData returns without throwing. A missing account, a non-GA4
        /// configuration, or an exception escaping GetGA4UrlData yields false. GetGA4UrlData
        /// catches fetch errors and in-loop cancellation itself and breaks, so those still end in
        /// true.
        /// </summary>
        protected override bool ScheduleUrls()
        {
            try
            {
                var rootUri = UriHelper.TryCreate(_crawlContext.CrawlConfiguration.Url);
                var googleAnalyticsSettings = _crawlContext.CrawlConfiguration.GoogleAnalyticsSettings;
                
                if (_googleAccount == null)
                {
                    Logger.Error(new Exception("Google Account NULL"),
                        "No Google Account was found when crawling {Url}",
                        _crawlContext.CrawlConfiguration.Url);
                    return false;
                }
                
                Logger.Information("Google Account found for URL: {Url}", _crawlContext.CrawlConfiguration.Url);
                // The version check reads the audit crawl's settings, while the query is built
                // from the crawl configuration's settings read above. If the latter are null,
                // GetGA4UrlData returns early and this method still returns true.
                var googleAnalyticsConfig = WebsiteAuditCrawl.Settings.GoogleAnalyticsSettings;
                
                // Check if this is a GA4 configuration
                if (googleAnalyticsConfig != null && googleAnalyticsConfig.IsVersion4)
                {
                    _crawlGoogleAnalytics = _crawlContext.CrawlConfiguration.CrawlGoogleAnalytics;
                    Logger.Information("Using Google Analytics 4 client");
                    {
                        try
                        {
                            var googleAnalytics4Client = new GoogleAnalytics4Client(
                                Settings, 
                                _googleAccount,
                                Logger);
                            GetGA4UrlData(rootUri, googleAnalytics4Client, googleAnalyticsSettings);
                            Logger.Information("Successfully completed GA4 data retrieval");
                            
                            return true;
                        }
                        catch (OperationCanceledException) when (CancellationTokenSource.IsCancellationRequested)
                        {
                            Logger.Information("Google Analytics data retrieval stopped for {Url}", _crawlContext.CrawlConfiguration.Url);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex,
                                "Error creating GoogleAnalytics4Client when crawling {Url}",
                                _crawlContext.CrawlConfiguration.Url);
                        }
                    }
                }
                else
                {
                    Logger.Information("Google Analytics 4 not enabled or configured");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex,
                    "Error occurred whilst fetching Google Analytics data for {Url}",
                    _crawlContext.CrawlConfiguration.Url);
            }

            return false;
        }

        /// <summary>
        /// Fetches report pages until one of four things happens: an empty response, a row count
        /// below 100000, reaching the URL limit, or an error. Each row is filtered, its URL is
        /// optionally scheduled, and a GaUrlData is built; each page's records are then handed to
        /// DataReceived.
        /// </summary>
        private void GetGA4UrlData(Uri rootUri, GoogleAnalytics4Client googleAnalyticsClient, GoogleAnalyticsSettings googleAnalyticsSettings)
        {
            // Validate client and settings are not null
            if (googleAnalyticsClient == null || googleAnalyticsSettings == null)
            {
                Logger.Warning("GoogleAnalytics client or settings is null, returning early");
                return;
            }
            
            // The range ends yesterday, so today's partial data is left out. With Days = 30 and
            // today as day T, start is T-31 and end is T-1.
            var startDate = DateTime.Today.AddDays(-(googleAnalyticsSettings.Days + 1));
            var endDate = startDate.AddDays(googleAnalyticsSettings.Days);
            
            Logger.Information("Date range: {StartDate} to {EndDate} ({Days} days)", 
                startDate, endDate, googleAnalyticsSettings.Days);

            int total = 0;
            int received = 0;
            // Page size is the smaller of 100000 and UrlLimit; with UrlLimit 5000, each request
            // asks for 5000 rows.
            int pageSize = 100000;
            if (pageSize > googleAnalyticsSettings.UrlLimit)
            {
                pageSize = googleAnalyticsSettings.UrlLimit;
            }            
            // Stripping applies only when it is enabled and a default page name is configured, so
            // Replace is never handed an empty name.
            bool removeDefaultPage = googleAnalyticsSettings.RemoveDefaultPage && googleAnalyticsSettings.DefaultPage.IsNotNullOrEmpty();

            // Scheme plus authority (host and any non-default port) of the root URL; GA paths are
            // appended to it to form absolute URLs.
            string domain = $"{rootUri.Scheme}://{rootUri.Authority}";
            int paginationOffset = 0;
            
            var dataQuery = new GA4DataQuery
            {
                Property = googleAnalyticsSettings.GA4Property,
                FromDate = startDate,
                ToDate = endDate,
                DimensionFilterName = googleAnalyticsSettings.GA4DimensionFilterName,
                DimensionFilterValue = googleAnalyticsSettings.GA4DimensionFilterValue,
                DataStreamId = googleAnalyticsSettings.GA4DataStreamId,
                PageSize = pageSize,
                Device = googleAnalyticsSettings.GA4Device
            };

            Logger.Information("Starting data retrieval loop");

            while (true)
            {
                ThrowIfCancellationRequested();

                try
                {
                    // The same query object is reused across iterations, so the offset must be set
                    // before each fetch.
                    dataQuery.PaginationOffset = paginationOffset;

                    var data = new List<GaUrlData>();

                    var report = googleAnalyticsClient.FetchData(dataQuery);
                    
                    paginationOffset += 100000;  // Need this incrementing on each run

                    // A null, zero-count or row-less report ends the loop without raising
                    // DataReceived for that iteration.
                    if (report == null || report.RowCount == 0 || report.Rows == null)
                    {
                        Logger.Information("No more data to process - response null, empty, or no rows");
                        break;
                    }

                    // Get total rows and log it
                    if (total == 0)
                    {
                        // Total comes from the first non-empty page only and serves as the
                        // progress denominator. It cannot be zero here, because zero-count reports
                        // break above.
                        total = report.RowCount;
                        Logger.Information("Total rows available: {Total}", total);
                    }

                    int rowIndex = 0;
                        
                        // received counts every row read, including ones skipped below, so
                        // progress and the URL limit check reflect rows read, not records kept.
                        foreach (var row in report.Rows)
                        {
                            ThrowIfCancellationRequested();
                            received++;
                            rowIndex++;

                            try
                            {
                                // Metric positions are fixed by the query: index 0 is views, and
                                // the record below reads indices 0 through 8. Dimension 0 must
                                // equal the root host, ignoring case, and dimension 1 is the path.
                                var metrics = row.MetricValues;
                                
                                // Skip if no metrics or views value
                                if ((metrics[0].Value?.ToLong() ?? 0) == 0) continue;
                                
                                // Skip if no dimensions
                                if (row.DimensionValues == null || row.DimensionValues.Count < 2) continue;

                                // Skip external sources - check if source domain matches our root domain
                                if (!string.Equals(row.DimensionValues[0]?.Value, rootUri.Host, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                
                                // Clean path
                                string path = removeDefaultPage 
                                    ? row.DimensionValues[1].Value.Replace(googleAnalyticsSettings.DefaultPage, string.Empty)
                                    : row.DimensionValues[1].Value;
                                
                                // Replace removes every occurrence of the default page name; with
                                // DefaultPage "index.html", the path "/blog/index.html" becomes
                                // "/blog/".
                                string fullUrl;
                                // A null path or the "(not set)" placeholder maps to the bare
                                // domain with path "/"; any other path is appended to the domain
                                // as-is.
                                if (path == null || string.Equals(path, "(not set)", StringComparison.OrdinalIgnoreCase))
                                {
                                    fullUrl = domain ?? "";
                                    path = "/";
                                }
                                else
                                {
                                    fullUrl = domain + path;
                                }

                                // Parse URL
                                var (isValid, uriEntry) = UriCache.TryParse(fullUrl);
                                // Unparseable URLs are dropped without a record, as are excluded
                                // URLs and, when ExcludeQuerystringParameters is set, URLs with a
                                // query string.
                                if (!isValid) continue;
                                
                                // Skip query strings if configured
                                if (googleAnalyticsSettings.ExcludeQuerystringParameters && uriEntry.Uri.Query.IsNotNullOrEmpty())
                                {
                                    continue;
                                }
                                
                                long urlHash = uriEntry.UriHash;
                                
                                // Skip if URL should be excluded
                                if (PageScheduler.IsExcluded(uriEntry.UriHash))
                                {
                                    continue;
                                }
                                
                                // Schedule URL if needed
                                if (!MaximumPagesToCrawlLimitReached && 
                                    _crawlGoogleAnalytics && 
                                    !HasMaximumHtmlPagesBeenScheduled(UriSource.GoogleAnalytics))
                                {
                                    // Scheduling is tried only while crawl limits allow it and GA
                                    // crawling is on. Rows that pass the filters above get a
                                    // record whether or not they are scheduled, except rows
                                    // skipped by the refusal or robots branches below.
                                    if (!CanUriBeScheduled(
                                        uriEntry.Uri,
                                        uriEntry.UriHash,
                                        UriSource.GoogleAnalytics,
                                        uriEntry.IsInternal,
                                        uriEntry.IsSubdomain,
                                        false,
                                        out bool isCrawledPage,
                                        null))
                                    {
                                        // A refusal for a page not yet crawled skips the row
                                        // entirely. For a page already crawled, an event is fired
                                        // with a fresh PageToCrawl and the row's record is still
                                        // built.
                                        if (!isCrawledPage)
                                        {
                                            continue;
                                        }

                                        // Page has already been crawled
                                        var pageToScheduleForRecrawl = CreatePageToCrawl(uriEntry);
                                        FirePageAlreadyCrawledEvent(pageToScheduleForRecrawl);
                                    }
                                    else
                                    {
                                        // Check robots.txt exclusions
                                        bool excluded = false;
                                        // A disallowed URL is either dropped (optionally reported
                                        // through the disallowed event) or, when
                                        // CrawlDisallowedUrls is set, scheduled with its robots
                                        // rule recorded.
                                        if (IsDisallowed(uriEntry, UriSource.GoogleAnalytics, out string disallowedRuleSource))
                                        {
                                            excluded = true;

                                            LogDisallowedUri(uriEntry.Uri);
                                            
                                            if (!_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
                                            {
                                                // Still need to save it for later
                                                if (RobotsDotTextHelper.ShouldSaveDisallowedUris(_crawlContext.CrawlConfiguration, UriSource.GoogleAnalytics))
                                                {
                                                    var disallowedPage = CreatePageToCrawl(uriEntry);
                                                    FirePageCrawlDisallowedEventAsync(disallowedPage, DisallowedMessage, disallowedRuleSource);
                                                }    
                                                // This continue also skips building the GaUrlData
                                                // for the row, so disallowed URLs get no analytics
                                                // record here.
                                                continue;
                                            }
                                        }

                                        var pageToCrawl = CreatePageToCrawl(uriEntry);
                                        // A page refused at this step is not scheduled, but the
                                        // row still yields a record.
                                        if (CanPageBeScheduled(pageToCrawl))
                                        {
                                            if (excluded)
                                            {
                                                pageToCrawl.Disallowed = true;
                                                pageToCrawl.RobotsTxtRule = disallowedRuleSource;
                                            }

                                            PageScheduler.AddAsScheduled(pageToCrawl);
                                        }
                                    }
                                }
                                
                                // Add URL data
                                var gaUrlData = new GaUrlData
                                {
                                    UrlHash = urlHash,
                                    UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(uriEntry.Uri),
                                    Path = path,
                                    ScreenPageViews = metrics[0].Value?.ToLong() ?? 0, // screenPageViews
                                    Sessions = metrics[1].Value?.ToLong() ?? 0, // sessions
                                    BounceRate = metrics[2].Value?.ToInvariantCultureDecimal() ?? 0, // bounceRate
                                    AverageSessionDuration = metrics[3].Value?.ToInvariantCultureDecimal() ?? 0, // averageSessionDuration
                                    ActiveUsers = metrics[4].Value?.ToLong() ?? 0, // activeUsers
                                    Conversions = metrics[5].Value?.ToLong() ?? 0, // conversions
                                    EngagedSessions = metrics[6].Value?.ToLong() ?? 0, // engagedSessions
                                    TotalRevenue = metrics[7].Value?.ToInvariantCultureDecimal() ?? 0, // totalRevenue
                                    NewUsers = metrics[8].Value?.ToLong() ?? 0 // newUsers
                                };

                                // Calculate derived metrics
                                gaUrlData.BounceRate = Math.Round(gaUrlData.BounceRate * 100, 1, MidpointRounding.AwayFromZero);
                                // BounceRate above arrives as a fraction and becomes a one-decimal
                                // percentage, so 0.4567 turns into 45.7. Users mirrors ActiveUsers
                                // so the per-user ratios below divide by active users.
                                gaUrlData.Users = gaUrlData.ActiveUsers;
                                
                                // Calculate engagement rate: (engaged sessions / sessions) * 100
                                if (gaUrlData.EngagedSessions > 0 && gaUrlData.Sessions > 0)
                                {
                                    // The cast to decimal avoids integer division: 45 engaged
                                    // sessions out of 60 gives 75.0. When either count is zero,
                                    // the rate keeps its default.
                                    gaUrlData.EngagementRate = Math.Round((decimal)gaUrlData.EngagedSessions / gaUrlData.Sessions * 100, 1, MidpointRounding.AwayFromZero);
                                }
                                
                                // Calculate average revenue per user: total revenue / active users
                                if (gaUrlData.TotalRevenue > 0 && gaUrlData.Users > 0)
                                {
                                    // Revenue is already decimal, so no cast is needed: 125.50
                                    // over 40 users is 3.1375, which rounds to 3.1.
                                    gaUrlData.AverageRevenuePerUser = Math.Round(gaUrlData.TotalRevenue / gaUrlData.Users, 1, MidpointRounding.AwayFromZero);
                                }
                                
                                // Calculate sessions per user: total sessions / active users
                                if (gaUrlData.Sessions > 0 && gaUrlData.Users > 0)
                                {
                                    // Each ratio is guarded so a zero denominator leaves the
                                    // property at its default instead of throwing
                                    // DivideByZeroException; 90 sessions from 60 users gives 1.5.
                                    gaUrlData.SessionsPerUser = Math.Round((decimal)gaUrlData.Sessions / gaUrlData.Users, 1, MidpointRounding.AwayFromZero);
                                }
                                
                                // Calculate views per session: views / sessions
                                if (gaUrlData.ScreenPageViews > 0 && gaUrlData.Sessions > 0)
                                {
                                    // For example, 250 views over 100 sessions gives 2.5.
                                    gaUrlData.ScreenPageViewsPerSession = Math.Round((decimal)gaUrlData.ScreenPageViews / gaUrlData.Sessions, 1, MidpointRounding.AwayFromZero);
                                }
                                
                                // Calculate views per user: views / active users
                                if (gaUrlData.ScreenPageViews > 0 && gaUrlData.Users > 0)
                                {
                                    gaUrlData.ScreenPageViewsPerUser = Math.Round((decimal)gaUrlData.ScreenPageViews / gaUrlData.Users, 1, MidpointRounding.AwayFromZero);
                                }
                                
                                // Use existing AverageSessionDuration for AvgTimeOnPage
                                gaUrlData.AvgTimeOnPage = Math.Round(gaUrlData.AverageSessionDuration, 0, MidpointRounding.AwayFromZero);

                                // Round AverageSessionDuration to integer
                                gaUrlData.AverageSessionDuration = Math.Round(gaUrlData.AverageSessionDuration, 0, MidpointRounding.AwayFromZero);
                                
                                // AvgTimeOnPage and AverageSessionDuration are both rounded to
                                // whole units away from zero, so 12.5 becomes 13. Only rows that
                                // reach this line are added.
                                data.Add(gaUrlData);
                            }
                            catch (Exception ex)
                            {
                                // A failing row, such as one with fewer than nine metric values,
                                // is logged with its zero-based index and skipped without ending
                                // the page.
                                Logger.Warning(ex, "Error processing individual row {RowIndex}", rowIndex - 1);
                            }
                        }

                    // received is cumulative across pages, so with total 200 and 50 rows read, the
                    // percentage is 25. DataReceived fires even when every row on the page was
                    // filtered out, passing an empty list.
                    decimal percentage = ((decimal)received / total) * 100;
                    DataReceived?.Invoke(data, total, received, percentage);
                    
                    // Retrieval stops when the report's row count is below 100000.
                    if (report.RowCount < 100000)
                    {
                        Logger.Information("Retrieved all available data - row count {RowCount} less than page size {PageSize}", 
                            report.RowCount, 100000);
                        break;
                    }
                    
                    // Safeguard: stop if we've reached or exceeded the URL limit
                    if (received >= googleAnalyticsSettings.UrlLimit)
                    {
                        // The limit is compared with rows read, not records kept, and only between
                        // pages, so the last page can carry received past it.
                        Logger.Information("Reached URL limit {UrlLimit}, stopping data retrieval", googleAnalyticsSettings.UrlLimit);
                        break;
                    }
                }
                catch (OperationCanceledException) when (CancellationTokenSource.IsCancellationRequested)
                {
                    Logger.Information("Google Analytics data retrieval stopped for {Url}", _crawlContext.CrawlConfiguration.Url);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure ends retrieval after logging the account identifiers;
                    // records already passed to DataReceived stay delivered.
                    Logger.Error(ex, "Error fetching Google Analytics Data when crawling {Url} AccountId: {AccountId} GoogleAccountId: {GoogleAccountId} WebPropertyId: {WebPropertyId}",
                        _crawlContext.CrawlConfiguration.Url,
                        googleAnalyticsSettings.AccountId,
                        googleAnalyticsSettings.GoogleAccountId,
                        googleAnalyticsSettings.WebPropertyId);
                    break;
                }
            }
            
            Logger.Information("Completed GA4 data retrieval - Total processed: {Received}/{Total}", received, total);
        }

        /// <summary>
        /// Takes a PageToCrawl from the shared object pool, initialises it from the URI entry, then
        /// sets the analytics-specific fields. Callers pass the object to scheduling or to events.
        /// </summary>
        private static PageToCrawl CreatePageToCrawl(UriEntry uriEntry)
        {
            var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            pageToCrawl.Initialize(uriEntry);
            pageToCrawl.CrawlDepth = 600000000;
            // IsInternal is set to true regardless of uriEntry.IsInternal.
            pageToCrawl.IsInternal = true;
            pageToCrawl.IsRoot = false;
            pageToCrawl.Source = UriSource.GoogleAnalytics;
            return pageToCrawl;
        }
    }
}
