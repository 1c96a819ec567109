/*
 * Reads XML sitemaps, both those listed by address in the crawl configuration and local sitemap
 * files, and schedules the page addresses they list as a crawl stage. ScheduleUrls drives the
 * stage: it marks sitemap progress as Running, then runs the address extraction and then the file
 * extraction, each through its own XmlSitemapExtractor. Each extractor's SitemapParsed callback
 * feeds batches into ScheduleExtractedUrls, and its Finished callback reports the sitemaps it
 * found. Each address passes page limits, parsing, CanUriBeScheduled and robots.txt checks before
 * it reaches PageScheduler. Subscribers receive results through the public Action fields, and
 * progress becomes Complete once both extraction flags are set.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Http;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using UriSource = Dalrotix.Core.Uris.UriSource;
using SchedulerRobotsDotText = Dalrotix.Core.Robots.SchedulerRobotsDotText;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps;

/// <summary>
/// Runs as the SchedulerCrawlStage.XmlSitemap stage of the base PageCrawler, whose scheduler,
/// caches and limits it shares.
/// </summary>
public sealed class XmlSitemapPageCrawler : PageCrawler
{
    /// <summary>
    /// Set to true once ExtractWebsiteXmlSitemaps returns, or straight away when no sitemap
    /// addresses are configured. It is never reset to false.
    /// </summary>
    private bool _downloadCompleted;
    /// <summary>
    /// Set to true once ExtractXmlSitemapFiles returns, or straight away when no sitemap files are
    /// configured. It is never reset to false.
    /// </summary>
    private bool _filesCompleted;
    /// <summary>
    /// May be null. When it is, extractors get no robots.txt sitemap lookup.
    /// </summary>
    private readonly SchedulerRobotsDotText _auditRobots;

    public XmlSitemapPageCrawler(CrawlerProcessOptions crawlerProcessOptions, CrawlContext crawlContext, WebsiteAuditCrawl websiteAuditCrawl, int processCompletion)
        : base("XML Sitemap Crawler", crawlerProcessOptions, crawlContext, websiteAuditCrawl, SchedulerCrawlStage.XmlSitemap)
    {
        _auditRobots = crawlerProcessOptions.SchedulerRobotsDotText;
    }

    /// <summary>
    /// Invoked from each extractor's Finished callback, so it can fire once for the address run and
    /// once for the file run.
    /// </summary>
    public Action<List<ExtractedXmlSitemap>> SitemapsFoundByCrawler;
    /// <summary>
    /// Receives each batch after its addresses have been scheduled. The list is cleared right after
    /// the call, so a subscriber that keeps the items must copy them.
    /// </summary>
    public Action<List<ExtractedXmlSitemapUrl>> SitemapUrlsFoundByCrawler;
    /// <summary>
    /// Fires only during address-based extraction, because the file run does not subscribe to
    /// external hreflang results.
    /// </summary>
    public Action<List<ExtractedXmlSitemapUrl>> ExternalHreflangSitemapUrlsFoundByCrawler;
    public bool IsFinished => _filesCompleted && _downloadCompleted;

    /// <summary>
    /// Returns true when the stage is done. False means an exception was caught or one of the two
    /// extraction flags is still unset, and progress then stays Running.
    /// </summary>
    protected override bool ScheduleUrls()
    {
        // Either condition ends the stage at once: sitemap crawling is turned off, or neither a
        // sitemap address list nor any sitemap file is configured.
        if (!_crawlContext.CrawlConfiguration.CrawlSitemaps ||
            (_crawlContext.CrawlConfiguration.XmlSitemaps.IsNullOrEmpty() &&
             !_crawlContext.CrawlConfiguration.XmlSitemapFiles.HasItems()))
        {
            Logger?.Information("Sitemap crawling disabled or no sitemaps configured, marking as complete");
            WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Complete;
            return true;
        }

        // A repeat call after completion returns without extracting again.
        if (WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps == WebsiteAuditProgressState.Complete)
        {
            return true;
        }

        var isFinished = false;
        try
        {
            Logger?.Information("Setting XML sitemap parsing to running state");
            WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Running;
            ExtractAndScheduleSitemapUrls();
            
            // Both flags must be set. An exception in either extraction skips this block, and the
            // method returns false.
            if (IsFinished)
            {
                Logger?.Information("XML sitemap extraction and scheduling completed");
                WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Complete;
                isFinished = true;
            }
        }
        catch (Exception exception)
        {
            Logger?.Error(exception, "An error occured whilst extracting and scheduling sitemap URLs");
        }

        return isFinished;
    }

    private void ExtractAndScheduleSitemapUrls()
    {
        // Addresses are processed before files. Each flag is set only after its extractor's
        // Extract call returns.
        ExtractWebsiteXmlSitemaps();

        ExtractXmlSitemapFiles();
    }

    /// <summary>
    /// Scheduling works in three passes. First each URL goes in as XMLSitemap, or as
    /// XMLSitemapHreflang when it has an Hreflang value. Then its listed alternates go in as
    /// XMLSitemapHreflang. After each pass the scheduler is saved.
    /// </summary>
    private void ScheduleExtractedUrls(List<ExtractedXmlSitemapUrl> urls)
    {
        if (!urls.HasItems())
        {
            return;
        }

        foreach (var url in urls)
        {
            ScheduleSitemapUrl(url, url.Hreflang.IsNullOrEmpty() ? UriSource.XMLSitemap : UriSource.XMLSitemapHreflang);
        }
        PageScheduler.SaveScheduledUrls();

        // Alternates shared across the batch are scheduled once. If two URLs both list the same
        // French alternate, it gets one ScheduleSitemapUrl call. Duplicates across batches still
        // reach CanUriBeScheduled.
        var hreflangs = urls.SelectMany(u => u.Hreflangs).DistinctBy(h => h.Url).ToList();
        if (hreflangs.Count > 0)
        {
            foreach (var hreflang in hreflangs)
            {
                ScheduleSitemapUrl(hreflang.Url, hreflang.SitemapUrlHash, UriSource.XMLSitemapHreflang);
            }
            PageScheduler.SaveScheduledUrls();
        }

        // Subscribers run only after scheduling, so they see the batch as it was queued.
        XmlSitemapUrlsExtract(urls);

        // This empties the list handed in by the extractor callback.
        urls.Clear();
    }

    private void ExtractXmlSitemapFiles()
    {
        if (!_crawlContext.CrawlConfiguration.XmlSitemapFiles.HasItems())
        {
            _filesCompleted = true;
            return;
        }

        Logger?.Information("Processing {FileCount} XML sitemap files", _crawlContext.CrawlConfiguration.XmlSitemapFiles.Count());

        // These options match the address-based run, and both runs use the same credential scope
        // for cookies.
        var options = new XmlSitemapExtractorOptions
        {
            RootUri = _crawlContext.CrawlConfiguration.Uri.ToRootUri(),
            UserAgent = _crawlContext.CrawlConfiguration.UserAgentString,
            ProxyHost = _crawlContext.CrawlConfiguration.ProxyHost,
            ProxyPort = _crawlContext.CrawlConfiguration.ProxyPort,
            ProxyUsername = _crawlContext.CrawlConfiguration.ProxyUsername,
            ProxyPassword = _crawlContext.CrawlConfiguration.ProxyPassword,
            LocalProxyPort = _crawlContext.CrawlConfiguration.LocalProxyPort,
            ParseHreflangUrls = _crawlContext.CrawlConfiguration.InternationalAnalysis,
            IsHttpAuthenticationEnabled = _crawlContext.CrawlConfiguration.IsHttpAuthenticationEnabled,
            HttpUsername = _crawlContext.CrawlConfiguration.HttpUsername,
            HttpPassword = _crawlContext.CrawlConfiguration.HttpPassword,
            HttpAuthType = _crawlContext.CrawlConfiguration.HttpAuthType,
            CookieContainer = CookieJar.GetCookieContainer(CredentialScope),
            CredentialScope = CredentialScope,
            AuditRobotsSitemaps = _auditRobots == null ? null : _auditRobots.SitemapsFor,
            HttpHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };

        // Names are compared case-insensitively, so the first header wins. With "X-Test" followed
        // by "x-test", the second is dropped.
        if (_crawlContext.CrawlConfiguration.CustomHeaders != null && _crawlContext.CrawlConfiguration.CustomHeaders.Count > 0)
            foreach (var header in _crawlContext.CrawlConfiguration.CustomHeaders)
                options.HttpHeaders.TryAdd(header.Name, header.Value);

        var extractor = new XmlSitemapExtractor(Logger, options, CancellationTokenSource, RepeatedEventLog.For(_crawlContext.CrawlConfiguration));
        extractor.Finished += XmlSitemapExtractionFinished;
        extractor.Message += FireEventLog;
        extractor.SitemapParsed += SitemapParsed;

        // Only the file path of each configured entry is passed to the extractor.
        var files = _crawlContext.CrawlConfiguration.XmlSitemapFiles.Select(u => u.FilePath);
        extractor.ExtractFiles(files);

        extractor?.Clear();
        _filesCompleted = true;
    }

    /// <summary>
    /// Splits the configured text into one sitemap address per entry, on '\n' or '\r' whether or
    /// not the "\n\r" pair is present. Each entry is trimmed and blank entries are dropped.
    /// "a\r\nb\r\n" gives ["a", "b"]. Null or blank input gives an empty list.
    /// </summary>
    internal static List<string> SplitXmlSitemapList(string xmlSitemapList)
    {
        var sitemapsText = xmlSitemapList?.Trim() ?? string.Empty;

        if (sitemapsText.IsNullOrEmpty())
        {
            return [];
        }

        return sitemapsText.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// The configured text is split into one address per line before extraction starts.
    /// </summary>
    private void ExtractWebsiteXmlSitemaps()
    {
        var sitemaps = SplitXmlSitemapList(_crawlContext.CrawlConfiguration.XmlSitemaps);

        if (!sitemaps.HasItems())
        {
            _downloadCompleted = true;
            return;
        }

        Logger?.Information("Found {SitemapCount} XML sitemap URLs to process", sitemaps.Count);

        var options = new XmlSitemapExtractorOptions
        {
            RootUri = _crawlContext.CrawlConfiguration.Uri.ToRootUri(),
            UserAgent = _crawlContext.CrawlConfiguration.UserAgentString,
            ProxyHost = _crawlContext.CrawlConfiguration.ProxyHost,
            ProxyPort = _crawlContext.CrawlConfiguration.ProxyPort,
            ProxyUsername = _crawlContext.CrawlConfiguration.ProxyUsername,
            ProxyPassword = _crawlContext.CrawlConfiguration.ProxyPassword,
            LocalProxyPort = _crawlContext.CrawlConfiguration.LocalProxyPort,
            ParseHreflangUrls = _crawlContext.CrawlConfiguration.InternationalAnalysis,
            IsHttpAuthenticationEnabled = _crawlContext.CrawlConfiguration.IsHttpAuthenticationEnabled,
            HttpUsername = _crawlContext.CrawlConfiguration.HttpUsername,
            HttpPassword = _crawlContext.CrawlConfiguration.HttpPassword,
            HttpAuthType = _crawlContext.CrawlConfiguration.HttpAuthType,
            CookieContainer = CookieJar.GetCookieContainer(CredentialScope),
            CredentialScope = CredentialScope,
            AuditRobotsSitemaps = _auditRobots == null ? null : _auditRobots.SitemapsFor,
            HttpHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        };

        if (_crawlContext.CrawlConfiguration.CustomHeaders != null && _crawlContext.CrawlConfiguration.CustomHeaders.Count > 0)
            foreach (var header in _crawlContext.CrawlConfiguration.CustomHeaders)
                options.HttpHeaders.TryAdd(header.Name, header.Value);

        var extractor = new XmlSitemapExtractor(Logger, options, CancellationTokenSource, RepeatedEventLog.For(_crawlContext.CrawlConfiguration));

        extractor.Finished += XmlSitemapExtractionFinished;
        extractor.Message += FireEventLog;
        extractor.SitemapParsed += SitemapParsed;
        extractor.ExternalHreflangSitemapParsed += ExternalHreflangSitemapParsed;

        if (sitemaps != null)
        {
            foreach (var sitemap in sitemaps.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Checked before each add. Once the crawl is complete, the remaining addresses are
                // skipped, but Extract still runs for those already added.
                if (_crawlComplete)
                {
                    Logger?.Information("Crawl marked as complete, stopping sitemap extraction");
                    break;
                }
                extractor.AddSitemap(sitemap);
            }
        }

        sitemaps?.Clear();

        Logger?.Information("Starting XML sitemap extraction");
        extractor.Extract();

        extractor?.Clear();
        _downloadCompleted = true;
    }

    /// <summary>
    /// Called by the extractor once per parsed batch. Empty or null batches never reach scheduling.
    /// </summary>
    private void SitemapParsed(List<ExtractedXmlSitemapUrl> urls)
    {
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

    /// <summary>
    /// Limit, parse and eligibility failures return quietly. Only already-crawled and disallowed
    /// addresses raise events.
    /// </summary>
    private void ScheduleSitemapUrl(string url, long sitemapUrlHash, UriSource source)
    {
        // Once a page limit is hit, later addresses are dropped without any event.
        if (MaximumPagesToCrawlLimitReached || HasMaximumHtmlPagesBeenScheduled(source))
        {
            return;
        }

        var uriOutcome = UriCache.TryParse(url);
        var isParsed = uriOutcome.Item1;
        var uriEntry = uriOutcome.Item2;


        // If the URL is null / empty (not URI) return and do nothing
        if (!isParsed)
        {
            return;
        }

        // The false argument is passed through to the base eligibility check. When the address was
        // refused because it was already crawled, a pooled page is built just to report that
        // event.
        if (!CanUriBeScheduled(uriEntry.Uri, uriEntry.UriHash, source, uriEntry.IsInternal, uriEntry.IsSubdomain, false,
                out var alreadyCrawled))
        {
            if (alreadyCrawled)
            {
                var pageToCrawl = CreatePageToCrawl(sitemapUrlHash, source, uriEntry);

                FirePageAlreadyCrawledEvent(pageToCrawl);
            }
            return;
        }

        var isDisallowed = false;

        // A robots.txt match always gets logged. Whether the address is still scheduled depends on
        // CrawlDisallowedUrls.
        if (IsDisallowed(uriEntry, source, out var disallowRule))
        {
            isDisallowed = true;

            LogDisallowedUri(uriEntry.Uri);

            if (!_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
            {
                // The disallowed event is raised only when the configuration says disallowed
                // addresses from this source should be saved. Either way, the address is not
                // scheduled.
                if (RobotsDotTextHelper.ShouldSaveDisallowedUris(_crawlContext.CrawlConfiguration, source))
                {
                    var pageToCrawl = CreatePageToCrawl(sitemapUrlHash, source, uriEntry);

                    FirePageCrawlDisallowedEventAsync(pageToCrawl, DisallowedMessage, disallowRule);
                }

                return;
            }
        }


        var page = CreatePageToCrawl(sitemapUrlHash, source, uriEntry);

        if (CanPageBeScheduled(page))
        {
            // A disallowed page that is still crawled keeps the matching rule, so later reporting
            // can show why it was flagged.
            if (isDisallowed)
            {
                page.Disallowed = true;
                page.RobotsTxtRule = disallowRule;
            }

            PageScheduler.AddAsScheduled(page);
        }
    }

    /// <summary>
    /// Takes a page from the shared pool and fills it from the parsed entry. Every sitemap page
    /// gets the same fixed depth value rather than one worked out from a parent page.
    /// </summary>
    private static PageToCrawl CreatePageToCrawl(long sitemapUrlHash, UriSource source, UriEntry uriEntry)
    {
        var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
        pageToCrawl.Initialize(uriEntry);
        pageToCrawl.Source = source;
        pageToCrawl.CrawlDepth = 500_000_000;
        pageToCrawl.SitemapUrlHash = sitemapUrlHash;

        return pageToCrawl;
    }

    /// <summary>
    /// External hreflang addresses are only logged and forwarded to subscribers. They are never
    /// scheduled or cleared here.
    /// </summary>
    private void ExternalHreflangSitemapParsed(List<ExtractedXmlSitemapUrl> urls)
    {
        if (!urls.HasItems())
        {
            return;
        }

        Logger?.Information("Found {UrlCount} external hreflang URLs", urls.Count);
        FireExternalHreflangSitemapUrlsFoundByCrawlerEvent(urls);
    }

    private void XmlSitemapUrlsExtract(List<ExtractedXmlSitemapUrl> xmlSitemapUrls)
    {
        FireSitemapUrlsFoundByCrawlerEvent(xmlSitemapUrls);
    }

    private void XmlSitemapExtractionFinished(List<ExtractedXmlSitemap> xmlSitemaps)
    {
        // A null list is logged as 0 but is still passed unchanged to subscribers.
        Logger?.Information("XML sitemap extraction completed, found {SitemapCount} sitemaps", xmlSitemaps?.Count ?? 0);
        FireSitemapsFoundByCrawlerEvent(xmlSitemaps);
    }

    private void FireSitemapsFoundByCrawlerEvent(List<ExtractedXmlSitemap> xmlSitemaps)
    {
        SitemapsFoundByCrawler?.Invoke(xmlSitemaps);
    }

    private void FireSitemapUrlsFoundByCrawlerEvent(List<ExtractedXmlSitemapUrl> xmlSitemapUrls)
    {
        SitemapUrlsFoundByCrawler?.Invoke(xmlSitemapUrls);
    }

    private void FireExternalHreflangSitemapUrlsFoundByCrawlerEvent(List<ExtractedXmlSitemapUrl> xmlSitemapUrls)
    {
        ExternalHreflangSitemapUrlsFoundByCrawler?.Invoke(xmlSitemapUrls);
    }
}
