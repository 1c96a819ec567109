/*
 * Pulls per-page Google Analytics report rows for the site being audited, turns the rows that
 * belong to the site's host into traffic and site-speed records, and can queue the pages it finds
 * for crawling. ScheduleUrls builds a client from the stored Google account, then runs GetUrlData
 * and after it GetSpeedData. Both page through a report with a continuation token and hand each
 * page of records to DataReceived or SpeedDataReceived, together with the total row count, the
 * rows processed so far and a percentage. The _urls dictionary is state kept across pages so a URL
 * is considered for scheduling once per crawler instance. Errors are logged and end the current
 * fetch instead of propagating.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Exceptions;
using Dalrotix.Core.Helpers;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Settings;
using Dalrotix.Core.Google.GoogleAnalytics.Data;

namespace Dalrotix.Core.Google.GoogleAnalytics
{
    /// <summary>
    /// A scheduled crawler whose URL source is Google Analytics report data rather than links found
    /// in pages.
    /// </summary>
    class GoogleAnalyticsCrawler : ScheduledCrawler
    {
        /// <summary>
        /// The account used to build the client; when it is null, ScheduleUrls logs an error and
        /// fetches nothing.
        /// </summary>
        readonly GoogleAccount _googleAccount;
        /// <summary>
        /// When false, GetSpeedData returns at once and SpeedDataReceived is never raised.
        /// </summary>
        private readonly bool _collectSiteSpeedData;
        
        /// <summary>
        /// Arguments are the records from one report page, the total row count from the first page,
        /// the rows processed so far and that ratio as a percentage.
        /// </summary>
        public Action<List<GaUrlData>, int, int, decimal> DataReceived;
        public Action<List<GaSpeedData>, int, int, decimal> SpeedDataReceived;

        /// <summary>
        /// Used as a set of 64-bit URL hashes; every value stored is 0 and only key presence is
        /// checked.
        /// </summary>
        readonly Dictionary<long, byte> _urls;

        public GoogleAnalyticsCrawler(CrawlContext crawlContext, WebsiteAuditCrawl websiteAuditCrawl, ChromeClient chromeClient, ILogger logger, IWebsiteAuditorConfiguration crawlConfiguration, SchedulerRobotsDotText robotsDotText, IScheduler scheduler, Settings settings, GoogleAccount googleAccount, bool collectSiteSpeedData)
            : base(crawlContext, websiteAuditCrawl, chromeClient, logger, crawlConfiguration, robotsDotText, scheduler, maximumCrawlTimeInTicks: 600000000, settings: settings)
        {
            _googleAccount = googleAccount;
            _collectSiteSpeedData = collectSiteSpeedData;
            _urls = new Dictionary<long, byte>();
        }

        /// <summary>
        /// Every path returns true, whether data was fetched, the account was missing or an
        /// exception was logged.
        /// </summary>
        protected override bool ScheduleUrls()
        {
            try
            {
                // Its scheme and authority prefix every report path, and its Host is compared with
                // each row's hostname dimension.
                var rootUri = UriUtilities.Create(_crawlContext.CrawlConfiguration.Url);
                var googleAnalyticsSettings = _crawlContext.CrawlConfiguration.GoogleAnalyticsSettings;

                if (_googleAccount == null)
                {
                    Logger.Error(new Exception("Google Account NULL"), $"No Google Account was found when crawling {_crawlContext.CrawlConfiguration.Url}");
                    return true;
                }

                GoogleAnalyticsClient googleClient;
                // Client construction failures get their own log message naming the crawled URL
                // before giving up.
                try
                {
                    googleClient = new GoogleAnalyticsClient(Settings, _googleAccount, Logger);
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"Error creating GoogleAnalyticsClient when crawling {_crawlContext.CrawlConfiguration.Url}");
                    return true;
                }

                // URL data is fetched before speed data, and only GetUrlData adds pages to the
                // scheduler.
                GetUrlData(rootUri, googleClient, googleAnalyticsSettings);
                GetSpeedData(rootUri, googleClient, googleAnalyticsSettings);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error occurred whilst fetching Google Analytics data.");
            }

            return true;
        }

        /// <summary>
        /// Each report page is fetched, its rows are filtered to the crawled host, some URLs may be
        /// scheduled, and one GaUrlData per kept row is sent through DataReceived.
        /// </summary>
        private void GetUrlData(Uri rootUri, GoogleAnalyticsClient googleAnalyticsClient, GoogleAnalyticsSettings googleAnalyticsSettings)
        {
            if (googleAnalyticsClient == null || googleAnalyticsSettings == null)
            {
                return;
            }

            string nextPageToken = null;
            // The window ends yesterday: with Days = 30, start is 31 days before today and end is
            // 30 days after start.
            var startDate = DateTime.Today.AddDays(-(googleAnalyticsSettings.Days + 1));
            var endDate = startDate.AddDays(googleAnalyticsSettings.Days);

            var recordsFound = 0;
            var recordsFetched = 0;
            // Page size is 50000 capped by UrlLimit, e.g. UrlLimit 1000 gives 1000 rows per
            // request and UrlLimit 200000 keeps 50000.
            var rowsPerPage = 50000;
            if (rowsPerPage > googleAnalyticsSettings.UrlLimit)
            {
                rowsPerPage = googleAnalyticsSettings.UrlLimit;
            }

            // Stripping only happens when both the flag is set and a default page name is
            // configured.
            var canRemoveDefaultPage = googleAnalyticsSettings.RemoveDefaultPage && googleAnalyticsSettings.DefaultPage.IsNotNullOrEmpty();

            while (true)
            {
                ThrowIfCancellationRequested();

                try
                {
                    var data = new List<GaUrlData>();


                    var result = googleAnalyticsClient.FetchData(googleAnalyticsSettings.ProfileId, startDate, endDate, sort: null, pageToken: nextPageToken, maxResults: rowsPerPage, device: googleAnalyticsSettings.Device, samplingLevel: googleAnalyticsSettings.SamplingLevel);
                    if (result == null || result.Reports.Count == 0)
                    {
                        break;
                    }

                    var reports = result.Reports[0];
                    if (reports == null || reports.Data == null || reports.Data.Rows == null)
                    {
                        break;
                    }


                    // The total is taken from the first page that reports a nonzero RowCount and
                    // is kept for later pages.
                    if (recordsFound == 0)
                    {
                        recordsFound = reports.Data.RowCount.GetValueOrDefault();
                    }

                    var wd = rootUri.Scheme + "://" + rootUri.Authority;
                    for (var i = 0; i < reports.Data.Rows.Count; i++)
                    {
                        var row = reports.Data.Rows[i];
                        ThrowIfCancellationRequested();

                        // Counted before any filtering, so skipped rows still advance the progress
                        // figures and the UrlLimit check.
                        ++recordsFetched;

                        // A per-row try means a malformed row, such as a missing metric or an
                        // unparsable value, drops only that row.
                        try
                        {
                            if (row.Dimensions == null || row.Dimensions.Count == 0)
                            {
                                continue;
                            }

                            // check that pagePath is from the current hostName, as we may be using an account that has additional hostnames
                            if (!string.Equals(row.Dimensions[0], rootUri.Host, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (row.Dimensions.Count == 1)
                            {
                                continue;
                            }

                            // Replace removes every occurrence, e.g. DefaultPage "index.html"
                            // turns "/blog/index.html" into "/blog/".
                            var path = canRemoveDefaultPage ? row.Dimensions[1].Replace(googleAnalyticsSettings.DefaultPage, string.Empty) : row.Dimensions[1];

                            var uri = UriUtilities.Create(wd + path);
                            if (uri == null)
                            {
                                continue;
                            }

                            // The hash is taken from the full URL including any query, before the
                            // query filter below.
                            var urlHash = uri.ToFullUrl().GetInt64HashCode();

                            // With this option on, a URL with a query string is neither scheduled
                            // nor recorded.
                            if (googleAnalyticsSettings.ExcludeQuerystringParameters)
                            {
                                if (uri.Query.IsNotNullOrEmpty())
                                {
                                    continue;
                                }
                            }

                            // Scheduling depends on the page limit and the crawl setting, but the
                            // analytics record below is built either way.
                            if (!MaximumPagesToCrawlLimitReached && _crawlContext.CrawlConfiguration.CrawlGoogleAnalytics)
                            {
                                // The hash is stored before the checks below, so a URL rejected
                                // once is not reconsidered when it appears again.
                                if (!_urls.ContainsKey(urlHash))
                                {
                                    _urls.Add(urlHash, 0);

                                    var pageToCrawl = new PageToCrawl(uri) { CrawlDepth = _crawlDepth, IsInternal = true, IsRoot = false, Source = UriSource.GoogleAnalytics };
                                    // A page already queued or crawled raises the already-crawled
                                    // event instead of being queued again.
                                    if (_scheduler.DoesExist(pageToCrawl) || _scheduler.IsAlreadyCrawled(pageToCrawl))
                                    {
                                        FirePageAlreadyCrawledEvent(pageToCrawl);
                                    }
                                    else
                                    {
                                        // This continue and the next one also skip building the
                                        // GaUrlData record, so rejected URLs get no analytics
                                        // data.
                                        if (!ShouldCrawlParameterizedUrl(pageToCrawl))
                                        {
                                            continue;
                                        }

                                        if (!ShouldCrawlIncludeOrExcluedUrl(pageToCrawl))
                                        {
                                            continue;
                                        }

                                        if (ShouldCrawlPage(pageToCrawl, null))
                                        {
                                            _scheduler.Add(pageToCrawl, true);
                                        }
                                    }
                                }
                            }

                            // Values are read by position, indexes 0 to 9 filling the fields
                            // below; Values[0] has no null check, so a null there throws and the
                            // row is dropped.
                            var metrics = row.Metrics[0];
                            // This second hash lets records be matched to a URL regardless of its
                            // scheme.
                            var urlWithoutProtocol = rootUri.Authority + path;
                            var item = new GaUrlData
                            {
                                UrlHash = urlHash,
                                UrlHashWithoutProcotol = urlWithoutProtocol.GetInt64HashCode(),

                                Path = path,
                                Pageviews = metrics.Values[0].ToLong(),
                                Sessions = metrics.Values[1]?.ToLong() ?? 0,
                                PageviewsPerSession = metrics.Values[2]?.ToInvariantCultureDecimal() ?? 0,
                                UniquePageviews = metrics.Values[3]?.ToInvariantCultureDecimal() ?? 0,
                                BounceRate = metrics.Values[4]?.ToInvariantCultureDecimal() ?? 0,
                                AvgTimeOnPage = metrics.Values[5]?.ToInvariantCultureDecimal() ?? 0,
                                EntranceRate = metrics.Values[6]?.ToInvariantCultureDecimal() ?? 0,
                                Users = metrics.Values[7]?.ToLong() ?? 0,
                                GoalCompletionsAll = metrics.Values[8]?.ToLong() ?? 0,
                                GoalConversionRateAll = metrics.Values[9]?.ToInvariantCultureDecimal() ?? 0
                            };

                            data.Add(item);
                        }
                        catch
                        {
                        }
                    }

                    // Decimal division: 25000 of 80000 rows gives 31.25; a RowCount of 0 throws
                    // here and the catch below ends the loop without raising DataReceived for that
                    // page.
                    var percentage = ((decimal)recordsFetched / recordsFound) * 100;
                    DataReceived?.Invoke(data, recordsFound, recordsFetched, percentage);

                    // An empty token means the report has no more pages.
                    if (reports.NextPageToken.IsNullOrEmpty())
                    {
                        break;
                    }

                    // Checked after a whole page, so with UrlLimit 120000 and 50000-row pages the
                    // loop stops after the third page at 150000 rows.
                    if (recordsFetched >= googleAnalyticsSettings.UrlLimit)
                    {
                        break;
                    }

                    nextPageToken = reports.NextPageToken;

                }
                catch (Exception exception)
                {
                    // Records from earlier pages were already delivered; the failing page's
                    // records are discarded and the loop ends.
                    Logger.Error(exception, $"Error fetching Google Analytics Data when crawling {_crawlContext.CrawlConfiguration.Url} {googleAnalyticsSettings.AccountId} {googleAnalyticsSettings.GoogleAccountId} {googleAnalyticsSettings.WebPropertyId}");
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the same paging, host filter and limits as GetUrlData but never schedules pages; it
        /// does not check its arguments, so a null settings object throws before the loop and is
        /// logged by ScheduleUrls.
        /// </summary>
        private void GetSpeedData(Uri rootUri, GoogleAnalyticsClient googleAnalyticsClient, GoogleAnalyticsSettings googleAnalyticsSettings)
        {
            if (!_collectSiteSpeedData)
            {
                return;
            }

            string nextPageToken = null;
            // Uses the same date window as GetUrlData, ending yesterday.
            var startDate = DateTime.Today.AddDays(-(googleAnalyticsSettings.Days + 1));
            var endDate = startDate.AddDays(googleAnalyticsSettings.Days);

            var recordsFound = 0;
            var recordsFetched = 0;
            var rowsPerPage = 50000;
            if (rowsPerPage > googleAnalyticsSettings.UrlLimit)
            {
                rowsPerPage = googleAnalyticsSettings.UrlLimit;
            }

            while (true)
            {
                try
                {
                    // Unlike GetUrlData, this check sits inside the try, so a cancellation thrown
                    // here is logged and ends the loop like any other error.
                    ThrowIfCancellationRequested();
                    var siteSpeedList = new List<GaSpeedData>();

                    var result = googleAnalyticsClient.FetchSiteSpeedData(googleAnalyticsSettings.ProfileId, startDate, endDate, sort: null, pageToken: nextPageToken, maxResults: rowsPerPage, device: googleAnalyticsSettings.Device, samplingLevel: googleAnalyticsSettings.SamplingLevel);
                    if (result == null || result.Reports.Count == 0)
                    {
                        break;
                    }

                    var reports = result.Reports[0];
                    if (reports == null || reports.Data == null || reports.Data.Rows == null)
                    {
                        break;
                    }
                    // As in GetUrlData, a first-page RowCount of 0 is re-read from later pages.
                    if (recordsFound == 0)
                    {
                        recordsFound = reports.Data.RowCount.GetValueOrDefault();
                    }

                    var wd = rootUri.Scheme + "://" + rootUri.Authority;
                    for (var i = 0; i < reports.Data.Rows.Count; i++)
                    {
                        var row = reports.Data.Rows[i];
                        ThrowIfCancellationRequested();

                        // Every row counts toward progress and the limit, including rows filtered
                        // out below.
                        ++recordsFetched;

                        try
                        {
                            if (row.Dimensions == null || row.Dimensions.Count == 0)
                            {
                                continue;
                            }

                            // check that pagePath is from the current hostName, as we may be using an account that has additional hostnames
                            if (!string.Equals(row.Dimensions[0], rootUri.Host, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            if (row.Dimensions.Count == 1)
                            {
                                continue;
                            }

                            // The path is used as reported; the default page is not stripped here
                            // as it is in GetUrlData.
                            var path = row.Dimensions[1];

                            var uri = UriUtilities.Create(wd + path);
                            if (uri == null)
                            {
                                continue;
                            }

                            // Computed the same way as in GetUrlData, so speed and traffic records
                            // share a hash when their paths match.
                            var urlHash = uri.ToFullUrl().GetInt64HashCode();

                            var metrics = row.Metrics[0];
                            var urlWithoutProtocol = rootUri.Authority + path;

                            // AvgPageLoadTime at index 0 has no null check, so a null value throws
                            // and drops the row; other missing values become 0.
                            var item = new GaSpeedData
                            {
                                UrlHash = urlHash,
                                UrlHashWithoutProcotol = urlWithoutProtocol.GetInt64HashCode(),
                                Path = path,
                                AvgPageLoadTime = metrics.Values[0].ToInvariantCultureDecimal(),
                                AvgDomainLookupTime = metrics.Values[1]?.ToInvariantCultureDecimal() ?? 0,
                                AvgPageDownloadTime = metrics.Values[2]?.ToInvariantCultureDecimal() ?? 0,
                                AvgServerConnectionTime = metrics.Values[3]?.ToInvariantCultureDecimal() ?? 0,
                                AvgServerResponseTime = metrics.Values[4]?.ToInvariantCultureDecimal() ?? 0,
                                AvgDomContentLoadedTime = metrics.Values[5]?.ToInvariantCultureDecimal() ?? 0,
                                AvgRedirectionTime = metrics.Values[6]?.ToInvariantCultureDecimal() ?? 0,
                                SpeedMetricsSample = metrics.Values[7]?.ToInt() ?? 0
                            };

                            siteSpeedList.Add(item);
                        }
                        catch
                        {
                        }
                    }
                    // Same progress formula as GetUrlData, including the division by zero when no
                    // total was reported.
                    var percentage = ((decimal)recordsFetched / recordsFound) * 100;

                    SpeedDataReceived?.Invoke(siteSpeedList, recordsFound, recordsFetched, percentage);

                    if (reports.NextPageToken.IsNullOrEmpty())
                    {
                        break;
                    }

                    // As in GetUrlData, the limit is checked only after a full page, so the row
                    // count can overshoot it.
                    if (recordsFetched >= googleAnalyticsSettings.UrlLimit)
                    {
                        break;
                    }

                    nextPageToken = reports.NextPageToken;

                }
                catch (Exception exception)
                {
                    // Speed records from earlier pages stay delivered; only the failing page's
                    // records and any later pages are lost.
                    Logger.Error(exception, $"Error fetching Google Analytics Data when crawling {_crawlContext.CrawlConfiguration.Url} {googleAnalyticsSettings.AccountId} {googleAnalyticsSettings.GoogleAccountId} {googleAnalyticsSettings.WebPropertyId}");
                    break;
                }
            }
        }
    }
}
