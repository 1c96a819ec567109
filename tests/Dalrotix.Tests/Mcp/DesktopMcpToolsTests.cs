/*
 * Exercises the desktop MCP server from two sides. One side starts an in-process web app on a
 * loopback port, puts a bearer principal with the loopback scopes on every request, and connects
 * an MCP client through the relay's public host name; tool calls are refused there while resources
 * and prompts are still served. The other side calls the tool classes directly with validators and
 * services from the API core, against a temporary main database that the program's own commands
 * fill. WriteFinishedCrawl builds a three-page finished crawl with its own database and hint
 * statistics, and the later tests read hints, insights, history, Lost & Found and reports from it.
 */
using Dalrotix.Api.Abstractions.V1.Audits.Requests;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Abstractions.V1.History.Requests;
using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Core;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Hints;
using Dalrotix.Api.Core.History;
using Dalrotix.Api.Core.Insights;
using Dalrotix.Api.Core.LostAndFound;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Reports;
using Dalrotix.Api.Core.Urls;
using Dalrotix.Core;
using Dalrotix.Core.Api.Data;
using Dalrotix.Core.Api.Reports;
using Dalrotix.Core.Api.Reports.Providers;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Analysis;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Desktop.Core.Licensing;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.Stubs.LicenseServer;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.MCP.Desktop.Extensions;
using Dalrotix.MCP.Tools;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Text.RegularExpressions;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;
using Logger = Serilog.Core.Logger;

namespace Dalrotix.Tests.Mcp;

