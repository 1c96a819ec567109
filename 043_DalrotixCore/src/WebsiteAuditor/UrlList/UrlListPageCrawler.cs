/*
 * Schedules pages for the URL-list crawl stage from two sources: URL list files named in the crawl
 * configuration, and bulk pasted URLs loaded through IUrlListUrlsService. ScheduleUrls decides
 * whether the stage runs at all. On a resume it returns true without scheduling anything;
 * otherwise it processes files before bulk URLs. Both sources pass each UriEntry to ScheduleUrl,
 * which applies the page cap, prior-crawl and robots checks before adding a pooled PageToCrawl to
 * the scheduler. The scheduler is asked to save every 10,000 entries and once more at the end of
 * each source.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.WebsiteAuditor.UrlList;

public class UrlListPageCrawler : PageCrawler
{
    /// <summary>
    /// Completion percentage the audit had reached when this crawler was created; any value above
    /// zero makes ScheduleUrls treat the run as a resume.
    /// </summary>
    private readonly int _processCompletion;
    /// <summary>
    /// Source of bulk pasted URLs; if it is null, bulk extraction finds nothing and returns early.
    /// </summary>
    private readonly IUrlListUrlsService _urlListUrlsService;

    /// <summary>
    /// Registers with the base crawler under a fixed display name and the UrlList scheduler stage,
    /// then keeps the resume percentage and the bulk URL service.
    /// </summary>
    public UrlListPageCrawler(
        CrawlerProcessOptions crawlerProcessOptions,
        CrawlContext crawlContext,
        WebsiteAuditCrawl websiteAuditCrawl,
        int processCompletion,
        IUrlListUrlsService urlListUrlsService) : base(
        "URL List Crawler",
        crawlerProcessOptions,
        crawlContext,
        websiteAuditCrawl,
        SchedulerCrawlStage.UrlList)
    {
        _processCompletion = processCompletion;
        _urlListUrlsService = urlListUrlsService;

        Logger.Information("UrlListPageCrawler initialized for audit {WebsiteAuditId} with process completion {ProcessCompletion}",
            websiteAuditCrawl?.WebsiteAuditId, processCompletion);
    }

    /// <summary>
    /// Returns false only when neither source reports URLs, which tells the base crawler this stage
    /// has nothing to do. A resume returns true before any scheduling, so URLs are added only on a
    /// fresh start.
    /// </summary>
    protected override bool ScheduleUrls()
    {
        Logger.Information("Starting URL scheduling for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);

        // Check available URL sources
        var hasUrlListFiles = _crawlContext.CrawlConfiguration.CrawlUrlList && _crawlContext.CrawlConfiguration.UrlListFiles.HasItems();
        // Bulk URLs count as present only when the audit settings report a positive pasted-URL
        // count; the URL store itself is not queried at this point.
        var hasBulkUrls = CheckBulkUrlsExist();

        Logger.Information("URL sources availability - File-based URLs: {HasFiles}, Bulk URLs: {HasBulk}",
            hasUrlListFiles, hasBulkUrls);

        // Exit early if no URL sources are available
        if (!hasUrlListFiles && !hasBulkUrls)
        {
            Logger.Information("No URL sources available for scheduling. Audit {WebsiteAuditId} has no URL list files or bulk URLs",
                WebsiteAuditCrawl?.WebsiteAuditId);
            return false;
        }

        // Handle resuming crawl
        if (_processCompletion > 0)
        {
            // Returning here skips both extraction steps and the "started" event; the crawl
            // proceeds with whatever the scheduler already holds.
            Logger.Information("Resuming URL list crawl for audit {WebsiteAuditId} with {ProcessCompletion}% completion",
                WebsiteAuditCrawl?.WebsiteAuditId, _processCompletion);
            return true;
        }

        // Process URLs in a priority order - files first, then bulk
        if (hasUrlListFiles)
        {
            Logger.Information("Processing file-based URLs for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            // Files are scheduled before bulk URLs, so when the page limit is reached, file URLs
            // take precedence.
            ExtractAndScheduleUrls();
        }

        if (hasBulkUrls)
        {
            Logger.Information("Processing bulk URLs for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            ExtractAndScheduleBulkUrls();
        }

        Logger.Information("URL List Auditor started successfully for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
        // This fires even if both extractions end up scheduling nothing, because returning true
        // depends only on a source being reported present.
        FireEventLog("URL List Auditor Started");
        return true;
    }

    /// <summary>
    /// Reads the configured files through a UrlExtractor that uses RootUri, the shared UriCache and
    /// the crawl's cancellation token, then hands each entry to ScheduleUrl in order until the page
    /// limit is hit.
    /// </summary>
    private void ExtractAndScheduleUrls()
    {
        var urlFiles = _crawlContext.CrawlConfiguration.UrlListFiles
            .Select(u => u.FilePath)
            .ToArray();

        if (!urlFiles.HasItems())
        {
            Logger.Warning("No URL List files to extract for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            return;
        }

        Logger.Information("Extracting URLs from {FileCount} URL List files for audit {WebsiteAuditId}",
            urlFiles.Length, WebsiteAuditCrawl?.WebsiteAuditId);
        FireEventLog($"Extracting URLs from {urlFiles.Length} URL List files.");

        var urlExtractor = new UrlExtractor(
            _crawlContext.RootUri,
            UriCache,
            Logger);

        var urlList = urlExtractor.Extract(urlFiles, _crawlContext.CancellationTokenSource.Token);

        int totalUrlCount = 0;
        if (urlList.HasItems())
        {
            totalUrlCount = urlList.Count;
            Logger.Information("Extracted {UrlCount} URLs from URL List files for audit {WebsiteAuditId}",
                totalUrlCount, WebsiteAuditCrawl?.WebsiteAuditId);

            int scheduledCount = 0;
            for (int i = 0; i < totalUrlCount; ++i)
            {
                // The limit is checked before each entry, so i equals the number processed when
                // the loop breaks; stopping at i = 5000 of 8000 leaves 3000 entries unscheduled.
                if (MaximumPagesToCrawlLimitReached)
                {
                    Logger.Warning("Maximum pages to crawl limit reached at {ProcessedCount}/{TotalCount} URLs for audit {WebsiteAuditId}",
                        i, totalUrlCount, WebsiteAuditCrawl?.WebsiteAuditId);
                    break;
                }

                // Fires at every multiple of 10,000, including i = 0, to report progress and ask
                // the scheduler to save what it holds. For 25,000 URLs it fires at 0, 10,000 and
                // 20,000.
                if (i % 10000 == 0)
                {
                    Logger.Information("Processing URL {CurrentIndex}/{TotalCount} for audit {WebsiteAuditId}",
                        i, totalUrlCount, WebsiteAuditCrawl?.WebsiteAuditId);
                    FireEventLog($"Scheduling {i} of {totalUrlCount} URLs");
                    PageScheduler.SaveScheduledUrls();
                }

                var uriEntry = urlList[i];
                // Null entries are skipped and not counted, so scheduledCount counts the non-null
                // entries handed to ScheduleUrl, including those it then rejects.
                if (uriEntry != null)
                {
                    ScheduleUrl(uriEntry);
                    scheduledCount++;
                }
            }

            // This final save covers entries added since the last 10,000 boundary, including after
            // an early break for the page limit.
            PageScheduler.SaveScheduledUrls();
            Logger.Information("Successfully scheduled {ScheduledCount} URLs from file-based URL lists for audit {WebsiteAuditId}",
                scheduledCount, WebsiteAuditCrawl?.WebsiteAuditId);
        }
        else
        {
            Logger.Information("No URLs were extracted from the URL List files for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
        }

        // The reported figure is the number extracted, not the number scheduled.
        FireEventLog($"{totalUrlCount} URLs Scheduled");
        urlList.Clear();
        Logger.Information("URL extraction and scheduling completed for {UrlCount} file-based URLs. Audit {WebsiteAuditId}",
            totalUrlCount, WebsiteAuditCrawl?.WebsiteAuditId);
    }

    /// <summary>
    /// Checks are applied in order: the HTML page cap for the UrlList source, a null entry,
    /// CanUriBeScheduled, robots disallow rules, then CanPageBeScheduled. A page reaches
    /// PageScheduler only if it passes every check.
    /// </summary>
    private void ScheduleUrl(UriEntry uriEntry)
    {
        // Once the HTML page cap for this source is reached, every later entry returns here
        // without logging.
        if (HasMaximumHtmlPagesBeenScheduled(UriSource.UrlList))
        {
            return;
        }

        if (uriEntry == null)
        {
            Logger.Debug("Skipping null UriEntry for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            return;
        }

        // Check if the URI was already crawled (if it can't be scheduled, send already crawled event)
        if (!CanUriBeScheduled(uriEntry.Uri, uriEntry.UriHash, UriSource.UrlList, uriEntry.IsInternal, uriEntry.IsSubdomain, false, out var wasAlreadyCrawled))
        {
            // An already crawled URI raises the already-crawled event with a newly built page
            // instead of being scheduled; other refusals are only logged at debug level.
            if (wasAlreadyCrawled)
            {
                var pageToCrawl = CreatePageToCrawl(uriEntry);
                FirePageAlreadyCrawledEvent(pageToCrawl);
                return;
            }

            Logger.Debug("URL {Url} cannot be scheduled for audit {WebsiteAuditId}", uriEntry.Uri, WebsiteAuditCrawl?.WebsiteAuditId);
            return;
        }

        // Check if the URI is disallowed (disallowed pages can still be crawled)
        string? noteworthyRule = null;
        var isDisallowed = false;

        // IsDisallowed also returns the matching robots rule through noteworthyRule; it is kept
        // for either the disallowed event or the scheduled page.
        if (IsDisallowed(uriEntry, UriSource.UrlList, out noteworthyRule))
        {
            isDisallowed = true;

            // Log disallowed URI but don't save it yet (might get scheduled anyway)
            LogDisallowedUri(uriEntry.Uri);

            // If we're not crawling disallowed URLs, handle the disallowed case now and exit
            if (!_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
            {
                // When disallowed URLs are not crawled, a disallowed event is raised only if the
                // configuration says such URIs should be saved for this source; either way, the
                // URI is not scheduled.
                if (RobotsDotTextHelper.ShouldSaveDisallowedUris(_crawlContext.CrawlConfiguration, UriSource.UrlList))
                {
                    var pageToCrawl = CreatePageToCrawl(uriEntry);
                    FirePageCrawlDisallowedEventAsync(pageToCrawl, DisallowedMessage, noteworthyRule);
                }

                return;
            }
        }

        // Schedule the page for actual crawling
        var page = CreatePageToCrawl(uriEntry);

        if (CanPageBeScheduled(page))
        {
            // A disallowed page that gets this far is crawled because CrawlDisallowedUrls is on;
            // it is scheduled carrying the Disallowed flag and the matching robots rule.
            if (isDisallowed)
            {
                page.Disallowed = true;
                page.RobotsTxtRule = noteworthyRule;
            }

            PageScheduler.AddAsScheduled(page);
        }
        else
        {
            Logger.Debug("URL {Url} cannot be scheduled for crawling in audit {WebsiteAuditId}", uriEntry.Uri, WebsiteAuditCrawl?.WebsiteAuditId);
        }
    }

    /// <summary>
    /// Relies on the PastedUrlsCount recorded in the audit settings rather than reading the store,
    /// and treats missing settings or any exception as meaning no bulk URLs.
    /// </summary>
    private bool CheckBulkUrlsExist()
    {
        Logger.Information("Checking for bulk URLs existence for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);

        try
        {
            var settings = WebsiteAuditCrawl?.Settings;
            if (settings == null)
            {
                Logger.Information("No settings found for audit {WebsiteAuditId}, bulk URLs not available", WebsiteAuditCrawl?.WebsiteAuditId);
                return false;
            }

            if (settings.PastedUrlsCount > 0)
            {
                Logger.Information("Bulk URLs detected in settings storage for audit {WebsiteAuditId}: {UrlCount} URLs",
                    WebsiteAuditCrawl!.WebsiteAuditId, settings.PastedUrlsCount);
                return true;
            }

            Logger.Information("No bulk URLs found in settings for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Error checking for bulk URLs existence for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            return false;
        }
    }

    /// <summary>
    /// Loads pasted URLs from the service, turns each into a UriEntry and schedules it, skipping
    /// exact repeats. Any failure outside a single URL is logged and not rethrown, so ScheduleUrls
    /// still returns true.
    /// </summary>
    private void ExtractAndScheduleBulkUrls()
    {
        Logger.Information("Starting extraction of bulk URLs for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);

        try
        {
            FireEventLog("Extracting URLs from bulk pasted URLs.");

            // Get the URLs from the database store
            var urls = _urlListUrlsService?.FetchUrls(WebsiteAuditCrawl.WebsiteAuditId);

            // A null service and an empty result both end here. UrlListUrlsService, for instance,
            // also returns an empty list for ids of zero or below and after store errors.
            if (urls == null || !urls.Any())
            {
                Logger.Warning("No bulk URLs found for audit {WebsiteAuditId}", WebsiteAuditCrawl.WebsiteAuditId);
                return;
            }

            var totalUrlCount = urls.Count();
            Logger.Information("Found {TotalCount} bulk URLs to process for audit {WebsiteAuditId}", totalUrlCount, WebsiteAuditCrawl.WebsiteAuditId);

            int processedCount = 0;
            var processedUrls = new HashSet<string>(StringComparer.Ordinal);

            foreach (var url in urls)
            {
                if (MaximumPagesToCrawlLimitReached)
                {
                    Logger.Warning("Maximum pages to crawl limit reached while processing bulk URLs at {ProcessedCount}/{TotalCount} for audit {WebsiteAuditId}",
                        processedCount, totalUrlCount, WebsiteAuditCrawl.WebsiteAuditId);
                    break;
                }

                // Skip already processed URLs.
                if (processedUrls.Contains(url))
                {
                    // An exact repeat of a URL that already produced a UriEntry is skipped without
                    // advancing processedCount. A repeat of an invalid URL never entered the set,
                    // so it is tried again.
                    continue;
                }

                // processedCount counts attempted URLs, so the progress save fires on the 1st,
                // 10,001st, 20,001st attempt and so on; skipped repeats don't advance it.
                if (processedCount % 10000 == 0)
                {
                    Logger.Information("Processing bulk URL {CurrentIndex}/{TotalCount} for audit {WebsiteAuditId}",
                        processedCount, totalUrlCount, WebsiteAuditCrawl.WebsiteAuditId);
                    FireEventLog($"Scheduling {processedCount} of {totalUrlCount} bulk URLs");
                    PageScheduler.SaveScheduledUrls();
                }

                try
                {
                    var uriEntry = CreateUriEntryFromUrl(url);
                    if (uriEntry != null)
                    {
                        ScheduleUrl(uriEntry);
                        // The URL is recorded even if ScheduleUrl rejected it, so the final
                        // "Scheduled" figure counts distinct URLs that became entries, not pages
                        // actually scheduled.
                        processedUrls.Add(url);
                    }
                    else
                    {
                        Logger.Warning("Failed to create UriEntry for bulk URL {Url} in audit {WebsiteAuditId}",
                            url, WebsiteAuditCrawl.WebsiteAuditId);
                    }
                }
                catch (Exception ex)
                {
                    // A failing URL is logged and still counted as processed, so one bad entry
                    // doesn't stop the rest.
                    Logger.Warning(ex, "Failed to process bulk URL: {Url} for audit {WebsiteAuditId}",
                        url, WebsiteAuditCrawl.WebsiteAuditId);
                }

                processedCount++;
            }

            // This final save covers URLs added since the last 10,000 boundary, including after an
            // early break.
            PageScheduler.SaveScheduledUrls();
            Logger.Information("Bulk URL processing completed for audit {WebsiteAuditId}. Scheduled {ScheduledCount} of {TotalCount} URLs",
                WebsiteAuditCrawl.WebsiteAuditId, processedUrls.Count, totalUrlCount);
            FireEventLog($"Bulk URLs Scheduled: {processedUrls.Count} of {totalUrlCount}");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error extracting and scheduling bulk URLs for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
            FireEventLog("Error processing bulk URLs - continuing with other URL sources");
        }
    }

    /// <summary>
    /// Normalises the raw string, parses it as an absolute Uri and classifies it against RootUri.
    /// Blank input returns null, and any parse failure is logged and also returns null.
    /// </summary>
    private UriEntry? CreateUriEntryFromUrl(string url)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var normalizedUrl = UrlListUrlNormalizer.Normalize(url);

            var uri = new Uri(normalizedUrl, UriKind.Absolute);
            var rootUri = _crawlContext.RootUri;

            // Determine if this is an internal URL (same host as root URL)
            var isInternal = uri.Host.Equals(rootUri.Host, StringComparison.OrdinalIgnoreCase);

            // Determine if it's a subdomain (different host ending in the root host)
            var isSubdomain = !isInternal &&
                uri.Host.EndsWith("." + rootUri.Host, StringComparison.OrdinalIgnoreCase);

            // Host comparisons ignore case, and ports and schemes are not compared. With root host
            // example.com, 'EXAMPLE.com:8080' is internal and 'blog.example.com' is a subdomain.
            // 'badexample.com' is neither, because the subdomain check needs the leading dot.
            return new UriEntry
            {
                Uri = uri,
                OriginalUrl = normalizedUrl,
                UriHash = UriHelper.UriHash(uri),
                IsInternal = isInternal,
                IsSubdomain = isSubdomain
            };
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Invalid URL in bulk URLs: {Url} for audit {WebsiteAuditId}",
                url, WebsiteAuditCrawl?.WebsiteAuditId);
            return null;
        }
    }

    /// <summary>
    /// Takes a PageToCrawl from the shared object pool and reinitialises it from the entry. It is
    /// marked with the UrlList source, flagged as not the root and given a fixed crawl depth of
    /// 900,000,000.
    /// </summary>
    private static PageToCrawl CreatePageToCrawl(UriEntry uriEntry)
    {
        var newUri = ObjectPoolRegistry.PageToCrawlPool.Get();
        newUri.Initialize(uriEntry);
        newUri.Source = UriSource.UrlList;
        newUri.CrawlDepth = 900_000_000;
        newUri.IsRoot = false;
        return newUri;
    }
}
