using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Core;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Analysis;
using Dalrotix.Core.Http;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Tests.Start;
using Dalrotix.WebsiteAuditor.Licensing;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.ReportsHost;

/// <summary>
/// The running program with one project and two crawls of it, made as the UI makes them
/// (CreateWebsiteAudit, then Start twice). The crawler stays behind the licence check, so each
/// crawl's rows are written into the database the program created for it with the crawler's own
/// InsertUrlResourcesCommand, the crawl is marked finished with UpdateWebsiteAuditCrawlStatusCommand,
/// and the steps that end a crawl run on the program's databases: the hint statistics
/// (HintStatisticsClient.Generate) and the project's history snapshot. The second crawl has the
/// structured-data audit on, which adds that group's columns to its URL reports and exports.
/// </summary>
public sealed class TwoCrawlsHost : IAsyncLifetime
{
    public const string Site = "http://127.0.0.1:18080/";

    public DesktopHost Host { get; private set; } = null!;
    public long ProjectId { get; private set; }
    public long FirstCrawlId { get; private set; }
    public long SecondCrawlId { get; private set; }

    // First crawl: home, /a, a 404 and a 301; second crawl: home, /a and /new (the 404 and 301 gone).
    public static readonly (string Path, int Status, string? Title)[] FirstPages =
        [("", 200, "Home"), ("a", 200, "Page A"), ("missing", 404, null), ("old", 301, null)];

    public static readonly (string Path, int Status, string? Title)[] SecondPages =
        [("", 200, "Home"), ("a", 200, "Page A"), ("new", 200, "New page")];

    public async Task InitializeAsync()
    {
        // The database commands and the statistics step read the program's logger and config from its
        // static provider; the hint indexes are set up by the audit scheduler when the program starts.
        TestServices.InitStaticProvider();
        HintIndexManager.Initialize(Logger.None);

        Host = await DesktopHost.StartAsync();
        (await Host.SignInAsync()).EnsureSuccessStatusCode();

        var project = await PostJsonAsync("WebsiteAuditor/CreateWebsiteAudit", new { name = "Reports site", url = Site, settings = new { } });
        ProjectId = project.GetProperty("id").GetInt64();

        FirstCrawlId = await StartCrawlAsync(FirstPages, new { });
        SecondCrawlId = await StartCrawlAsync(SecondPages, new { doSchema = true });
    }

    private async Task<long> StartCrawlAsync((string Path, int Status, string? Title)[] pages, object settings)
    {
        var started = await PostJsonAsync("WebsiteAuditor/Start", new { id = ProjectId, name = "Reports site", url = Site, settings });
        var crawlJson = started.GetProperty("websiteAuditCrawl");
        var crawl = new WebsiteAuditCrawl
        {
            Id = crawlJson.GetProperty("id").GetInt64(),
            WebsiteAuditId = ProjectId,
            Url = Site,
            Settings = new WebsiteAuditCrawlSettings(),
        };
        var databasePath = crawlJson.GetProperty("databasePath").GetString()!;

        var home = Site.GetHashCode();
        var urls = pages.Select(p => new UrlResource
        {
            WebsiteAuditCrawlId = crawl.Id,
            Url = Site + p.Path,
            UrlHash = (Site + p.Path).GetHashCode(),
            UrlType = UrlType.Internal,
            HttpStatus = p.Status,
            Title = p.Title,
            CrawlStatus = p.Status switch { 200 => CrawlStatus.Success, 404 => CrawlStatus.NotFound, _ => CrawlStatus.Redirect },
            Protocol = "http",
            Depth = p.Path == "" ? 0 : 1,
            IsRoot = p.Path == "",
            ContentType = ContentType.HTML,
            CrawlSource = CrawlSource.Crawler,
            IndexableStatus = p.Status switch { 200 => IndexableStatus.Indexable, 404 => IndexableStatus.NotFound, _ => IndexableStatus.Redirects },
            Links = p.Path == ""
                ? pages.Where(o => o.Path != "").Select(o => new Link
                {
                    Href = Site + o.Path, HrefHash = (Site + o.Path).GetHashCode(), ReferringUrl = Site, ParentUrlHash = home,
                    AnchorText = "Go to " + o.Path, IsInternal = true, Insert = true,
                }).ToList<Link>()
                : new List<Link>(),
        }).ToList();

        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString()))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None).Execute(connection, transaction);
            transaction.Commit();
        }

        crawl.Status = WebsiteAuditorStatus.Finished;
        crawl.CompletionPercentage = 100;
        crawl.NumberOfAuditedUrls = pages.Length;
        crawl.Started = DateTime.Now.AddMinutes(-1);
        crawl.Finished = DateTime.Now;
        var mainDatabase = Path.Combine(Host.DataHome.FullName, "Dalrotix", "Dalrotix.sb");
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = mainDatabase, Pooling = false }.ToString()))
        {
            connection.Open();
            new UpdateWebsiteAuditCrawlStatusCommand(crawl).Execute(connection, null);
        }

        using var main = new MainDatabaseSession(Logger.None, Path.GetDirectoryName(mainDatabase)!, new DesktopConnectionStringBuilder(Logger.None));
        var finished = main.Query(new GetWebsiteAuditCrawlByIdQuery(crawl.Id))!;
        finished.DeserializeAll();
        var process = ProcessDatabaseSession.CreateOrGet(finished, Logger.None);
        HintStatisticsClient.Generate(Logger.None, main, process, new WebsiteAuditorConfiguration(), finished, (_, _, _, _) => { }, _ => { }, CancellationToken.None);
        var project = main.Query(new GetWebsiteAuditQuery(ProjectId));
        project.DeserializeAll();
        HistoricalDataFetcher.AddHistoricalData(main, process, project, finished);

        return crawl.Id;
    }

    public async Task<JsonElement> PostJsonAsync(string path, object body)
    {
        var response = await Host.Http.PostAsJsonAsync(path, body);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    public async Task<JsonElement> GetJsonAsync(string path)
    {
        var response = await Host.Http.GetAsync(path);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}
