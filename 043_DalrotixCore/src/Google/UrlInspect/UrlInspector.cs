/*
 * Sends the URLs returned by the URL-inspect query to the Google URL Inspection API in parallel.
 * It copies the verdict, canonical, crawl-time, AMP and rich-result fields onto each UrlResource,
 * then works out summary and sitemap-indexation states from them. Collect drives the whole run: it
 * loads the list, estimates a run time, starts a bounded Parallel.ForAsync loop and waits for it,
 * using that estimate as the timeout. The iterations share one API client, a quota flag and a
 * counter. Once any response reports an exhausted quota, later iterations mark their URLs without
 * calling the API. Callers follow the run through the Progress and Fetched delegates and can halt
 * new work with Stop or the cancellation token.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.UrlInspect
{
    /// <summary>
    /// Built for one crawl and one Google account. Collect is the working entry point, and the list
    /// it returns is the same list whose items it mutates.
    /// </summary>
    public sealed class UrlInspector
    {
        private readonly IProcessDatabaseSession _processDatabaseSession;
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly CrawlContext _crawlContext;
        private readonly GoogleAccount _googleAccount;
        private readonly CancellationToken _cancellationToken;
        private readonly ILogger _logger;
        /// <summary>
        /// True when the Search Console property is a domain property, meaning its SiteUrl contains
        /// "sc-domain:". The flag is passed to the URL query and added to the log context.
        /// </summary>
        private readonly bool _includeSubdomain;
        
        
        /// <summary>
        /// Set by Stop and checked at the start of each iteration, so requests already in flight
        /// still complete.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Receives a percentage, plus an estimated number of minutes. Collect sends 1 before the
        /// loop and 100 when it finishes.
        /// </summary>
        public Action<int, int> Progress;
        public Action Message;
        /// <summary>
        /// Raised once for each URL an iteration handles, whether it was inspected, skipped because
        /// of the quota, or failed.
        /// </summary>
        public Action<UrlResource> Fetched;

        /// <summary>
        /// Used both as the log message template and as the key that the repeated-event log uses to
        /// throttle identical failures.
        /// </summary>
        internal const string InspectUrlFailedTemplate = "Error whilst inspecting {Url}";


        public UrlInspector(
            IProcessDatabaseSession processDatabaseSession, 
            WebsiteAuditCrawl websiteAuditCrawl, 
            CrawlContext crawlContext,
            GoogleAccount googleAccount, 
            CancellationToken cancellationToken)
        {
            _processDatabaseSession = processDatabaseSession;
            _websiteAuditCrawl = websiteAuditCrawl;
            _crawlContext = crawlContext;
            _googleAccount = googleAccount;
            _cancellationToken = cancellationToken;
            _stopRequested = false;
            // Searches the whole string ignoring case, so "SC-DOMAIN:example.com" also turns
            // subdomains on.
            _includeSubdomain = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings.SiteUrl.IndexOf("sc-domain:", StringComparison.OrdinalIgnoreCase) > -1;
            // Every entry from this inspector carries the audit, crawl, account, subdomain flag
            // and site URL, so concurrent crawls can be told apart in the logs.
            _logger = Logging.LoggerInstance.LokiLogger
                .ForContext(GetType())
                .ForContext("WebsiteAuditId", websiteAuditCrawl.WebsiteAuditId)
                .ForContext("WebsiteAuditCrawlId", websiteAuditCrawl.Id)
                .ForContext("GoogleAccountId", googleAccount.Id)
                .ForContext("IncludeSubdomains", _includeSubdomain)
                .ForContext("SiteUrl", _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings.SiteUrl);
        }

        public List<UrlResource> Collect()
        {
            int counter = 0;
            // Tracks repeated warnings so that per-URL failures stop being logged after the first
            // ones; the suppressed counts are written in the finally block.
            var repeatedEvents = Dalrotix.Common.Logging.RepeatedEventLog.For(_crawlContext.CrawlConfiguration);
            // AsList gives an indexable list, which the loop needs because each iteration takes
            // its URL by index i.
            var urls = _processDatabaseSession.Query<IEnumerable<UrlResource>>(new Queries.FetchUrlInspectUrlsQuery(_includeSubdomain))
                                              .AsList();
            int totalUrls = urls.Count;
            const int targetUrlsPerSecond = 7;

            // we don't bother instrumenting the "count expected urls", we'll just use a simple estimation based on how many requests per minute we can make.
            int minutesToRun = totalUrls / _websiteAuditCrawl.Settings.MaximumNumberThreads * targetUrlsPerSecond / 60 + 5;
            var finishTime = DateTime.UtcNow.AddMinutes(minutesToRun);
            try
            {
                // Reports a first tick of 1 percent before any request, so listeners see that the
                // run has begun.
                Progress?.Invoke(1, minutesToRun);

                var websiteAuditCrawlSettings = _websiteAuditCrawl.Settings;
                // The requests get CancellationToken.None, so the caller's token does not abort a
                // request in flight; cancellation acts through the loop instead, which stops
                // starting new iterations.
                var urlInspectApiOptions = new UrlInspectionApiOptions
                {
                    Logger = _logger,
                    CancellationToken = CancellationToken.None,
                    AccessToken = _googleAccount.AccessToken,
                    ProxyHost = websiteAuditCrawlSettings.ProxyHost,
                    ProxyPort = websiteAuditCrawlSettings.ProxyPort,
                    ProxyUsername = websiteAuditCrawlSettings.ProxyUsername,
                    ProxyPassword = websiteAuditCrawlSettings.ProxyPassword,
                    LocalProxyPort = websiteAuditCrawlSettings.LocalProxyPort
                };

                // All iterations share this one client. It is disposed when the try block ends.
                using var urlInspectionApiClient = new UrlInspectionApiClient(urlInspectApiOptions, repeatedEvents);

                // Shared quota flag: 0 until a quota error arrives, then 1. Iterations run
                // concurrently, so it is read only through Volatile.Read and set only through
                // Interlocked.Exchange.
                int quotaExceeded = 0;
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = _websiteAuditCrawl.Settings.MaximumNumberThreads,
                    CancellationToken = _cancellationToken
                };

                // Runs indices 0 to totalUrls-1, with at most MaximumNumberThreads iterations at
                // once. The token in the options stops the scheduling of further indices.
                var dalrotixTaskForLoop = Parallel.ForAsync(0, totalUrls, parallelOptions, async (i, state) =>
                {
                    // Returns without raising Fetched or progress, so a skipped URL keeps the
                    // values loaded from the query.
                    if (_stopRequested || _cancellationToken.IsCancellationRequested || state.IsCancellationRequested)
                        return;

                    // An iteration that starts after the client is disposed leaves its URL
                    // untouched.
                    if (urlInspectionApiClient.Disposed)
                        return;

                    var url = urls[i];
                    UrlInspectionResult urlInspectResponse = null;
                    // Must increment counter before any continue/exception code is run
                    counter++;

                    try
                    {
                        // After the flag is set, the URL is stamped as quota-exceeded and still
                        // reported, without spending an API call.
                        if (MarkIfQuotaExceeded(ref quotaExceeded, url))
                        {
                            Fetched?.Invoke(url);
                            FireProgressUpdate(i, finishTime, counter, totalUrls);
                            return;
                        }

                        // The language code is fixed, so any text the API returns is in US
                        // English.
                        urlInspectResponse = await urlInspectionApiClient.Inspect(new UrlInspectionRequest
                            {
                                InspectionUrl = url.Url,
                                SiteUrl = _crawlContext.CrawlConfiguration.GoogleSearchConsoleSettings.SiteUrl,
                                LanguageCode = "en-US"

                            })
                            .ConfigureAwait(false);

                        // A null response leaves every inspection field as loaded, but the URL is
                        // still passed to Fetched below.
                        if (urlInspectResponse == null)
                        {
                            _logger.Warning("Response was null for {Url}", url.Url);
                        }
                        else
                        {
                            // The status code and fetch status are recorded even for unsuccessful
                            // responses.
                            url.UrlInspectHttpStatusCode = (int)urlInspectResponse.HttpStatusCode;
                            url.UrlInspectFetched = urlInspectResponse.Status;
                            if (urlInspectResponse.Status != UrlInspectFetchStatus.Successful)
                            {
                                // Only the first quota error flips the flag. URLs already in
                                // flight finish normally, and those that start later are marked by
                                // MarkIfQuotaExceeded.
                                if (urlInspectResponse.Status == UrlInspectFetchStatus.QuotaExceeded)
                                    RecordQuotaExceeded(ref quotaExceeded, urlInspectResponse.Error, _logger);
                            }
                            else
                            {
                                url.UrlInspectFetched = UrlInspectFetchStatus.Successful;

                                url.UrlInspectLink = urlInspectResponse.InspectionResult.InspectionResultLink;
                                url.UrlInspectVerdict = urlInspectResponse.InspectionResult.IndexStatusResult.Verdict;

                                url.UrlInspectRobotsTxtState = urlInspectResponse.InspectionResult.IndexStatusResult.RobotsTxtState;
                                url.UrlInspectIndexingState = urlInspectResponse.InspectionResult.IndexStatusResult.IndexingState;
                                url.UrlInspectPageFetchState = urlInspectResponse.InspectionResult.IndexStatusResult.PageFetchState;
                                url.UrlInspectCrawledAs = urlInspectResponse.InspectionResult.IndexStatusResult.CrawledAs;

                                url.UrlInspectCoverageState = urlInspectResponse.InspectionResult.IndexStatusResult.CoverageState;
                                url.UrlInspectGoogleCanonical = urlInspectResponse.InspectionResult.IndexStatusResult.GoogleCanonical;
                                url.UrlInspectUserCanonical = urlInspectResponse.InspectionResult.IndexStatusResult.UserCanonical;

                                // Canonical state depends on which canonicals are present. If
                                // neither is, the state is None; if only Google's is,
                                // GoogleSelected; if only the user's is, UserSelected. If both are
                                // present, an exact match gives Match, and otherwise the two are
                                // compared after URI normalisation.
                                if (url.UrlInspectUserCanonical.IsNullOrEmpty() && url.UrlInspectGoogleCanonical.IsNullOrEmpty())
                                {
                                    url.UrlInspectCanonicalState = UrlInspectCanonicalState.None;
                                }
                                else if (url.UrlInspectUserCanonical.IsNullOrEmpty() && url.UrlInspectGoogleCanonical.IsNotNullOrEmpty())
                                {
                                    url.UrlInspectCanonicalState = UrlInspectCanonicalState.GoogleSelected;
                                }
                                else if (url.UrlInspectUserCanonical.IsNotNullOrEmpty() && url.UrlInspectGoogleCanonical.IsNullOrEmpty())
                                {
                                    url.UrlInspectCanonicalState = UrlInspectCanonicalState.UserSelected;
                                }
                                else if (string.Equals(url.UrlInspectGoogleCanonical, url.UrlInspectUserCanonical, StringComparison.Ordinal))
                                {
                                    url.UrlInspectCanonicalState = UrlInspectCanonicalState.Match;
                                }
                                else
                                {
                                    // A relative or malformed canonical makes the Uri constructor
                                    // throw, which is caught below and marks the URL Failed.
                                    var inspectCanonicalUri = new Uri(url.UrlInspectUserCanonical);
                                    var googleCanonicalUri = new Uri(url.UrlInspectGoogleCanonical);

                                    if (string.Equals(inspectCanonicalUri.AbsoluteUri, googleCanonicalUri.AbsoluteUri, StringComparison.Ordinal))
                                    {
                                        url.UrlInspectCanonicalState = UrlInspectCanonicalState.Match;
                                    }
                                    else
                                    {
                                        url.UrlInspectCanonicalState = UrlInspectCanonicalState.Mismatch;
                                    }
                                }

                                url.UrlInspectLastCrawlTime = urlInspectResponse.InspectionResult.IndexStatusResult.LastCrawlTime;
                                if (url.UrlInspectLastCrawlTime != null)
                                {
                                    // Whole days between today's local date and the crawl time,
                                    // truncated by the int cast. A crawl 30.6 days ago gives 30.
                                    url.UrlInspectLastCrawlDays = (int)DateTime.Today.Subtract(url.UrlInspectLastCrawlTime.Value).TotalDays;
                                    // A crawl date more than 3650 days old is treated as absent,
                                    // and both the date and the day count are cleared.
                                    if (url.UrlInspectLastCrawlDays > 3650)
                                    {
                                        url.UrlInspectLastCrawlDays = null;
                                        url.UrlInspectLastCrawlTime = null;
                                    }
                                }

                                if (urlInspectResponse.InspectionResult.AmpInspectionResult != null)
                                {
                                    url.UrlInspectAmpVerdict = urlInspectResponse.InspectionResult.AmpInspectionResult.Verdict;
                                }
                                else
                                {
                                    // A missing AMP section counts as unspecified, which keeps it
                                    // out of the PASS downgrade rule below.
                                    url.UrlInspectAmpVerdict = UrlInspectVerdict.VERDICT_UNSPECIFIED;
                                }

                                if (urlInspectResponse.InspectionResult.RichResultsResult != null)
                                {
                                    url.UrlInspectRichResultVerdict = urlInspectResponse.InspectionResult.RichResultsResult.Verdict;
                                }
                                else
                                {
                                    // A missing rich-results section likewise counts as
                                    // unspecified.
                                    url.UrlInspectRichResultVerdict = UrlInspectVerdict.VERDICT_UNSPECIFIED;
                                }

                                #region "Set summary" 

                                // Set 'summary'
                                switch (url.UrlInspectVerdict)
                                {
                                    case UrlInspectIndexVerdict.PASS:
                                        url.UrlInspectSummary = UrlInspectSummary.OnGoogle;
                                        break;
                                    case UrlInspectIndexVerdict.PARTIAL:
                                        url.UrlInspectSummary = UrlInspectSummary.OnGoogleWithIssues;
                                        break;
                                    case UrlInspectIndexVerdict.FAIL:
                                        url.UrlInspectSummary = UrlInspectSummary.ErrorsNotOnGoogle;
                                        break;
                                    case UrlInspectIndexVerdict.NEUTRAL:
                                        url.UrlInspectSummary = UrlInspectSummary.NotOnGoogle;
                                        break;
                                    default:
                                        url.UrlInspectSummary = UrlInspectSummary.Unknown;
                                        break;
                                }

                                // If it's indexed and both the AMP and Rich Result checks have issues then we should show them as on google with errors.
                                if (url.UrlInspectVerdict == UrlInspectIndexVerdict.PASS)
                                {
                                    // For example, PASS with AMP FAIL and rich results PARTIAL
                                    // becomes OnGoogleWithIssues. PASS with AMP FAIL and no
                                    // rich-results section stays OnGoogle.
                                    if (url.UrlInspectAmpVerdict != UrlInspectVerdict.VERDICT_UNSPECIFIED &&
                                        url.UrlInspectAmpVerdict != UrlInspectVerdict.PASS &&
                                        url.UrlInspectRichResultVerdict != UrlInspectVerdict.VERDICT_UNSPECIFIED &&
                                        url.UrlInspectRichResultVerdict != UrlInspectVerdict.PASS)
                                    {
                                        url.UrlInspectSummary = UrlInspectSummary.OnGoogleWithIssues;
                                    }
                                }

                                #endregion

                                #region "Set sitemap indexation state" 

                                // These are 'predicted' based on various things until google adds them to the API response
                                if (string.Equals(url.UrlInspectCoverageState, "Submitted and indexed", StringComparison.Ordinal))
                                {
                                    // Exact, case-sensitive coverage texts take priority over the
                                    // summary-based guess that follows.
                                    url.UrlInspectSitemapIndexed = UrlInspectSitemapState.Indexed;
                                }
                                else if (string.Equals(url.UrlInspectCoverageState, "Indexed, not submitted in sitemap", StringComparison.Ordinal))
                                {
                                    url.UrlInspectSitemapIndexed = UrlInspectSitemapState.NotSubmitted;
                                }
                                else if (url.FoundInSitemap)
                                {
                                    // For a URL found in the crawl's sitemap, indexation is
                                    // inferred from the summary computed above.
                                    switch (url.UrlInspectSummary)
                                    {
                                        case UrlInspectSummary.OnGoogle:
                                        case UrlInspectSummary.OnGoogleWithIssues:
                                        case UrlInspectSummary.AlternateVersion:
                                            url.UrlInspectSitemapIndexed = UrlInspectSitemapState.Indexed;
                                            break;
                                        case UrlInspectSummary.ErrorsNotOnGoogle:
                                        case UrlInspectSummary.NotOnGoogle:
                                            url.UrlInspectSitemapIndexed = UrlInspectSitemapState.NotIndexed;
                                            break;
                                        default:
                                            url.UrlInspectSitemapIndexed = UrlInspectSitemapState.Unknown;
                                            break;
                                    }
                                }
                                else
                                {
                                    // The URL is not in the sitemap, and the coverage text did not
                                    // say otherwise.
                                    url.UrlInspectSitemapIndexed = UrlInspectSitemapState.NotSubmitted;
                                }

                                #endregion "Set sitemap indexation state"
                            }
                        }

                        Fetched?.Invoke(url);

                        FireProgressUpdate(i, finishTime, counter, totalUrls);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception e)
                    {
                        // log issue
                        if (repeatedEvents.ShouldLog(_logger, InspectUrlFailedTemplate, e))
                            _logger.Warning(e, InspectUrlFailedTemplate, url.Url);

                        // The verdict is reset so that a half-filled response does not read as a
                        // pass. The fetch status reports a quota failure if the flag is already
                        // set, and a plain failure otherwise.
                        url.UrlInspectVerdict = UrlInspectIndexVerdict.VERDICT_UNSPECIFIED;
                        if (Volatile.Read(ref quotaExceeded) != 0)
                            url.UrlInspectFetched = UrlInspectFetchStatus.QuotaExceeded;
                        else
                            url.UrlInspectFetched = UrlInspectFetchStatus.Failed;

                        Fetched?.Invoke(url);
                        FireProgressUpdate(i, finishTime, counter, totalUrls);
                    }
                });

                // wait for this task to complete. (Timeout after x minutes)
                int timeout = (int)TimeSpan.FromMinutes(minutesToRun).TotalMilliseconds;

                // Wait for them all to complete
                Task.WaitAll([dalrotixTaskForLoop], timeout, _cancellationToken);
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                //we were cancelled, they are not waiting for us.
                _logger.Information("URL inspection stopped for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
            }
            catch (Exception e)
            {
                // Setup errors and any failure surfacing from the wait end up here. The list is
                // still returned afterwards.
                _logger.Error(e, "Error whilst inspecting URLs for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
            }
            finally
            {
                // Writes out how many repeated warnings were suppressed during the run.
                repeatedEvents.LogSuppressedCounts();
                // Runs even after an error or cancellation, so listeners always receive a final
                // 100.
                Progress?.Invoke(100, minutesToRun);
            }

            // Returned in every case. URLs that were never reached keep the values loaded from the
            // query.
            return urls;
        }

        /// <summary>
        /// Checks the shared flag without locking. While the flag is 0 it leaves the URL alone;
        /// once it is set, it stamps the URL as quota-exceeded with an unspecified verdict and a
        /// readable coverage text.
        /// </summary>
        internal static bool MarkIfQuotaExceeded(ref int quotaExceeded, UrlResource url)
        {
            if (Volatile.Read(ref quotaExceeded) == 0)
                return false;

            url.UrlInspectFetched = UrlInspectFetchStatus.QuotaExceeded;
            url.UrlInspectVerdict = UrlInspectIndexVerdict.VERDICT_UNSPECIFIED;
            url.UrlInspectCoverageState = "API Quota Exceeded";
            return true;
        }

        internal static void RecordQuotaExceeded(ref int quotaExceeded, string googleError, ILogger logger)
        {
            // Exchange returns the previous value, so exactly one caller sees 0 and logs the
            // warning, even when several quota errors arrive at once.
            if (Interlocked.Exchange(ref quotaExceeded, 1) == 0)
            {
                logger.Warning(
                    "URL Inspection quota exceeded; remaining URLs are marked as quota-exceeded. Google error: {GoogleError}",
                    googleError);
            }
        }

        /// <summary>
        /// Only affects iterations that start after the call; Collect still waits for the running
        /// ones before it returns.
        /// </summary>
        public void Stop() => _stopRequested = true;

       

        #region "Progress and Pause/continue/cancel methods"

        /// <summary>
        /// Sends a progress update on every tenth loop index. The index reflects scheduling order,
        /// while the shared counter gives the number of URLs actually started.
        /// </summary>
        private void FireProgressUpdate(int i, DateTime finishTime, int counter, int totalUrls)
        {
            const int FIRE_UPDATE_BATCH_SIZE = 10;
            // Index 0 is excluded, and indices 10, 20, 30 and so on fire. With fewer than 11 URLs,
            // only the start and end ticks are sent.
            if (i > 0 && i % FIRE_UPDATE_BATCH_SIZE == 0)
            {
                var remainingTime = finishTime - DateTime.UtcNow;
                // The division is in decimal to avoid integer truncation. For example, 250 of 1000
                // gives 25.
                decimal progress = ((decimal)counter / totalUrls) * 100;
                // Remaining minutes come from the estimate made in Collect and go negative once
                // the estimated finish time has passed.
                Progress?.Invoke((int)Math.Round(progress, 0), (int)remainingTime.TotalMinutes);
            }
        }

        #endregion

       

       
    }
}
