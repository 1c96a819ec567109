using System.Collections.Concurrent;
using System.Net;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Content;
using Dalrotix.Core.Hints;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.Tests.AuditJob;
using Dalrotix.Tests.Start;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Dalrotix.Tests.Chrome;

/// <summary>
/// A Chrome crawl behind the licence checks (<see cref="CrawlBehindTheLicence"/>) with the accessibility, front-end,
/// code-coverage and screenshot audits on, read back as the URL view reads it: the page's triggered hints and its
/// screenshots.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class ChromeCrawlTests
{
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

    [ChromiumFact]
    public async Task A_chrome_crawl_raises_the_accessibility_and_front_end_hints_keeps_screenshots_blocks_a_tracker_and_sends_the_crawl_user_agent()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0));
        await using var site = builder.Build();
        var requests = new ConcurrentQueue<(string Path, string UserAgent)>();
        site.Use((context, next) =>
        {
            requests.Enqueue((context.Request.Path, context.Request.Headers.UserAgent.ToString()));
            return next(context);
        });
        foreach (var (path, (contentType, body)) in Pages)
        {
            site.MapGet(path, () => Results.Content(body, contentType));
        }

        await site.StartAsync();
        var url = site.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";

        await using var run = await CrawlBehindTheLicence.RunAsync(url, CrawlerType.Browser, settings: settings =>
        {
            settings.DoAccessibility = settings.DoFrontend = settings.DoCodeCoverageAnalysis = true;
            settings.DoScreenShots = settings.DoDesktopScreenShot = settings.DoMobileScreenShot = true;
            settings.ScreenShotSavePath = Path.GetTempPath();
            settings.ResourceBlocking = new ResourceBlockingSettings { CustomBlockedUrlPatterns = ["*/tracker.js*"] };
        });

        Assert.Equal(WebsiteAuditorStatus.Finished, run.Crawl.Status);
        // The statistics step and the exports a front-end crawl builds (the performance export among them) logged no error.
        Assert.DoesNotContain(run.Logger.Events, e => e.Level >= Serilog.Events.LogEventLevel.Error);
        Assert.Contains(requests, request => request.Path == "/unused.js");
        Assert.DoesNotContain(requests, request => request.Path == "/tracker.js");
        Assert.All(requests, request => Assert.Equal(UserAgentFixer.FixUserAgent(run.Crawl.Settings.UserAgentString), request.UserAgent));

        // axe's violations as AxeResultsParser maps them: by the hint definitions' ids, and by its own older names.
        var home = run.Database.Query(new GetRootUrlResourceQuery());
        Assert.True(home.ListItem);
        var hints = UrlHintsQuery.BuildHints(run.Crawl, home, run.Database).SectionHints.SelectMany(section => section.Hints).Select(hint => hint.Id);
        Assert.Subset(hints.ToHashSet(), new HashSet<string>
        {
            "AccessibilityImageAlt", "AccessibilityLabel", "HasJavaScriptErrors", "HasConsoleMessages", "UnusedJavaScript"
        });
        // The home page's time to first byte is its document's, not the whole Chrome load's: loopback answers at once.
        Assert.InRange(home.TimeToFirstByte!.Value, 0, 300);
        Assert.Empty(hints.Intersect(["SlowServerResponseTime", "InitialServerResponseTimeWasShort"]));
        // The rendering columns a Chrome crawl stores: the title and meta description as served, one image in the DOM.
        Assert.Equal<(RenderedStatus?, RenderedStatus?, int?)>((RenderedStatus.NoChange, RenderedStatus.NoChange, 1), (home.TitleRenderStatus, home.MetaDescriptionRenderedStatus, home.ImageCount));
        var screenshots = run.Database.Query(new GetUrlScreenCapturesQuery(home.UrlHash));
        Assert.StartsWith("/9j/", screenshots.Base64DesktopScreenCapture);
        Assert.StartsWith("/9j/", screenshots.Base64MobileScreenCapture);
    }
}
