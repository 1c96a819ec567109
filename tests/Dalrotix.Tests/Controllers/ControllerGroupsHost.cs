/*
 * Starts the desktop program once for the test class, signs in, and creates a project and a crawl
 * through the same HTTP actions the UI posts. It then fills that crawl's database with three
 * pages, their links and the home page's Search Console rows, and runs the anchor-text and
 * template aggregation over the committed data. Finally it marks the crawl finished in the main
 * database. The order matters: the database path comes from the Start response, and aggregation
 * must see the inserted rows. Tests use ProjectId, CrawlId and the two JSON helpers, which fail
 * with the status and body on any unsuccessful response.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Commands;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Tests.Start;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;
using UriSource = Dalrotix.Core.Uris.UriSource;

namespace Dalrotix.Tests.Controllers;

/// <summary>
/// The running program signed in, with one project and one finished crawl made as the UI makes
/// them (CreateWebsiteAudit, Start). The crawler stays behind the licence check, so the crawl's
/// pages, links and Search Console rows are written into the crawl database the program created
/// with the crawler's own InsertUrlResourcesCommand and InsertGoogleSearchConsoleDataCommand, and
/// the anchor texts and HTML templates summed up by the statistics step's InsertAnchorTextCommand and
/// HtmlTemplateAggregateCommand.
/// </summary>
public sealed class ControllerGroupsHost : IAsyncLifetime
{
    public const string Site = "http://127.0.0.1:18081/";

    public DesktopHost Host { get; private set; } = null!;
    public long ProjectId { get; private set; }
    public long CrawlId { get; private set; }
    /// <summary>
    /// Hashes here are string.GetHashCode of the full URL. In .NET that value can change from one
    /// process run to the next, so rows and request parameters built from it only agree within this
    /// run.
    /// </summary>
    public static long HomeHash => Site.GetHashCode();

    // Home (template "Homepage") links to /about ("About us") and /blog ("Blog"); /about links to
    // /blog ("Blog"). /about and /blog share the template "Article".
    public static readonly (string Path, string Title, string[] LinksTo)[] Pages =
        [("", "Home", ["about", "blog"]), ("about", "About", ["blog"]), ("blog", "Blog", [])];

    // Search Console rows of the home page: (keyword, clicks, position).
    public static readonly (string Keyword, int Clicks, decimal Position)[] HomeKeywords =
        [("acme tools", 5, 3.5m), ("acme", 40, 1.2m), ("cheap tools", 1, 9m)];

    public async Task InitializeAsync()
    {
        TestServices.InitStaticProvider();

        Host = await DesktopHost.StartAsync();
        (await Host.SignInAsync()).EnsureSuccessStatusCode();

        // The project id comes from CreateWebsiteAudit. Start on that project returns the new
        // crawl, whose id and databasePath are used below.
        ProjectId = (await PostJsonAsync("WebsiteAuditor/CreateWebsiteAudit", new { name = "Groups site", url = Site, settings = new { } })).GetProperty("id").GetInt64();
        var started = (await PostJsonAsync("WebsiteAuditor/Start", new { id = ProjectId, name = "Groups site", url = Site, settings = new { } })).GetProperty("websiteAuditCrawl");
        // This crawl object is built here, not loaded. It carries only what the insert and
        // aggregate commands and the later status update read.
        var crawl = new WebsiteAuditCrawl { Id = started.GetProperty("id").GetInt64(), WebsiteAuditId = ProjectId, Url = Site, Settings = new WebsiteAuditCrawlSettings() };
        CrawlId = crawl.Id;

        // Home is the root at depth 0, with parent hash 0 and template 101 "Homepage". About and
        // blog are anchors found on home at depth 1, with template 202 "Article". This gives the
        // Article 2, Homepage 1 counts the template test expects. HtmlNodeUrlTextHash joins source
        // and target paths, which differ for each of the three links.
        var urls = Pages.Select(p => new UrlResource
        {
            WebsiteAuditCrawlId = crawl.Id,
            Url = Site + p.Path,
            UrlHash = (Site + p.Path).GetHashCode(),
            ParentUrlHash = p.Path == "" ? 0 : HomeHash,
            UrlType = UrlType.Internal,
            UrlSource = p.Path == "" ? UriSource.Root : UriSource.Anchor,
            FoundInCrawl = true,
            HttpStatus = 200,
            Title = p.Title,
            CrawlStatus = CrawlStatus.Success,
            Protocol = "http",
            Depth = p.Path == "" ? 0 : 1,
            IsRoot = p.Path == "",
            ContentType = ContentType.HTML,
            CrawlSource = CrawlSource.Crawler,
            IndexableStatus = IndexableStatus.Indexable,
            TemplateNumber = p.Path == "" ? 101 : 202,
            AutoTemplateName = p.Path == "" ? "Homepage" : "Article",
            Links = p.LinksTo.Select(to => new Link
            {
                Href = Site + to, HrefHash = (Site + to).GetHashCode(), ReferringUrl = Site + p.Path, ParentUrlHash = (Site + p.Path).GetHashCode(),
                AnchorText = to == "about" ? "About us" : "Blog", IsInternal = true, Insert = true, HtmlNodeUrlTextHash = (p.Path + "|" + to).GetHashCode(),
            }).ToList<Link>(),
        }).ToList();
        // Impressions are fixed at 100; only keyword, clicks and position differ between the rows.
        var keywords = HomeKeywords.Select(k => new GoogleSearchConsoleData
        {
            WebsiteAuditCrawlId = crawl.Id, UrlHash = HomeHash, Keyword = k.Keyword, Clicks = k.Clicks, Impressions = 100, Position = k.Position,
        }).ToList();

        var databasePath = started.GetProperty("databasePath").GetString()!;
        using (var connection = Open(databasePath))
        {
            using var transaction = connection.BeginTransaction();
            // Pages, links and keywords go in one transaction, which is committed before
            // aggregation reads them.
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None).Execute(connection, transaction);
            new InsertGoogleSearchConsoleDataCommand(keywords).Execute(connection, transaction);
            transaction.Commit();
        }

        // After the crawl the statistics step sums the links up by anchor text and the pages by HTML template.
        var session = new ProcessDatabaseSession(databasePath, Logger.None);
        // The progress callbacks do nothing, and the tokens never cancel.
        session.ExecuteCommand(new InsertAnchorTextCommand(crawl.Id, (_, _, _, _) => { }, CancellationToken.None));
        session.ExecuteCommand(new HtmlTemplateAggregateCommand(crawl, (_, _, _, _) => { }, CancellationToken.None));
        session.Dispose();

        crawl.Status = WebsiteAuditorStatus.Finished;
        crawl.CompletionPercentage = 100;
        crawl.NumberOfAuditedUrls = Pages.Length;
        crawl.Started = DateTime.Now.AddMinutes(-1);
        crawl.Finished = DateTime.Now;
        // The crawl's status lives in the program's main database under the data home, not in the
        // crawl database, so that file is opened separately.
        using (var connection = Open(Path.Combine(Host.DataHome.FullName, "Dalrotix", "Dalrotix.sb")))
        {
            new UpdateWebsiteAuditCrawlStatusCommand(crawl).Execute(connection, null);
        }
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling is off, so disposing a connection closes the file at once, leaving it free for
        // the running program.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    public async Task<JsonElement> PostJsonAsync(string path, object body)
    {
        var response = await Host.Http.PostAsJsonAsync(path, body);
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        // Clone detaches the returned element from the parsed document, so callers can keep it.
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
