/*
 * Runs the XML sitemap stage of a website audit: it decides whether the stage should run, then
 * drives an XmlSitemapPageCrawler and saves what the crawler reports through event handlers.
 * ShouldRun checks the progress flags, the configuration and the stop state. Crawl marks progress
 * Running, resets sitemap data if parsing had not finished, attaches the handlers, starts the
 * crawler and writes the resulting state back. The handlers insert the sitemaps and sitemap URLs
 * found, optionally store hreflang annotations, and buffer pages already crawled in a dictionary
 * that is flushed in batches when the crawl-started event fires.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Extensions;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.International.Commands;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.HtmlParser;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Uris;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Processes;

public class XmlSitemapCrawlProcess : BaseCrawlerProcess
{
    public const string ProcessDescription = "XML Sitemaps";

    /// <summary>
    /// Buffer of pages the crawler reported as already crawled, keyed by URL hash so each URL is
    /// held once; PageAlreadyCrawled fills it and UpdateSitemapUrlsUrlsAlreadyCrawled saves and
    /// empties it.
    /// </summary>
    private readonly IDictionary<long, FoundXmlSitemapUrlResource> _urlsAlreadyCrawled;
    /// <summary>
    /// Created anew on each Crawl call; nullable so that Stop and the finally block can run before
    /// any crawler exists.
    /// </summary>
    private XmlSitemapPageCrawler? _xmlSitemapCrawler;

    public XmlSitemapCrawlProcess(
        CrawlerProcessOptions crawlerProcessOptions
    ) : base(crawlerProcessOptions, ProcessDescription)
    {
        _urlsAlreadyCrawled = new Dictionary<long, FoundXmlSitemapUrlResource>();
    }

    /// <summary>
    /// Only writes a log entry; halting the crawler itself is done by Stop.
    /// </summary>
    public override void Interrupt()
    {
        Logger.Information("Interrupting XML Sitemap crawl process");
    }

    protected override bool ShouldRun()
    {
        // Complete means an earlier run finished this stage, so nothing is repeated.
        if (WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps == WebsiteAuditProgressState.Complete)
        {
            Logger.Information("XML Sitemaps progress already marked as Complete, skipping crawl");
            return false;
        }
        
        // The stage runs only when the configuration lists sitemap URLs or sitemap files;
        // otherwise both progress flags are set to Complete and saved, so later runs skip this
        // stage at the first check.
        if (WebsiteAuditorConfiguration.XmlSitemaps.IsNullOrEmpty() &&
            !WebsiteAuditorConfiguration.XmlSitemapFiles.HasItems())
        {
            Logger.Information("XML Sitemaps crawl should not run - no XML Sitemaps found for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps = WebsiteAuditProgressState.Complete;
            WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = WebsiteAuditProgressState.Complete;
            UpdateWebsiteCrawl();
            LogEvent(WebsiteAuditCrawl, "No XML Sitemaps found");
            return false;
        }

        if (HasStopped())
        {
            Logger.Information("XML Sitemaps audit has been stopped");
            Logger.Warning("XML Sitemaps crawl should not run - audit has been stopped for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            // A stopped audit leaves progress unchanged, so a resume runs this step.
            LogEvent(WebsiteAuditCrawl, "XML Sitemaps audit has been stopped");
            return false;
        }

        return true;
    }

    protected override CrawlResult? Crawl()
    {
        Logger.Information("Starting XML Sitemap crawl process");

        try
        {
            Logger.Information("Starting XML Sitemap crawl");

            // Resets IsCancelled on the in-memory scheduler before the crawl starts; other
            // scheduler types are left as they are.
            if (ProcessScheduler is PageSchedulerInMemory pageSchedulerInMemory)
            {
                pageSchedulerInMemory.IsCancelled = false;
            }

            WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = WebsiteAuditProgressState.Running;
            UpdateWebsiteCrawl();

            var queryResult = ProcessDatabaseSession.Query(new GetXmlSitemapUrlCountQuery());
            Logger.Information("Found {Count} XML Sitemap URLs", queryResult);

            // Scheduling is asked for when no sitemap URLs are stored yet or scheduling was never
            // recorded as finished. Example: 500 stored URLs with XmlSitemapsUrlsScheduled true
            // gives false, so the crawler does not schedule them again; ScheduleUrlsComplete is
            // what sets that flag.
            var scheduleUrls = queryResult == 0 || !WebsiteAuditCrawl.XmlSitemapsUrlsScheduled;
            Logger.Information("Schedule URLs: {ScheduleUrls}", scheduleUrls);

            // Unfinished parsing clears the stored sitemap data so parsing starts over; the count
            // above was read before this reset.
            if (WebsiteAuditCrawl.WebsiteAuditProgress.ParsedXmlSitemaps != WebsiteAuditProgressState.Complete)
            {
                Logger.Information("Resetting sitemap data as ParsedXmlSitemaps is not Complete");
                Logger.Information("Resetting sitemap data");
                ProcessDatabaseSession.ExecuteCommand(new ResetSitemapDataCommand());
            }

            _xmlSitemapCrawler = new XmlSitemapPageCrawler(CrawlerProcessOptions,
                CrawlContext,
                WebsiteAuditCrawl, InitialCompletion);

            // Handlers must be attached before StartCrawl, or events raised during the crawl,
            // CrawlStarted included, would not reach this process.
            RegisterEvents(_xmlSitemapCrawler);

            LogEvent(WebsiteAuditCrawl, "XML Sitemap Auditor Started");
            Logger.Information("Starting XML Sitemap crawl for {RootUrl}", RootUri);

            // ProcessCrawlResult turns the crawler's outcome into the returned result and the
            // progress state written just below.
            var crawlResult = ProcessCrawlResult(
                _xmlSitemapCrawler.StartCrawl(RootUri, scheduleUrls, CancellationTokenSource),
                out var state
            );

            WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = state;

            Logger.Information("XML Sitemap crawl completed with state: {State}", state);

            // The first stop reason is kept: a reason already set is not overwritten, and the
            // crawler's reason is prefixed so the stage it came from can be seen.
            if (string.IsNullOrEmpty(WebsiteAuditCrawl.StoppedReason) && !string.IsNullOrEmpty(crawlResult.ReasonStopped))
            {
                Logger.Information("Setting stopped reason from crawl result");
                WebsiteAuditCrawl.StoppedReason = $"XML Sitemaps Crawler: {crawlResult.ReasonStopped}";
                Logger.Information("Crawl stopped: {Reason}", WebsiteAuditCrawl.StoppedReason);
            }

            UpdateWebsiteCrawl();
            UnregisterEvents(_xmlSitemapCrawler);

            Logger.Information("XML Sitemap crawl process completed successfully");
            return crawlResult;
        }
        catch (Exception exception)
        {
            // The exception is logged and not rethrown, so Crawl returns null. Progress is not
            // updated here and keeps its last value, which is Running if the failure came before
            // the crawl state was assigned.
            Logger.Error(exception, "Error occurred while crawling sitemaps for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
        }
        finally
        {
            // Runs on both paths, so the crawler is stopped even after an exception; the handlers
            // are only detached on the normal path above.
            _xmlSitemapCrawler?.Stop();
        }

        return null;
    }

    /// <summary>
    /// Attaches twelve handlers; the page, rate-limit and crawl-processing handlers are inherited
    /// members, the rest are defined below.
    /// </summary>
    void RegisterEvents(XmlSitemapPageCrawler xmlSitemapPageCrawler)
    {
        xmlSitemapPageCrawler.PageCrawlDisallowed += OnPageCrawlDisallowed;
        xmlSitemapPageCrawler.PageCrawledSuccessfully += OnPageCrawlCompleted;
        xmlSitemapPageCrawler.PageCrawlProcessing += OnPageCrawlProcessing;
        xmlSitemapPageCrawler.RateLimitAttemptStateChanged += OnRateLimitAttemptStateChanged;
        xmlSitemapPageCrawler.PageCrawlProcessed += OnPageCrawlProcessed;
        xmlSitemapPageCrawler.PageAlreadyCrawled += PageAlreadyCrawled;
        xmlSitemapPageCrawler.CrawlStarted += OnCrawlStarted;
        xmlSitemapPageCrawler.SitemapsFoundByCrawler += SitemapsFoundByCrawler;
        xmlSitemapPageCrawler.SitemapUrlsFoundByCrawler += SitemapUrlsFoundByCrawler;
        xmlSitemapPageCrawler.ExternalHreflangSitemapUrlsFoundByCrawler += ExternalHreflangSitemapUrlsFoundByCrawler;
        xmlSitemapPageCrawler.Log += LogMessage;
        xmlSitemapPageCrawler.ScheduleUrlsComplete += ScheduleUrlsComplete;
    }

    /// <summary>
    /// Must stay the mirror of RegisterEvents; a handler attached there but not removed here would
    /// keep receiving events from this crawler instance.
    /// </summary>
    void UnregisterEvents(XmlSitemapPageCrawler xmlSitemapPageCrawler)
    {
        xmlSitemapPageCrawler.CrawlStarted -= OnCrawlStarted;
        xmlSitemapPageCrawler.PageCrawlDisallowed -= OnPageCrawlDisallowed;
        xmlSitemapPageCrawler.PageCrawledSuccessfully -= OnPageCrawlCompleted;
        xmlSitemapPageCrawler.PageCrawlProcessing -= OnPageCrawlProcessing;
        xmlSitemapPageCrawler.RateLimitAttemptStateChanged -= OnRateLimitAttemptStateChanged;
        xmlSitemapPageCrawler.PageCrawlProcessed -= OnPageCrawlProcessed;
        xmlSitemapPageCrawler.PageAlreadyCrawled -= PageAlreadyCrawled;
        xmlSitemapPageCrawler.SitemapsFoundByCrawler -= SitemapsFoundByCrawler;
        xmlSitemapPageCrawler.SitemapUrlsFoundByCrawler -= SitemapUrlsFoundByCrawler;
        xmlSitemapPageCrawler.ExternalHreflangSitemapUrlsFoundByCrawler -= ExternalHreflangSitemapUrlsFoundByCrawler;
        xmlSitemapPageCrawler.Log -= LogMessage;
        xmlSitemapPageCrawler.ScheduleUrlsComplete -= ScheduleUrlsComplete;
    }

    /// <summary>
    /// Saves the flag that Crawl reads when choosing scheduleUrls, so a resumed audit does not
    /// schedule the sitemap URLs a second time.
    /// </summary>
    private void ScheduleUrlsComplete()
    {
        Logger.Information("XML Sitemap URLs scheduling completed");
        WebsiteAuditCrawl.XmlSitemapsUrlsScheduled = true;
        UpdateWebsiteCrawl();
    }

    /// <summary>
    /// Buffered already-crawled URLs are saved before the process is marked as started.
    /// </summary>
    private void OnCrawlStarted()
    {
        Logger.Information("XML Sitemap crawl started");
        UpdateSitemapUrlsUrlsAlreadyCrawled();
        UpdateWebsiteCrawl();
        LogEvent(WebsiteAuditCrawl, "Crawling XML Sitemap URLs");
        IsStarted = true;
    }

    private void UpdateSitemapUrlsUrlsAlreadyCrawled()
    {
        // Saves in batches of 1000. Example: 2500 entries are saved at the 1000th and 2000th, then
        // the last command takes the remaining 500; with exactly 2000 entries the last command
        // gets an empty list.
        if (_urlsAlreadyCrawled.Count > 0)
        {
            Logger.Information("Processing URLs that have already been crawled");
            var urlsSourceCrawled = _urlsAlreadyCrawled.Values;
            var count = urlsSourceCrawled.Count;
            LogEvent(WebsiteAuditCrawl, $"Saving {count} already crawled sitemap URLs");

            var sourceUrlsFoundInXmlSitemap = new List<FoundXmlSitemapUrlResource>();
            foreach (var urlResource in urlsSourceCrawled)
            {
                sourceUrlsFoundInXmlSitemap.Add(urlResource);

                if (sourceUrlsFoundInXmlSitemap.Count % 1000 == 0)
                {
                    LogEvent(WebsiteAuditCrawl, $"Saving {sourceUrlsFoundInXmlSitemap.Count} of {count} already crawled sitemap URLs");
                    ProcessDatabaseSession.ExecuteCommand(new UpdateUrlResourcesFoundInXmlSitemapCommand(sourceUrlsFoundInXmlSitemap));
                    sourceUrlsFoundInXmlSitemap = new List<FoundXmlSitemapUrlResource>();
                }
            }

            ProcessDatabaseSession.ExecuteCommand(new UpdateUrlResourcesFoundInXmlSitemapCommand(sourceUrlsFoundInXmlSitemap));
            // Clearing keeps the same entries from being saved again if the crawl starts once
            // more.
            _urlsAlreadyCrawled.Clear();
            
            Logger.Information("Successfully processed and saved all already crawled URLs");
        }
    }

    private void LogMessage(string message)
    {
        LogEvent(WebsiteAuditCrawl, message);
    }

    /// <summary>
    /// External hreflang URLs are not inserted as sitemap URLs; only their hreflang annotations are
    /// stored, and only with international analysis on.
    /// </summary>
    private void ExternalHreflangSitemapUrlsFoundByCrawler(List<ExtractedXmlSitemapUrl>? xmlSitemapUrls)
    {
        if (xmlSitemapUrls is null || xmlSitemapUrls.Count == 0)
        {
            Logger.Information("No external hreflang sitemap URLs found");
            LogEvent(WebsiteAuditCrawl, "No XML Sitemap Urls Found!");
            return;
        }

        Logger.Information("Found {Count} external hreflang sitemap URLs", xmlSitemapUrls.Count);

        if (WebsiteAuditorConfiguration.InternationalAnalysis)
        {
            ProcessHreflangAnnotations(xmlSitemapUrls);
        }

        // Empties the list instance the crawler passed in once its entries are handled.
        xmlSitemapUrls.Clear();
    }

    /// <summary>
    /// Sitemap URLs are inserted first, then their hreflang annotations when international analysis
    /// is on.
    /// </summary>
    private void SitemapUrlsFoundByCrawler(List<ExtractedXmlSitemapUrl>? xmlSitemapUrls)
    {
        if (xmlSitemapUrls is null || xmlSitemapUrls.Count == 0)
        {
            Logger.Information("No sitemap URLs found by crawler");
            LogEvent(WebsiteAuditCrawl, "No XML Sitemap Urls Found!");
            return;
        }

        Logger.Information("Found {Count} sitemap URLs to process", xmlSitemapUrls.Count);

        ProcessDatabaseSession.ExecuteCommand(new InsertXmlSitemapUrlsCommand(WebsiteAuditCrawl.Id, xmlSitemapUrls));

        if (WebsiteAuditorConfiguration.InternationalAnalysis)
        {
            ProcessHreflangAnnotations(xmlSitemapUrls);
        }

        xmlSitemapUrls.Clear();
    }

    private void ProcessHreflangAnnotations(List<ExtractedXmlSitemapUrl> xmlSitemapUrls)
    {
        // With no hreflangs across the whole batch, nothing is logged or inserted.
        var hreflangCount = xmlSitemapUrls.SelectMany(u => u.Hreflangs).Count();

        if (hreflangCount > 0)
        {
            Logger.Information("Found {Count} hreflang annotations to validate", hreflangCount);
            LogEvent(WebsiteAuditCrawl, $"Validating Sitemap Hreflang Data for {hreflangCount} Hreflangs");

            // One insert command per sitemap URL; a URL without hreflangs still sends an empty
            // list when others in the batch have some.
            foreach (var xmlSitemapUrl in xmlSitemapUrls)
            {
                var hreflangAnnotations = new List<HreflangAnnotation>();

                foreach (var xmlSitemapHreflang in xmlSitemapUrl.Hreflangs)
                {
                    // The hreflang value is trimmed and lower-cased both for storage and
                    // validation, so " en-GB " is stored and checked as "en-gb"; a null value
                    // stays null.
                    var hreflangAnnotation = new HreflangAnnotation
                    {
                        WebsiteAuditCrawlId = WebsiteAuditCrawl.Id,
                        UrlHreflang = xmlSitemapHreflang.Hreflang?.Trim().ToLower(),
                        Url = xmlSitemapHreflang.Url,
                        UrlHash = UriHelper.UriHash(xmlSitemapHreflang.Url),
                        ParentUrlHash = xmlSitemapUrl.UrlHash,
                        SitemapUrlHash = xmlSitemapHreflang.SitemapUrlHash,
                        Type = HreflangType.XMLSitemap,
                        IsValid = HreflangValidator.Validate(xmlSitemapHreflang.Hreflang?.Trim().ToLower()).Valid
                    };

                    hreflangAnnotations.Add(hreflangAnnotation);
                }

                ProcessDatabaseSession.ExecuteCommand(new InsertHreflangAnnotationsCommand(hreflangAnnotations));
            }

            Logger.Information("Finished validating sitemap hreflang data");
            LogEvent(WebsiteAuditCrawl, $"Finished Validating Sitemap Hreflang Data");
        }
    }

    /// <summary>
    /// Only stores the sitemaps found and logs their count; their URLs arrive through
    /// SitemapUrlsFoundByCrawler.
    /// </summary>
    private void SitemapsFoundByCrawler(List<ExtractedXmlSitemap>? xmlSitemaps)
    {
        if (xmlSitemaps is null || xmlSitemaps.Count == 0)
        {
            Logger.Information("No XML sitemaps found by crawler");
            LogEvent(WebsiteAuditCrawl, "No XML Sitemaps Found!");
            return;
        }

        Logger.Information("Found {Count} XML sitemaps to process", xmlSitemaps.Count);
        LogEvent(WebsiteAuditCrawl, $"{xmlSitemaps.Count} XML Sitemaps Found");
        LogEvent(WebsiteAuditCrawl, $"Parsing {xmlSitemaps.Count} Sitemaps");

        ProcessDatabaseSession.ExecuteCommand(new InsertXmlSitemapsCommand(WebsiteAuditCrawl.Id, xmlSitemaps));
    }

    /// <summary>
    /// A page is buffered only when it is non-null, not yet buffered, and both its sitemap hash and
    /// URL hash are nonzero; for a repeated URL the first sitemap hash recorded is kept.
    /// </summary>
    private void PageAlreadyCrawled(PageToCrawl? pageToCrawl)
    {
        if (pageToCrawl is not null &&
            !_urlsAlreadyCrawled.ContainsKey(pageToCrawl.UriHash) &&
            pageToCrawl.SitemapUrlHash != 0 &&
            pageToCrawl.UriHash != 0)
        {
            _urlsAlreadyCrawled.Add(pageToCrawl.UriHash, new FoundXmlSitemapUrlResource
            {
                SitemapUrlHash = pageToCrawl.SitemapUrlHash,
                UrlHash = pageToCrawl.UriHash
            });
        }
    }

    /// <summary>
    /// The crawler is stopped before the base process so no crawler work goes on after the base
    /// stop.
    /// </summary>
    public override void Stop()
    {
        Logger.Information("Stopping XML Sitemap crawl process");
        _xmlSitemapCrawler?.Stop();
        base.Stop();
    }
}
