using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.Api.Core.Urls;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Hints;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.Tests.Chrome;
using Dalrotix.Tests.Start;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.AuditJob;

/// <summary>
/// A whole crawl of the loopback site behind the licence checks (<see cref="CrawlBehindTheLicence"/>), read back
/// through the project's own queries: the public API's URL query, the sitemap, robots.txt and link-average queries.
/// </summary>
[Collection(SingleInstanceCollection.Name)]
public sealed class FullCrawlTests
{
    private static Action<WebsiteAuditCrawlSettings> SitemapAndResources(LoopbackSite site) => settings =>
    {
        settings.CrawlSitemaps = settings.DoSitemapAnalysis = true;
        settings.XmlSitemapList = site.Url + "sitemap.xml";
        settings.DoSaveDisallowedUrls = settings.DoResourceAnalysis = true;
    };

    [Fact]
    public async Task TheHtmlCrawlerCrawlsTheSiteAndItsSitemapIntoTheCrawlDatabase()
    {
        await using var site = await LoopbackSite.StartAsync();
        await using var run = await CrawlBehindTheLicence.RunAsync(site.Url, CrawlerType.Bot, settings: SitemapAndResources(site));

        Assert.Equal(WebsiteAuditorStatus.Finished, run.Crawl.Status);
        Assert.DoesNotContain(run.Logger.Events, e => e.Exception?.ToString().Contains("SqliteException") == true);
        // The site sees the crawl's user agent with the Chrome version filled in from the stored user agents.
        var userAgent = UserAgentFixer.FixUserAgent(run.Crawl.Settings.UserAgentString)!;
        Assert.DoesNotContain("W.X.Y.Z", userAgent);
        Assert.All(site.UserAgents, request => Assert.Equal(userAgent, request.UserAgent));

        // As the URL explorer shows them: path, status, crawl status, incoming/outgoing internal links, in a sitemap, title.
        var urls = new UrlService(run.Session, run.Logger).Query(new QueryUrlsRequest(run.Crawl.Uuid, PageSize: 100,
            Columns: ["Url", "HttpStatus", "CrawlStatus", "InternalInlinkCount", "OutgoingInternalLinkCount", "FoundInSitemap", "Title", "MetaDescription", "Header1"]))
            .Rows.ToDictionary(row => ((string)row["Url"])[site.Url.Length..]);
        Assert.Equal(
        [
            " 200 Success 4/5 Yes Home page of the loopback site",
            "about 200 Success 1/3 Yes About the loopback site and the people who run it",
            "blog 200 Success 2/2 Yes The blog of the loopback site, with all of its posts",
            "blog/first-post 200 Success 1/2 Yes The first post on the blog of the loopback site",
            "contact 200 Success 2/1 Yes How to contact the people behind the loopback site",
            "logo.png 200 Success 0/0 No --",
            "missing 404 Not Found 1/0 No --",
            "old 301 Redirect 1/0 No --",
            "private/x Not Set Disallowed 1/0 No --",
            "product 200 Success 1/1 No --",
            "sitemap-only 200 Success 0/0 Yes A page of the loopback site that only its sitemap names",
        ], urls.OrderBy(url => url.Key, StringComparer.Ordinal).Select(url =>
            $"{url.Key} {url.Value["HttpStatus"]} {url.Value["CrawlStatus"]} {url.Value["InternalInlinkCount"]}/{url.Value["OutgoingInternalLinkCount"]} {url.Value["FoundInSitemap"]} {url.Value["Title"]}"));
        Assert.Equal(("Who runs the loopback site, why it exists and how it is put together, told in a few plain sentences for anyone who wants to know.", "About the loopback site"), (urls["about"]["MetaDescription"], urls["about"]["Header1"]));
        Assert.Equal(("--", "The first blog post"), (urls["blog/first-post"]["MetaDescription"], urls["blog/first-post"]["Header1"]));

        var database = run.Database;
        var sitemap = Assert.Single(database.Query(new FetchSuccessfulXmlSitemapsQuery()));
        Assert.Equal((site.Url + "sitemap.xml", 6, 0), (sitemap.SitemapUrl, sitemap.UrlCount, sitemap.Broken));
        Assert.Contains("Disallow: /private/", Assert.Single(database.Query(new FetchRobotsTxtQuery(run.Crawl.Id))).Text);
        var home = database.Query(new InternalLinkAverages2Query()).First();
        Assert.Equal((0, 4m, 4m), (home.Depth, home.Median, home.UpperQuartile));

        // The statistics step counts the internal URLs through the hint definitions, so the problem finder sees the
        // start URL crawled and finds no Fatal problem.
        Assert.Equal(10, run.Crawl.HintStatistics!.InternalUrls);
        Assert.NotEqual(WebsiteAuditError.Fatal, run.Crawl.ErrorType);
    }

