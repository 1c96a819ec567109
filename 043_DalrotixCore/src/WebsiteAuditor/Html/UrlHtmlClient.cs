/*
 * Fetches one URL's HTML live, outside a full crawl, and returns it as a string. GetHtml asks the
 * license service for a configuration built from the crawl's URL, settings and pre-audit results,
 * then re-initializes it for the requested URL. It then sets up the URI cache and decision makers
 * and sends a single request through either a Chrome or an HTTP client requester, as the crawl
 * settings choose. Failures return a short placeholder HTML page instead of throwing, and the
 * finally block closes the Chrome requester and clears the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Threading;
using Serilog;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Html;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.Json;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;

namespace Dalrotix.Core.WebsiteAuditor.Html;

/// <summary>
/// GetHtml is called by fix workflow to fetch HTML on-demand, as opposed to
/// querying the database.
/// this is basically a lightweight version of CrawlHost.CrawlWebpage and the bits it's
/// orchestrating.
/// </summary>
public static class UrlHtmlClient
{
    public static string GetHtml(WebsiteAuditCrawl websiteAuditCrawl, string url, ILogger logger)
    {
        // Declared outside the try so the finally block can release them on every exit, including
        // the early return when configuration fails.
        ChromePageRequester? pageRequester = null;
        UriCache? uriCache = null;
        try
        {
            var uri = Dalrotix.Common.Uris.UriHelper.TryCreate(url);

            var webContentExtractor = new WebContentExtractor(logger, storeHtml: true);

            // Basic structural bits:
            using var cts = new CancellationTokenSource(60000);
            var externalHostDecisionMaker = new ExternalHostDecisionMaker(null);
            externalHostDecisionMaker.Load(null);

            // call into GetWebsiteAuditorConfiguration:
            IWebsiteAuditorConfiguration configuration;
            // A configuration failure is logged with the crawl id and URL and ends the call with
            // the placeholder page, so the code below never runs without a configuration.
            try
            {
                var licenseContext = StaticServiceProvider.Common.LicenseClientContext;
                var licenseRequest = new LicensedConfigurationRequest(licenseContext.SubscriptionLicense)
                {
                    Url = websiteAuditCrawl.Url,
                    Settings = JsonHelper.Serialize(websiteAuditCrawl.Settings),
                    PreAudit = JsonHelper.Serialize(websiteAuditCrawl.PreAuditResults),
                    VersionMajor = websiteAuditCrawl.VersionMajor,
                    VersionMinor = websiteAuditCrawl.VersionMinor,
                    VersionBuild = websiteAuditCrawl.VersionBuild
                };

                configuration = licenseContext.LicenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(licenseRequest);
                // Initialized first against the crawl's own URL; the second Init below re-targets
                // the same object at the URL being fetched.
                configuration.Init(websiteAuditCrawl.Url);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load website auditor configuration for crawl {WebsiteAuditCrawlId} and URL {Url}",
                    websiteAuditCrawl.Id, url);

                return "<html><body>The server failed to return a response for the URL.</body></html>";
            }

            var thirdPartyTrackingDecisionMaker = new ThirdPartyTrackingDecisionMaker(logger, configuration);

            configuration.Init(url);

            // Keeps the processing to one page at a time:
            configuration.MaxConcurrentThreadCount = 1;

            // Replaces the crawl object's parsed script and stylesheet dictionaries with empty
            // ones, and the caller's crawl object keeps these new dictionaries after the call.
            websiteAuditCrawl.ParsedScripts = new ConcurrentDictionary<long, Core.Frontend.ParsedScript>();
            websiteAuditCrawl.ParsedStyleSheets = new ConcurrentDictionary<long, Core.Frontend.ParsedStyleSheet>();

            var subdomainDecisionMaker = new SubdomainDecisionMaker(logger, configuration);

            uriCache = new UriCache(new UriCacheOptions
            {
                UrlRewriter = new Links.UrlRewriter(configuration),
                RootUri = Dalrotix.Common.Uris.UriHelper.ToRootUri(configuration.Uri),
                DomainUrl = Dalrotix.Common.Uris.UriHelper.ToDomainUrl(configuration.Uri),
                DomainTld = configuration.Tld,
                IncludeFragment = true,
                SubdomainDecisionMaker = subdomainDecisionMaker,
            }, logger);

            // TryParse returns a pair; only its second item, the URI entry, is used to initialize
            // the pooled page.
            var uriEntry = uriCache.TryParse(UriType.Link, uri, Dalrotix.Common.Uris.UriHelper.OriginalUrl(uri))
                .Item2;

            var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            pageToCrawl.Initialize(uriEntry);

            CrawledPage? pageRequestResult = null;

            // Browser crawls go through Chrome; other crawler types use the HTTP client requester.
            // Both share cts, which cancels after 60000 ms, i.e. 60 seconds.
            if (websiteAuditCrawl.Settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.Browser)
            {
                pageRequester =
                    new ChromePageRequester(uriCache, configuration, webContentExtractor, externalHostDecisionMaker,
                        thirdPartyTrackingDecisionMaker, cts, Core.Logging.LoggerInstance.Logger);

                pageRequestResult = pageRequester.MakeRequest(pageToCrawl, websiteAuditCrawl, logger);
            }
            else
            {
                var pageRequester2 = new HttpClientPageRequester(logger, configuration, webContentExtractor, cts);
                pageRequestResult = pageRequester2.MakeRequest(pageToCrawl, websiteAuditCrawl, logger);
            }

            // HTML is returned when the status is 200 OK, or when the result reports HTML under
            // any other status; if Data or its document is missing at this point, the exception
            // reaches the outer catch and yields the placeholder page.
            if (pageRequestResult?.HttpWebResponse?.StatusCode == HttpStatusCode.OK ||
                pageRequestResult?.HasHtml == true)
            {
                return pageRequestResult.Data.HtmlDocument.HtmlDocument.Document.Source.Text;
            }

            // Any other status produces a page naming it, e.g. NotFound for a 404, because the
            // enum value is formatted by its name.
            if (pageRequestResult?.HttpWebResponse?.StatusCode is not null)
            {
                return $"<html><body>The server returned a {pageRequestResult?.HttpWebResponse?.StatusCode} HTTP status code for the URL. </body></html>";
            }

            // Reached when there is no result or no response status, for instance when the request
            // failed before any response arrived.
            return "<html><body>The server failed to return a response for the URL.</body></html>";
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error fetching HTML for {Url}", url);

            return "<html><body>The server failed to return a response for the URL.</body></html>";
        }
        finally
        {
            // Runs on every path, including the early return after a configuration failure.
            pageRequester?.Close();
            uriCache?.Clear();
        }
    }
}
