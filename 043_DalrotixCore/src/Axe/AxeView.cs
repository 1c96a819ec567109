/*
 * Re-crawls a single URL live in a Chrome page with the accessibility audit forced on, and returns
 * its axe violations, the rendered HTML and the engine used. The crawl's stored settings go to the
 * license client, which returns a website auditor configuration. That configuration is adjusted
 * for a single-threaded run with full axe data, then used to build a UriCache and a
 * ChromePageRequester. Failures inside are logged and returned as an AxeViewResults rather than
 * thrown. An invalid URL or a configuration failure gives empty results, while a non-200 response
 * or a missing axe result gives placeholder HTML.
 */
using System.Net;
using Dalrotix.Core.Accessibility;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.Crawler;
using Dalrotix.Common.Uris;
using Dalrotix.Json;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Serilog;

namespace Dalrotix.Core.Axe;

internal sealed class AxeView
{
    public static AxeViewResults GetLiveResults(
        WebsiteAuditCrawl websiteAuditCrawl,
        string url,
        ILogger logger)
    {
        logger.Information("Starting live results extraction for URL: {Url}", url);

        // An unparseable URL stops here, before any browser or license work, with empty results.
        var uri = UriHelper.TryCreate(url);
        if (uri == null)
        {
            logger.Error("Failed to create URI from URL: {Url}", url);
            return new AxeViewResults();
        }

        UriCache uriCache = null;
        ChromePageRequester chromePageRequester = null;
        var model = new AxeViewResults();
        try
        {
            var webContentExtractor = new WebContentExtractor(logger, true);
            // Sixty-second limit handed to the page requester; the source is disposed when the
            // outer try block exits.
            using var cancellationTokenSource = new CancellationTokenSource(60000);

            var externalHostDecisionMaker = new ExternalHostDecisionMaker(null);
            externalHostDecisionMaker.Load(null);

            IWebsiteAuditorConfiguration websiteAuditorConfiguration;
            try
            {
                // The configuration comes from the license client using the crawl's own URL,
                // settings, pre-audit results and version numbers; any failure here ends the run
                // with empty results.
                var clientContext = StaticServiceProvider.Common.LicenseClientContext;
                var subscriptionLicense = clientContext.SubscriptionLicense;
                var request = new LicensedConfigurationRequest(subscriptionLicense)
                {
                    Url = websiteAuditCrawl.Url,
                    Settings = JsonHelper.Serialize(websiteAuditCrawl.Settings),
                    PreAudit = JsonHelper.Serialize(websiteAuditCrawl.PreAuditResults),
                    VersionMajor = websiteAuditCrawl.VersionMajor,
                    VersionMinor = websiteAuditCrawl.VersionMinor,
                    VersionBuild = websiteAuditCrawl.VersionBuild,
                };

                websiteAuditorConfiguration =
                    clientContext.LicenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
                websiteAuditorConfiguration.Init(websiteAuditCrawl.Url);
            }
            catch (Exception ex2)
            {
                logger.Error(ex2, "Failed to get website auditor configuration for {Url}", url);
                return new AxeViewResults();
            }

            var thirdPartyTrackingDecisionMaker =
                new ThirdPartyTrackingDecisionMaker(logger, websiteAuditorConfiguration, null);
            // Fresh dictionaries replace the crawl's parsed scripts and style sheets, so this live
            // run writes into the caller's crawl object.
            websiteAuditCrawl.ParsedScripts = new System.Collections.Concurrent.ConcurrentDictionary<long, ParsedScript>();
            websiteAuditCrawl.ParsedStyleSheets =
                new System.Collections.Concurrent.ConcurrentDictionary<long, ParsedStyleSheet>();
            websiteAuditorConfiguration.MaxConcurrentThreadCount = 1;
            // Explicitly request this
            websiteAuditorConfiguration.DoAccessibilityAudit = true;
            // Init runs a second time, now with the requested url, before the UriCache options
            // below read Uri, DomainUrl and Tld from the configuration.
            websiteAuditorConfiguration.Init(url);
            // The configuration takes the crawl's own AxeSettings object, so NewRuleSet and
            // ReturnAllData are also set on websiteAuditCrawl.Settings; ReturnAllData is the flag
            // AxeRunBuilder reads to pick the full-data projection.
            websiteAuditCrawl.Settings.AxeSettings.NewRuleSet = true;
            websiteAuditorConfiguration.AxeSettings = websiteAuditCrawl.Settings.AxeSettings;
            websiteAuditorConfiguration.AxeSettings.ReturnAllData = true;
            websiteAuditorConfiguration.DoAccessibilityAudit = true;
            var subdomainDecisionMaker = new SubdomainDecisionMaker(logger, websiteAuditorConfiguration);
            uriCache = new UriCache(new UriCacheOptions
            {
                SubdomainDecisionMaker = subdomainDecisionMaker,
                UrlRewriter = new UrlRewriter(websiteAuditorConfiguration),
                RootUri = UriHelper.ToRootUri(websiteAuditorConfiguration.Uri),
                DomainUrl = websiteAuditorConfiguration.DomainUrl,
                DomainTld = websiteAuditorConfiguration.Tld,
                IncludeFragment = true
            }, logger);

            // Item2 of the parse attempt is the cached entry for the URL, and the pooled page is
            // initialised from it.
            var parseAttempt = uriCache.TryParse(UriType.Link, uri, UriHelper.OriginalUrl(uri));
            var uriEntry = parseAttempt.Item2;
            var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            try
            {
                pageToCrawl.Initialize(uriEntry);
                chromePageRequester = new ChromePageRequester(uriCache, websiteAuditorConfiguration,
                    webContentExtractor,
                    externalHostDecisionMaker, thirdPartyTrackingDecisionMaker, cancellationTokenSource,
                    LoggerInstance.Logger);
                const bool forceReloadPage = false;
                logger.Information(
                    "{Url} DoAccessibilityAudit={DoAccessibilityAudit} AxeSettingsIsNull={AxeSettingsIsNull} AxeBuilderSettingsIsEmpty={AxeBuilderSettingsIsEmpty}",
                    url,
                    websiteAuditorConfiguration.DoAccessibilityAudit, websiteAuditorConfiguration.AxeSettings == null,
                    string.IsNullOrEmpty(websiteAuditorConfiguration.AxeBuilderSettings));

                var crawledPage = chromePageRequester.MakeRequest(
                    pageToCrawl,
                    websiteAuditCrawl,
                    logger,
                    websiteAuditorConfiguration.AcceptLanguage,
                    forceReloadPage
                );
                logger.Information(
                    "{Url} DoAccessibilityAudit={DoAccessibilityAudit} AxeBuilderSettingsIsEmpty={AxeBuilderSettingsIsEmpty}",
                    url, websiteAuditorConfiguration.DoAccessibilityAudit,
                    string.IsNullOrEmpty(websiteAuditorConfiguration.AxeBuilderSettings));
                // AxeResults is a nullable AxeResult, so each part of the diagnostic log below
                // guards against a missing page, response or result.
                var axeResults = crawledPage?.AxeResults;
                var liveHtml = crawledPage?.Data?.HtmlDocument?.HtmlDocument?.Document.Source.Text;
                logger.Information(
                    "Live re-crawl finished for {Url}: StatusCode={StatusCode} AxeStatus={AxeStatus} AxeResultsHasValue={AxeResultsHasValue} ViolationsIsNull={ViolationsIsNull} ViolationCount={ViolationCount} HtmlLength={HtmlLength}",
                    url, crawledPage?.HttpWebResponse?.StatusCode, crawledPage?.AxeStatus ?? AxeStatus.NotAttempted,
                    axeResults.HasValue, axeResults.HasValue && axeResults.Value.Violations == null,
                    axeResults?.Violations?.Count ?? 0, liveHtml?.Length ?? 0);

                // Engine is set before the status check, so it is reported on failed responses
                // too.
                model.Engine = websiteAuditorConfiguration.AxeSettings.Engine;
                // Results are kept only for a 200 response that carries an axe result; any other
                // outcome falls to the placeholder branch.
                if (crawledPage?.HttpWebResponse?.StatusCode == HttpStatusCode.OK && crawledPage.AxeResults.HasValue)
                {
                    model.AxeResult = crawledPage.AxeResults.Value;
                    // Null hints fall back to an empty collection before the result is linked to
                    // hint copy.
                    var hintCopy = new AccessibilityHintCopy(HintsClient.Hints ?? []);
                    hintCopy.LinkToHints(model.AxeResult);
                    // An empty or missing document leaves Html null rather than an empty string.
                    if (liveHtml is { Length: > 0 })
                    {
                        model.Html = liveHtml;
                    }
                }
                else
                {
                    model.AxeResult = new AxeResult();
                    // With a status code the placeholder names it, e.g. "NotFound" for 404, since
                    // the enum value is interpolated by name; with no response at all a fixed
                    // message is used.
                    if (crawledPage?.HttpWebResponse?.StatusCode != null)
                    {
                        model.Html =
                            $"<html><body>The server returned a {crawledPage!.HttpWebResponse.StatusCode} HTTP status code for the URL. </body></html>";
                    }
                    else
                    {
                        model.Html = "<html><body>The server failed to return a response for the URL.</body></html>";
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors during the page request return the model as filled so far, possibly with
                // only Engine set.
                logger.Error(ex, "Error fetching live AXE violations from {Url}", url);
                return model;
            }
            finally
            {
                // Runs on success and failure alike, closing the page requester and emptying the
                // URI cache; the requester may still be null if Initialize failed.
                chromePageRequester?.Close();
                uriCache?.Clear();
            }
        }
        catch (Exception ex)
        {
            // Catches failures during setup before the inner try, where the finally block above
            // does not run.
            logger.Error(ex, "Error fetching live AXE violations from {Url}", url);
            return model;
        }

        return model;
    }
}

/// <summary>
/// A new instance leaves AxeResult at default(AxeResult), whose lists are null, so TotalViolations
/// reads zero and callers must allow for null Violations.
/// </summary>
public sealed class AxeViewResults
{
    public AxeResult AxeResult { get; set; }

    public string Html { get; set; }

    public AccessibilityEngine Engine { get; set; }
}

public sealed class DomElement
{
    public string Id { get; set; }
    public string Impact { get; set; }
    public string Message { get; set; }
}
