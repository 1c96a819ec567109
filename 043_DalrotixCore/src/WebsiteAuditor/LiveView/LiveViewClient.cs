/*
 * Fetches one URL in Chrome for a live preview and packs the outcome into LiveViewResults. The
 * auditor configuration is loaded from the license client, tuned for a single-threaded capture,
 * and initialised again with the viewed URL before the UriCache and ChromePageRequester are built
 * from it. A 200 response yields screenshots, headers, encoded HTML, and script and console
 * counts. Every other outcome, including a configuration failure or an exception, yields
 * placeholder HTML instead of throwing. The requester is closed and the cache cleared on every
 * exit.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Web;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Html;
using Dalrotix.Core.Logging;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions.Text;
using Dalrotix.Json;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;

namespace Dalrotix.Core.WebsiteAuditor.LiveView
{
	public static class LiveViewClient
	{
		private static readonly ILogger Logger = LoggerInstance.LokiLogger.ForContext(typeof(LiveViewClient));

		/// <summary>
		/// HtmlDocument is set on every path through the try, so callers can read both HTML fields
		/// without a null check.
		/// </summary>
		public static LiveViewResults GetLiveView(WebsiteAuditCrawl websiteAuditCrawl, string url)
		{
			LiveViewResults liveViewResults = new LiveViewResults();
			// Declared before the try so the finally block can release them; they stay null if
			// their creation is never reached.
			ChromePageRequester? chromePageRequester = null;
			UriCache? uriCache = null;
			try
			{
				Uri uri = UriHelper.TryCreate(url);
				WebContentExtractor webContentExtractor = new WebContentExtractor(LoggerInstance.LokiLogger, true);

				// Sixty seconds (60 × 1000 ms); the source is disposed when the try block is left.
				using var cancellationTokenSource = new CancellationTokenSource(60 * 1000);

				ExternalHostDecisionMaker externalHostDecisionMaker = new(null);
				externalHostDecisionMaker.Load(null);

				// build out the main config
				var context = StaticServiceProvider.Common.LicenseClientContext;
				var request = new LicensedConfigurationRequest(context.SubscriptionLicense)
				{
					Url = websiteAuditCrawl.Url!,
					Settings = JsonHelper.Serialize(websiteAuditCrawl.Settings),
					PreAudit = JsonHelper.Serialize(websiteAuditCrawl.PreAuditResults),

					VersionMajor = websiteAuditCrawl.VersionMajor,
					VersionMinor = websiteAuditCrawl.VersionMinor,
					VersionBuild = websiteAuditCrawl.VersionBuild,
				};
				IWebsiteAuditorConfiguration _config;
				try
				{
					
					// Init runs first with the crawl's URL, then the settings are overridden for a
					// one-page preview: one thread, shadow DOM off, desktop and mobile capture on,
					// and ScreenCapturePath null.
					_config = context.LicenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
					_config.Init(websiteAuditCrawl.Url!);
					_config.MaxConcurrentThreadCount = 1;
					_config.ChromeSettings.EnableShadowDom = false;
					_config.ChromeSettings.DoScreenCapture = true;
					_config.ChromeSettings.DoDesktopScreenCapture = true;
					_config.ChromeSettings.DoMobileScreenCapture = true;
					_config.ChromeSettings.ScreenCapturePath = null;
				}
				catch (Exception ex)
				{
					// On failure the method logs and returns early. HtmlDocument is still unset
					// here, so it is created, and each null or empty HTML field gets the
					// placeholder.
					Logger.Error(ex, "Failed to load website auditor configuration for crawl {WebsiteAuditCrawlId} and URL {Url}", websiteAuditCrawl.Id, url);

					liveViewResults.HtmlDocument ??= new HtmlDocument();

					if (liveViewResults.HtmlDocument.ResponseHtml.IsNullOrEmpty())
					{
						liveViewResults.HtmlDocument.ResponseHtml = "<html><body>No HTML was returned.</body></html>";
					}

					if (liveViewResults.HtmlDocument.RenderedHtml.IsNullOrEmpty())
					{
						liveViewResults.HtmlDocument.RenderedHtml = "<html><body>No HTML was returned.</body></html>";
					}

					return liveViewResults;
				}

				ThirdPartyTrackingDecisionMaker thirdPartyTrackingDecisionMaker = new ThirdPartyTrackingDecisionMaker(LoggerInstance.LokiLogger, _config, null);

				// This second Init uses the viewed URL instead of the crawl's. The UriCache
				// options below read _config.Uri, DomainUrl and Tld after it, while the tracking
				// decision maker above was built before it.
				_config.Init(url!);

				// Replaces both dictionaries on the caller's crawl object with empty ones, which
				// drops any scripts or style sheets parsed on it earlier.
				websiteAuditCrawl.ParsedScripts = new ConcurrentDictionary<long, ParsedScript>();
				websiteAuditCrawl.ParsedStyleSheets = new ConcurrentDictionary<long, ParsedStyleSheet>();

				SubdomainDecisionMaker subdomainDecisionMaker = new SubdomainDecisionMaker(LoggerInstance.LokiLogger, _config, null);
				uriCache = new UriCache(new UriCacheOptions
				{
					UrlRewriter = new UrlRewriter(_config),
					RootUri = _config.Uri.ToRootUri(),
					DomainUrl = _config.DomainUrl,
					DomainTld = _config.Tld,
					IncludeFragment = true,
					SubdomainDecisionMaker = subdomainDecisionMaker
				}, LoggerInstance.LokiLogger);

				UriEntry uriEntry = uriCache.TryParse(UriType.Link, uri, UriHelper.OriginalUrl(uri)).Item2;

				PageToCrawl pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
				pageToCrawl.Initialize(uriEntry);

				chromePageRequester = new ChromePageRequester(
					uriCache, _config, webContentExtractor, externalHostDecisionMaker, thirdPartyTrackingDecisionMaker, 
					cancellationTokenSource, LoggerInstance.Logger);
				CrawledPage crawledPage = chromePageRequester.MakeRequest(pageToCrawl, websiteAuditCrawl, LoggerInstance.LokiLogger, null, false);

				liveViewResults.ChromeScreenCaptures = crawledPage.ChromeScreenCaptures;

				// Headers are copied only when a response exists. RequestHeaders is replaced by
				// the request's own dictionary, while response headers go key by key into the
				// constructor's ordinal dictionary.
				if (crawledPage.HttpWebResponse != null)
				{
					liveViewResults.RequestHeaders = crawledPage.HttpWebRequest.Headers;
					foreach (string key in crawledPage.HttpWebResponse.Headers.Keys)
					{
						liveViewResults.ResponseHeaders.Add(key, crawledPage.HttpWebResponse.Headers.Get(key));
					}
				}

				// Only 200 OK yields real HTML; redirects and errors take the else branch. Each
				// source has its internal attributes stripped and is then HTML-encoded. A missing
				// document gives null, and the checks below replace that with the placeholder.
				if (crawledPage?.HttpWebResponse?.StatusCode == HttpStatusCode.OK)
				{
					liveViewResults.HtmlDocument = new HtmlDocument();
					liveViewResults.HtmlDocument.RenderedHtml = HttpUtility.HtmlEncode(crawledPage.Data.HtmlDocument.RenderedDocument?.Document.Source.StripInternalAttributesAsString());
					liveViewResults.HtmlDocument.ResponseHtml = HttpUtility.HtmlEncode(crawledPage.Data.HtmlDocument.ResponseDocument?.Document.Source.StripInternalAttributesAsString());

					liveViewResults.JavaScriptErrorCount = crawledPage.JavaScriptErrorCount;
					liveViewResults.JavascriptErrors = crawledPage.JavascriptErrors;
					liveViewResults.ConsoleMessageCount = crawledPage.ConsoleMessageCount;
					liveViewResults.LogErrorMessages = crawledPage.LogErrorCount;
					liveViewResults.LogInfoMessages = crawledPage.LogInfoCount;
					liveViewResults.LogWarningMessages = crawledPage.LogWarningCount;

					if (liveViewResults.HtmlDocument != null && string.IsNullOrEmpty(liveViewResults.HtmlDocument.ResponseHtml))
					{
						liveViewResults.HtmlDocument.ResponseHtml = "<html><body>No HTML was returned.</body></html>";
					}

					if (liveViewResults.HtmlDocument != null && string.IsNullOrEmpty(liveViewResults.HtmlDocument.RenderedHtml))
					{
						liveViewResults.HtmlDocument.RenderedHtml = "<html><body>No HTML was returned.</body></html>";
					}
				}
				else
				{
					liveViewResults.HtmlDocument = new HtmlDocument();
					// A non-OK status appears by its enum name, so a 404 reads "returned a
					// NotFound HTTP status code". A null status means no response arrived.
					if (crawledPage != null && crawledPage.HttpWebResponse?.StatusCode != null)
					{
						liveViewResults.HtmlDocument.ResponseHtml = $"<html><body>The server returned a {crawledPage?.HttpWebResponse?.StatusCode} HTTP status code for the URL. </body></html>";
						liveViewResults.HtmlDocument.RenderedHtml = $"<html><body>The server returned a {crawledPage?.HttpWebResponse?.StatusCode} HTTP status code for the URL. </body></html>";
					}
					else
					{
						liveViewResults.HtmlDocument.ResponseHtml = "<html><body>The server failed to return a response for the URL. </body></html>";
						liveViewResults.HtmlDocument.RenderedHtml = "<html><body>The server failed to return a response for the URL.</body></html>";
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception from the steps above lands here, and its full ToString text goes
				// into both HTML fields.
				liveViewResults.HtmlDocument = new HtmlDocument();
				liveViewResults.HtmlDocument.ResponseHtml = $"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>";
				liveViewResults.HtmlDocument.RenderedHtml = $"<html><body><p>An error occurred whilst trying to fetch this URL's HTML.</p><p>{ex}</p></body></html>";
			}
			finally
			{
				// Runs on every exit, including the early return after a configuration failure,
				// where both objects are still null and the calls are skipped.
				chromePageRequester?.Close();
				uriCache?.Clear();
			}

			return liveViewResults;
		}
	}
}
