using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Data;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Tests.Start;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Chrome;

/// <summary>
/// A page fetched through ChromePageRequester as the crawlers use it, with the accessibility,
/// front-end and code-coverage audits on: what the page load captured reaches the crawled page.
/// ChromeProcessPoolFactory reads the program's static provider, so the class runs in the
/// single-instance collection.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class ChromePageRequesterTests : IDisposable
{
    private const string UserAgent = "DalrotixTestCrawler/1.0";

    private static readonly Dictionary<string, (string ContentType, string Body)> Pages = new()
    {
        ["/"] = ("text/html; charset=utf-8", """
            <!doctype html><html lang="en"><head><title>Shop</title>
            <script src="/used.js"></script><script src="/unused.js"></script><script src="/tracker.js"></script></head>
            <body><main><h1>Shop</h1><img src="/logo.png" width="20" height="20">
            <form><input type="text" name="q"></form><li>stray</li>
            <script>console.error('console boom'); used();</script><script>throw new Error('uncaught boom');</script>
            </main></body></html>
            """),
        ["/used.js"] = ("application/javascript", "function used() { return 1; }"),
        ["/unused.js"] = ("application/javascript",
            "function neverCalled() { var total = 0; for (var i = 0; i < 10; i++) { total += i; } return total; }\n" +
            "function alsoNeverCalled() { return 'never called, so all of this text is unused'.split(' '); }"),
        ["/tracker.js"] = ("application/javascript", "window.tracked = true;"),
    };

    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-chrome-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    [ChromiumFact]
    public void A_page_load_reports_accessibility_console_errors_unused_script_and_screenshots_blocks_a_tracker_and_sends_the_crawl_user_agent()
    {
        using var site = new LoopbackSite();
        StartStaticProvider();
        var root = new Uri(site.Url);
        var config = new WebsiteAuditorConfiguration
        {
            DoAccessibilityAudit = true,
            DoFrontEndAudit = true,
            DoCodeCoverageAudit = true,
            ResourceAnalysis = true,
            MaxConcurrentThreadCount = 1,
            UserAgentString = UserAgent,
            ResourceBlocking = new ResourceBlockingSettings { CustomBlockedUrlPatterns = ["*/tracker.js*"] },
            AxeSettings = new AxeSettings { Standard = AxeTag.wcag2aa },
            ChromeSettings = new ChromeSettings { DoScreenCapture = true, DoDesktopScreenCapture = true, DoMobileScreenCapture = true },
        };
        config.Init(site.Url);
        var uriCache = new UriCache(new UriCacheOptions { RootUri = root, DomainUrl = site.Url, IncludeFragment = true });
        var crawl = new WebsiteAuditCrawl
        {
            ParsedScripts = new ConcurrentDictionary<long, ParsedScript>(),
            ParsedStyleSheets = new ConcurrentDictionary<long, ParsedStyleSheet>()
        };
        var requester = new ChromePageRequester(uriCache, config, new CancellationTokenSource(), new ExternalHostDecisionMaker(root),
            new ThirdPartyTrackingDecisionMaker(Logger.None, config), Logger.None);
        try
        {
            var (_, entry) = uriCache.TryParse(UriType.Link, root, root.AbsoluteUri);
            var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
            pageToCrawl.Initialize(entry);
            // As the URL spot check asks (no performance load, which would block the tracking
            // categories alone, BlockedUrlPatternsForWebVitals).
            var page = requester.MakeRequest(pageToCrawl, crawl, Logger.None, config.AcceptLanguage);

            Assert.Null(page.Exception);
            Assert.Equal(HttpStatusCode.OK, page.HttpWebResponse.StatusCode);
            Assert.Equal(UserAgent, site.UserAgentOf("/"));
            Assert.Null(site.UserAgentOf("/tracker.js"));
            Assert.StartsWith("/9j/", page.ChromeScreenCaptures.Base64DesktopScreenCapture);
            Assert.StartsWith("/9j/", page.ChromeScreenCaptures.Base64MobileScreenCapture);

            Assert.Equal(1, page.JavaScriptErrorCount);
            Assert.Contains(page.JavascriptErrors, error => error.Contains("uncaught boom", StringComparison.Ordinal));
            // console.error, and the browser's own messages for the blocked tracker and the missing logo
            Assert.Equal(3, page.ConsoleMessageCount);
            Assert.InRange(page.WastedJsPercentage!.Value, 50, 99.9);

            Assert.Equal(AxeStatus.Succeeded, page.AxeStatus);
            var violations = page.AxeResults!.Value.Violations.Select(v => v.Id).ToList();
            Assert.Contains("image-alt", violations);
            Assert.Contains("label", violations);
            Assert.Contains("listitem", violations);
            var urlResource = new UrlResource();
            AxeResultsParser.SetUrlResourceViolationProperties(page.AxeResults.Value, urlResource, Logger.None);
            Assert.True(urlResource.ListItem);
        }
        finally
        {
            requester.Close();
        }
    }

    /// <summary>The settings and directories the Chrome process pool is started with, over a migrated main database.</summary>
    private void StartStaticProvider()
    {
        var mainDatabase = MainDatabaseSession.DatabaseFilePath(_directory);
        DatabaseMigrator.Updates($"Data Source={mainDatabase};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);
        var logger = new QuietLokiLogger();
        var directories = new DesktopDirectories(logger) { DataDirectory = _directory, TempDirectory = Path.Combine(_directory, "Temp") };
        var connectionStrings = new DesktopConnectionStringBuilder(Logger.None);
        StaticServiceProvider.Init(new ServiceCollection()
            .AddSingleton<ILokiLogger>(logger)
            .AddSingleton<IConnectionStringBuilder>(connectionStrings)
            .AddSingleton(new DalrotixConfig { DataDirectories = directories })
            .AddSingleton(new SettingsHelper(connectionStrings.ReadWrite(mainDatabase), logger))
            .BuildServiceProvider());
    }

    /// <summary>Serves <see cref="Pages"/> on 127.0.0.1 and keeps the user agent each path was requested with.</summary>
    private sealed class LoopbackSite : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, string> _userAgents = new();

        public LoopbackSite()
        {
            Url = TestServices.StartOnFreeLoopbackPort(_listener);
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    var path = context.Request.Url!.AbsolutePath;
                    _userAgents[path] = context.Request.UserAgent ?? "";
                    if (Pages.TryGetValue(path, out var page))
                    {
                        var body = Encoding.UTF8.GetBytes(page.Body);
                        context.Response.ContentType = page.ContentType;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }

                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public string? UserAgentOf(string path) => _userAgents.TryGetValue(path, out var userAgent) ? userAgent : null;

        public void Dispose() => _listener.Close();
    }
}