/// <summary>
/// The desktop MCP server past the relay (the running program never gets there without a licence, see
/// McpBridgeHostTests): a tool call on the relay's public host with the loopback bearer's scopes is refused
/// by the desktop licence gate; behind it, the tool classes answer from a main database holding a project
/// and an audit written through the program's own commands.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class DesktopMcpToolsTests : IDisposable
{
    // The scopes LoopbackBearerMinter asks for and DesktopMcpClientRegistrar grants.
    private static readonly string[] LoopbackScopes = ["audits:read", "projects:read", "audit-data:read", "schedules:read", "docs:read"];

    /// <summary>
    /// A fresh temporary folder per test instance holds the main database and any crawl folder
    /// written below.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-mcp-").FullName;
    private readonly MainDatabaseSession _session;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from an empty, freshly
    /// migrated main database.
    /// </summary>
    public DesktopMcpToolsTests()
    {
        TestServices.InitStaticProvider();

        // The main database schema is migrated before the session opens it; Pooling=False keeps
        // the migration's connection from staying open afterwards.
        DatabaseMigrator.Updates($"Data Source={MainDatabaseSession.DatabaseFilePath(_directory)};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);
        _session = new MainDatabaseSession(Logger.None, _directory, new DesktopConnectionStringBuilder(Logger.None));
    }

    /// <summary>
    /// Order matters: the session closes first, ClearAllPools then releases any pooled SQLite
    /// connections, and only then can the folder and its database files be deleted.
    /// </summary>
    public void Dispose()
    {
        _session.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    // The desktop MCP server answering on the relay's public host, each request carrying the loopback bearer's scopes.
    private async Task<WebApplication> StartOnTheRelayHostAsync()
    {
        // Builds a minimal host with just the MCP desktop server and API authentication, not the
        // whole program.
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system choose a free port; the address actually bound is read
        // back from app.Urls when connecting.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<Serilog.ILogger>(Logger.None);
        // The MCP tools read this test's main database through the same session the tests write
        // with.
        builder.Services.AddSingleton<IMainDatabaseSession>(_session);
        builder.Services.AddDalrotixMcpDesktop();
        builder.Services.AddDalrotixApiAuth(new ConfigurationBuilder().Build());
        var app = builder.Build();
        // Stands where AuthenticationMiddleware puts the caller once OpenIddict has validated the
        // loopback bearer: the machine client with the scopes it was granted.
        app.Use(async (context, next) =>
        {
            // Machine client principal with no user, a bearer credential, and the loopback scopes
            // expanded by AuthScopes.Expand.
            var principal = new AuthPrincipal("machine-1", null, AuthCredentialKind.Bearer, null, AuthScopes.Expand(LoopbackScopes));
            // The auth context goes in HttpContext.Items under the key the server reads, so the
            // MCP endpoints see an authenticated caller.
            context.Items[AuthContext.HttpContextItemKey] = context.RequestServices.GetRequiredService<IAuthContextFactory>().Create(principal);
            await next(context);
        });
        // The middleware above was registered before the endpoints are mapped, so it runs before
        // every MCP request.
        app.MapDalrotixMcpDesktop();
        await app.StartAsync();
        return app;
    }

    private static Task<McpClient> ConnectAsync(WebApplication app, HttpClient http)
    {
        // Setting Host on the client makes each MCP request look as if it came in on the relay's
        // public host, while the connection still goes to the loopback port.
        http.DefaultRequestHeaders.Host = "0123456789abcdef0123456789abcdef.mcp.dalrotix.com";
        // The MCP endpoint sits at /mcp under the address the host bound.
        return McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(app.Urls.First() + "/mcp") }, http));
    }

    [Fact]
    public async Task A_tool_call_on_the_relay_host_is_refused_by_the_desktop_licence_gate()
    {
        await using var app = await StartOnTheRelayHostAsync();
        using var http = new HttpClient();
        await using var client = await ConnectAsync(app, http);

        // Listing tools works without a licence; only calling one is gated.
        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        Assert.Contains("project_list", tools);
        Assert.Contains("project_audit_list", tools);
        Assert.Contains("audit_hint_list", tools);

        // The gate answers with an error result rather than an exception, so the client gets
        // IsError and a single text block.
        var refused = await client.CallToolAsync("project_list");
        Assert.True(refused.IsError);
        Assert.Equal("The Dalrotix licence for this device is not currently active.", refused.Content.OfType<TextContentBlock>().Single().Text);
    }

    // The reference documents are product knowledge, not account data: the licence gate guards tool
    // calls only, so they are listed and read on the same host; every one the report prompt names is among them.
    [Fact]
    public async Task The_reference_resources_are_served_past_the_licence_gate_and_the_report_prompt_names_them()
    {
        await using var app = await StartOnTheRelayHostAsync();
        using var http = new HttpClient();
        await using var client = await ConnectAsync(app, http);

        // Seven reference resources are expected; each must read back as exactly one text block
        // starting with a Markdown heading.
        var resources = (await client.ListResourcesAsync()).Select(r => r.Uri).ToList();
        Assert.Equal(7, resources.Count);
        foreach (var uri in resources)
        {
            var document = Assert.IsType<TextResourceContents>(Assert.Single((await client.ReadResourceAsync(uri)).Contents));
            Assert.StartsWith("# ", document.Text);
        }

        // For each of the four audiences the report prompt must name exactly two reference
        // documents, each one of the resources listed above.
        foreach (var audience in new[] { "executive", "developer", "content", "compliance" })
        {
            var prompt = await client.GetPromptAsync("audit_report", new Dictionary<string, object?> { ["project"] = "Example shop", ["audience"] = audience });
            var named = Regex.Matches(prompt.Messages.Select(m => m.Content).OfType<TextContentBlock>().Single().Text, "dalrotix://reference/[a-z-]+").Select(m => m.Value).ToList();
            Assert.Equal(2, named.Count);
            Assert.All(named, uri => Assert.Contains(uri, resources));
        }
    }

    [Fact]
    public void Behind_the_checks_the_tools_answer_from_the_project_and_audit_the_program_wrote()
    {
        // Written as queued with one crawl, so the project exists but its audit has not finished.
        var project = new WebsiteAudit { Name = "Example shop", Url = "https://shop.example.test/", LatestStatus = WebsiteAuditorStatus.Queued, NumberOfCrawls = 1 };
        _session.ExecuteCommand(new InsertWebsiteAuditCommand(project));
        // The crawl is inserted after the project so that it can carry the project's Id.
        var audit = new WebsiteAuditCrawl { WebsiteAuditId = project.Id, Url = project.Url, Status = WebsiteAuditorStatus.Queued };
        _session.ExecuteCommand(new InsertWebsiteAuditCrawlCommand(audit));

        using var provider = new ServiceCollection()
            .AddSingleton<Serilog.ILogger>(Logger.None)
            .AddSingleton<IMainDatabaseSession>(_session)
            .AddDalrotixApiCore()
            .BuildServiceProvider();
        // A scope is created because the validators and services are resolved from the service
        // provider within a scope.
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;
        // Local helper that resolves a required service from the scope.
        T Get<T>() where T : notnull => services.GetRequiredService<T>();

        // The search "shop" matches the one project written above; its listed Id is the project's
        // Uuid and the total count is 1.
        var projects = ProjectsTools.ListProjects(Logger.None, Get<IValidator<ListProjectsRequest>>(), Get<IProjectService>(), search: "shop");
        var listed = Assert.Single(projects.Data);
        Assert.Equal((project.Uuid, "Example shop", 1), (listed.Id, listed.Name, projects.Pagination.TotalItems));

        // The Uuid the project tool returned is the key for listing its audits, which yields the
        // one queued crawl.
        var audits = AuditsTools.ListAudits(Logger.None, Get<IValidator<ListAuditsRequest>>(), Get<IAuditService>(), listed.Id);
        Assert.Equal(audit.Uuid, Assert.Single(audits.Data).Id);

        // The tools' own refusals: an unknown project, an audit that has not finished, a page size out of range.
        var unknown = Assert.Throws<McpException>(() => AuditsTools.ListAudits(Logger.None, Get<IValidator<ListAuditsRequest>>(), Get<IAuditService>(), new string('0', 32)));
        // The unknown-project error points the caller to project_list.
        Assert.Contains("Call project_list to find valid projects", unknown.Message);
        // Hints are asked for on the queued audit, and the refusal names that audit's Uuid.
        var unfinished = Assert.Throws<McpException>(() => HintsTools.ListHints(Logger.None, Get<IValidator<ListHintsRequest>>(), Get<IHintService>(), audit.Uuid, "on_page"));
        Assert.Contains(audit.Uuid, unfinished.Message);
        Assert.Throws<McpException>(() => ProjectsTools.ListProjects(Logger.None, Get<IValidator<ListProjectsRequest>>(), Get<IProjectService>(), pageSize: 0));
    }

    /// <summary>
    /// Only a URL prefix for the pages written into the crawl database; no test fetches anything
    /// from it.
    /// </summary>
    private const string Site = "http://127.0.0.1:18082/";

    // A project and a finished crawl of it with the default checks and the front-end ones: the crawl's
    // database migrated as the program migrates it, its pages (home 200, /a 200 with a 900 ms time to first
    // byte, /missing 404) written with the crawler's InsertUrlResourcesCommand, the crawl marked finished
    // with UpdateWebsiteAuditCrawlStatusCommand and its hints counted by the statistics step after a crawl.
    private (WebsiteAudit Project, WebsiteAuditCrawl Crawl) WriteFinishedCrawl()
    {
        // Empty settings and pre-audit results are set before Serialize and the insert.
        var project = new WebsiteAudit { Name = "Finished site", Url = Site, Settings = new(), PreAuditResults = new() };
        project.Serialize();
        _session.ExecuteCommand(new InsertWebsiteAuditCommand(project));
        // The crawl's own database and data directory live in a subfolder of the test folder and
        // go with it in Dispose.
        var folder = Directory.CreateDirectory(Path.Combine(_directory, "crawl")).FullName;
        var crawl = new WebsiteAuditCrawl
        {
            WebsiteAuditId = project.Id, Url = Site, Status = WebsiteAuditorStatus.Queued, Settings = new WebsiteAuditCrawlSettings { DoFrontend = true },
            DatabasePath = Path.Combine(folder, "audit.db"), DataDirectoryPath = folder,
        };
        crawl.Serialize();
        _session.ExecuteCommand(new InsertWebsiteAuditCrawlCommand(crawl));

        // Pooling=False so no pooled connection keeps the crawl database open after the write
        // below.
        var connectionString = $"Data Source={crawl.DatabasePath};Pooling=False";
        // The crawl database gets the WebsiteAuditor schema the same way the program migrates it.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        // Each tuple is path, status and title. For example ("missing", 404, null) becomes depth
        // 1, not root, CrawlStatus.NotFound, IndexableStatus.NotFound and a 100 ms time to first
        // byte, while "a" is the only page at 900 ms.
        var urls = new[] { ("", 200, "Home"), ("a", 200, "Page A"), ("missing", 404, null) }.Select(p => new UrlResource
        {
            WebsiteAuditCrawlId = crawl.Id, Url = Site + p.Item1, UrlHash = (Site + p.Item1).GetHashCode(), UrlType = UrlType.Internal,
            HttpStatus = p.Item2, Title = p.Item3, CrawlStatus = p.Item2 == 200 ? CrawlStatus.Success : CrawlStatus.NotFound, Protocol = "http",
            Depth = p.Item1 == "" ? 0 : 1, IsRoot = p.Item1 == "", ContentType = ContentType.HTML, CrawlSource = CrawlSource.Crawler,
            IndexableStatus = p.Item2 == 200 ? IndexableStatus.Indexable : IndexableStatus.NotFound, TimeToFirstByte = p.Item1 == "a" ? 900 : 100,
        }).ToList();
        // The rows are written in one committed transaction, and the connection is disposed before
        // any later step opens the crawl database.
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None).Execute(connection, transaction);
            transaction.Commit();
        }

        // Marking the crawl finished is what lets the hint, insight and report tools accept it.
        crawl.Status = WebsiteAuditorStatus.Finished;
        crawl.CompletionPercentage = 100;
        crawl.NumberOfAuditedUrls = urls.Count;
        // Start and finish times one minute apart.
        crawl.Started = DateTime.Now.AddMinutes(-1);
        crawl.Finished = DateTime.Now;
        _session.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(crawl));
        // The hint indexes are set up by the audit scheduler when the program starts.
        HintIndexManager.Initialize(Logger.None);
        // Counts the hints from the pages just written, with no-op progress callbacks, and stores
        // the statistics on the crawl; later tests compare scores against them.
        crawl.HintStatistics = HintStatisticsClient.Generate(Logger.None, _session, ProcessDatabaseSession.CreateOrGet(crawl, Logger.None), new WebsiteAuditorConfiguration(), crawl, (_, _, _, _) => { }, _ => { }, CancellationToken.None);
        return (project, crawl);
    }

    /// <summary>
    /// Service provider with only the logger, this test's session and the API core, used by the
    /// tests on the finished crawl; each caller disposes it.
    /// </summary>
    private ServiceProvider ApiCore() => new ServiceCollection()
        .AddSingleton<Serilog.ILogger>(Logger.None)
        .AddSingleton<IMainDatabaseSession>(_session)
        .AddDalrotixApiCore()
        .BuildServiceProvider();

    [Fact]
    public void Url_get_returns_the_crawled_page_and_refuses_one_the_crawl_lacks()
    {
        var (_, crawl) = WriteFinishedCrawl();
        using var provider = ApiCore();
        using var scope = provider.CreateScope();
        var validator = scope.ServiceProvider.GetRequiredService<IValidator<GetUrlRequest>>();
        var urls = scope.ServiceProvider.GetRequiredService<IUrlService>();

        // Looked up by address, the missing page comes back with its 404 status.
        var page = UrlsTools.GetUrl(Logger.None, validator, urls, crawl.Uuid, url: Site + "missing").Data;
        Assert.Equal((Site + "missing", 404), (page["Url"], page["HttpStatus"]));
        // The hash of the bare site prefix is the home page's UrlHash, so the lookup by hash
        // returns the page titled Home.
        var byHash = UrlsTools.GetUrl(Logger.None, validator, urls, crawl.Uuid, urlHash: Site.GetHashCode().ToString()).Data;
        Assert.Equal("Home", byHash["Title"]);
        // An address the crawl never stored is refused rather than answered with an empty page.
        Assert.Throws<McpException>(() => UrlsTools.GetUrl(Logger.None, validator, urls, crawl.Uuid, url: Site + "never"));
    }

    // The slow page /a raises the Performance hint on the time to first byte; no other page does.
    [Fact]
    public void Hint_tools_on_a_finished_audit_list_the_hints_its_pages_raise()
    {
        var (_, crawl) = WriteFinishedCrawl();
        using var provider = ApiCore();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;

        var categories = HintsTools.ListHintCategories(Logger.None, services.GetRequiredService<IValidator<ListHintCategoriesRequest>>(), services.GetRequiredService<IHintService>(), crawl.Uuid).Data;
        Assert.Contains(categories, c => c.Category == "performance" && c.HintCount > 0);
        // pageSize 100 puts every performance hint on one page.
        var hints = HintsTools.ListHints(Logger.None, services.GetRequiredService<IValidator<ListHintsRequest>>(), services.GetRequiredService<IHintService>(), crawl.Uuid, "performance", pageSize: 100);
        var slow = Assert.Single(hints.Data, h => h.UrlFilterId == "slow_server_response_time");
        // The slow-response hint affects only page a, is rated high, and as the first page has no
        // previous one.
        Assert.Equal((1, "high", false), (slow.AffectedUrlsCount, slow.Severity, hints.HasPrevious));
    }

    [Fact]
    public void Insight_tools_on_a_finished_audit_list_the_insight_categories_its_checks_show()
    {
        var (_, crawl) = WriteFinishedCrawl();
        using var provider = ApiCore();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;

        var categories = InsightsTools.ListInsightCategories(Logger.None, services.GetRequiredService<IValidator<ListInsightCategoriesRequest>>(), services.GetRequiredService<IInsightService>(), crawl.Uuid).Data;
        // The front-end checks on this crawl give a performance insight category.
        Assert.Contains(categories, c => c.Category == "performance");
        // Page Speed insights belong to crawls before version 5 and resource insights to a resource analysis this crawl did not run.
        Assert.DoesNotContain(categories, c => c.Category is "page_speed" or "resources");
    }

    // After a crawl the program generates its hint statistics and writes the history snapshot from them;
    // the snapshot's crawled-URL count is the CrawledUrls hint (crawl-report.json).
    [Fact]
    public void History_list_returns_the_snapshot_of_a_finished_crawl_with_its_scores()
    {
        var (project, crawl) = WriteFinishedCrawl();
        // Writes the history snapshot from the crawl's hint statistics, as the program does after
        // a crawl.
        HistoricalDataFetcher.AddHistoricalData(_session, ProcessDatabaseSession.CreateOrGet(crawl, Logger.None), project, crawl);
        using var provider = ApiCore();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;

        var history = HistoryTools.ListHistory(Logger.None, services.GetRequiredService<IValidator<ListHistoryRequest>>(), services.GetRequiredService<IHistoryService>(), project.Uuid);
        var snapshot = Assert.Single(history.Data);
        // Three crawled URLs, the three pages written, and the performance score from the
        // generated statistics.
        Assert.Equal((crawl.Uuid, 3, crawl.HintStatistics.PerformanceScore), ((string)snapshot["audit_id"]!, (int)snapshot["crawled_urls"]!, (int)snapshot["scores"]!["performance_score"]!));
        // The 900 ms page keeps the performance score below 100, so the equality above is not met
        // by a default full score.
        Assert.True(crawl.HintStatistics.PerformanceScore < 100);
    }

    // Lost & Found compares against the previous audit's lost-and-found.db; a first audit has none.
    [Fact]
    public void Lost_and_found_on_a_first_audit_says_there_is_nothing_to_compare()
    {
        var (_, crawl) = WriteFinishedCrawl();
        using var provider = ApiCore();
        using var scope = provider.CreateScope();
        var services = scope.ServiceProvider;

        var result = LostAndFoundTools.ListLostAndFoundHints(Logger.None, services.GetRequiredService<IValidator<ListLostAndFoundHintsRequest>>(), services.GetRequiredService<ILostAndFoundService>(), crawl.Uuid);
        // No previous audit, no previous id and zero items.
        Assert.Equal((false, null, 0), (result.HasPreviousAudit, result.PreviousAuditId, result.Pagination.TotalItems));
    }

    // The report list holds the reports whose settings the crawl ran with; a report answers with its
    // score and the hints its pages raise. An unknown slug and a report the crawl's settings leave out are
    // refused as not found.
    [Fact]
    public async Task Report_list_and_get_answer_the_reports_of_the_finished_audit()
    {
        var (_, crawl) = WriteFinishedCrawl();
        // The licence server started here answers the sync below.
        await using var licensing = await LicenseServerStandIn.StartAsync();
        // Licence settings are held in memory; the two delegates read and replace that local
        // variable.
        ILicenseSettings settings = new Dalrotix.Configuration.Settings();
        var licence = new DesktopLicenseClientContext(new QuietLokiLogger(), new DesktopLicenseClient(new LicenseCheckerOptions { BaseUri = licensing.BaseAddress, Logger = Logger.None }))
        {
            GetLicenseSettings = () => settings, SaveLicenseSettings = saved => settings = saved,
        };
        // As the program's start does; the stand-in grants no licence, and no manifest asks for one.
        licence.SyncAndSaveSubscriptionLicense();
        var services = new ServiceCollection()
            .AddSingleton<Serilog.ILogger>(Logger.None)
            .AddScoped<IMainDatabaseSession>(_ => _session)
            .AddSingleton<ILicenseClientContext>(licence)
            .AddDalrotixApiCore()
            .AddReportJsonBuilder()
            .AddSingleton(new ReportJsonFileStore(_ => crawl.DataDirectoryPath))
            .AddSingleton<ISampleUrlsProvider, HintUrlSampleUrlsProvider>();
        await using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        var reports = scope.ServiceProvider.GetRequiredService<IReportService>();

        var listed = ReportsTools.ListReports(Logger.None, scope.ServiceProvider.GetRequiredService<IValidator<ListReportsRequest>>(), reports, crawl.Uuid).Data;
        // Assert.Equal compares the sequence in order, so the report list must come back in
        // exactly this order.
        Assert.Equal(["DuplicateContent", "Frontend", "Indexability", "InternalUrls", "Links", "MobileFriendly", "OnPage", "PageSpeed", "Performance", "Redirects", "Seo", "Site", "Template"], listed.Select(r => r.Slug));

        var validator = scope.ServiceProvider.GetRequiredService<IValidator<GetReportRequest>>();
        // default passes an empty cancellation token.
        var performance = (await ReportsTools.GetReport(Logger.None, validator, reports, crawl.Uuid, "Performance", default)).Data;
        Assert.Equal(("Performance", crawl.HintStatistics.PerformanceScore), (performance.Title, performance.Score));
        var slow = Assert.Single(performance.Hints, h => h.Id == "SlowServerResponseTime");
        // The slow-response hint counts one URL, and its only sample is page a.
        Assert.Equal((1, Site + "a"), (slow.Count, Assert.Single(slow.SampleUrls)));

        // "overview" is not a report slug and "Security" is missing from the list above; both are
        // refused with the slug in the message.
        foreach (var slug in new[] { "overview", "Security" })
        {
            var refused = await Assert.ThrowsAsync<McpException>(() => ReportsTools.GetReport(Logger.None, validator, reports, crawl.Uuid, slug, default));
            Assert.Contains(slug, refused.Message);
        }
    }
}