    [Fact]
    public async Task ACrawlOnTheFrontierSchedulerIsSavedAsTheProjectsLatestCrawl()
    {
        // The crawl as WebsiteAuditManager.Create makes it with the append-only-frontier-scheduler flag on; the
        // statistics step clears the scheduler before OnComplete tells it Finished and saves the crawl.
        await using var site = await LoopbackSite.StartAsync();
        await using var run = await CrawlBehindTheLicence.RunAsync(site.Url, CrawlerType.Bot, cacheType: PageSchedulerCacheType.FrontierSqlite);

        Assert.Equal((WebsiteAuditorStatus.Finished, PageSchedulerCacheType.FrontierSqlite), (run.Crawl.Status, run.Crawl.CacheType));
        var project = run.Session.Query(new GetWebsiteAuditQuery(run.Crawl.WebsiteAuditId));
        Assert.Equal(run.Crawl.Id, project.LatestWebsiteAuditCrawlId);
        Assert.NotNull(project.LastCrawled);
        Assert.DoesNotContain(run.Logger.Events, e => e.Level >= LogEventLevel.Error);
    }

    [ChromiumFact]
    public async Task TheChromeCrawlerCrawlsTheSiteAndItsResourcesWithTheCrawlsUserAgent()
    {
        await using var site = await LoopbackSite.StartAsync();
        await using var run = await CrawlBehindTheLicence.RunAsync(site.Url, CrawlerType.Browser, settings: SitemapAndResources(site));

        Assert.Equal(WebsiteAuditorStatus.Finished, run.Crawl.Status);
        var userAgent = UserAgentFixer.FixUserAgent(run.Crawl.Settings.UserAgentString);
        Assert.Contains(site.UserAgents, request => request is { Path: "/", FetchMode: "navigate" });
        Assert.All(site.UserAgents, request => Assert.Equal(userAgent, request.UserAgent));

        // The pages as Chrome loaded them, and the image it loaded with them, recorded beside the pages.
        var urls = new UrlService(run.Session, run.Logger).Query(new QueryUrlsRequest(run.Crawl.Uuid, PageSize: 100,
            Columns: ["Url", "HttpStatus", "CrawlStatus", "Title"])).Rows;
        Assert.Equal(
        [
            " 200 Success Home page of the loopback site",
            "about 200 Success About the loopback site and the people who run it",
            "blog 200 Success The blog of the loopback site, with all of its posts",
            "blog/first-post 200 Success The first post on the blog of the loopback site",
            "contact 200 Success How to contact the people behind the loopback site",
            "logo.png 200 Success --",
            "missing 404 Not Found --",
            "old 301 Redirect --",
            "private/x Not Set Disallowed --",
            "product 200 Success --",
            "sitemap-only 200 Success A page of the loopback site that only its sitemap names",
        ], urls.Select(url => $"{((string)url["Url"])[site.Url.Length..]} {url["HttpStatus"]} {url["CrawlStatus"]} {url["Title"]}")
            .Order(StringComparer.Ordinal));

        // The pages' h1 is in the HTML the site serves, so none is reported as added by rendering.
        Assert.All(new[] { "", "about", "blog", "blog/first-post", "contact", "product", "sitemap-only" }, path => Assert.DoesNotContain("UrlsWithH1OnlyInRenderedHtml",
            UrlHintsQuery.BuildHints(run.Crawl, run.Database.Query(new GetUrlResourceByPathQuery(site.Url + path)), run.Database).SectionHints.SelectMany(section => section.Hints).Select(hint => hint.Id)));
    }
}
