using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Tests.Start;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dalrotix.Tests.AuditJob;

/// <summary>
/// Two crawls of one project of the <see cref="LoopbackSite"/> behind the licence checks (<see cref="CrawlBehindTheLicence"/>),
/// with its sitemap and the social report: the first of the site with its faults, the second of the <see cref="LoopbackSite.Revised"/> site.
/// Then the desktop program runs over the data folder the crawls were stored in, signed in, to answer for them.
/// </summary>
public sealed class TwoCrawlsOfTheLoopbackSite : IAsyncLifetime
{
    public LoopbackSite Site { get; private set; } = null!;

    public CrawlBehindTheLicence Run { get; private set; } = null!;

    public WebsiteAuditCrawl First { get; private set; } = null!;

    public WebsiteAuditCrawl Second { get; private set; } = null!;

    public DesktopHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Site = await LoopbackSite.StartAsync();
        Run = await CrawlBehindTheLicence.RunAsync(Site.Url, CrawlerType.Bot, settings: settings =>
        {
            settings.CrawlSitemaps = settings.DoSitemapAnalysis = true;
            settings.XmlSitemapList = Site.Url + "sitemap.xml";
            settings.DoSaveDisallowedUrls = true;
        }, socialReport: true);
        First = Run.Crawl;
        Site.Revised = true;
        await Run.CrawlAsync();
        Second = Run.Crawl;

        // The crawl databases are closed here before the program opens them.
        ProcessDatabaseSessionCache.DisposeAll();
        SqliteConnection.ClearAllPools();
        Host = await DesktopHost.StartAsync(environment: new Dictionary<string, string?> { ["XDG_DATA_HOME"] = Run.DataHome, ["HOME"] = Run.DataHome });
        (await Host.SignInAsync()).EnsureSuccessStatusCode();
    }

    // Each part is disposed only if it was made before a failed InitializeAsync ended.
    public async Task DisposeAsync()
    {
        if (Host is not null) await Host.DisposeAsync();
        if (Run is not null) await Run.DisposeAsync();
        if (Site is not null) await Site.DisposeAsync();
    }
}
