/*
 * Runs the hint statistics code against real SQLite files in a temporary folder made for each
 * test. The first test builds a project and crawl through WebsiteAuditManager, writes four pages
 * into the crawl's database and runs HintStatisticsClient.Generate. Two tests feed hand-set counts
 * to BuildCoverages and check the percentages it derives. The last runs the Links query directly
 * on a migrated audit database. The first test fills the shared StaticServiceProvider before it
 * creates the manager, the sessions or calls Generate, because those read the logger, config and
 * settings from it.
 */
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Queries;
using Dalrotix.Core.Http;
using Dalrotix.Core.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Desktop.Core.Crawler;
using Dalrotix.Desktop.Core.IO;
using Dalrotix.Desktop.Core.Licensing;
using Dalrotix.Desktop.Core.Logging;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Configuration;
using Dalrotix.License.Abstractions.Newsletter;
using Dalrotix.Stubs.LicenseServer;
using Dalrotix.WebsiteAuditor.Abstractions.Crawler;
using Dalrotix.Json;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;
using Dalrotix.WebsiteAuditor.Licensing;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalrotix.Tests.Hints;

/// <summary>
/// The hints stage after a crawl, as BuildAuditStatisticProcess runs it (HintStatisticsClient.Generate):
/// a project and its crawl made by WebsiteAuditManager, the crawl's pages written into its migrated
/// database with the crawler's InsertUrlResourcesCommand. The hint definitions (Dalrotix.Core.Hints.Json.*)
/// are not in the first commit, so only the statistics the query counts in SQL (depth, link statuses)
/// can be checked; they must reach the returned, the audit-database and the main-database copies.
/// </summary>
[Collection(nameof(HintStatisticsFromCrawlTests))]
public sealed class HintStatisticsFromCrawlTests : IDisposable
{
    /// <summary>
    /// Base URL of the project and of every page and link written below: each page URL is this plus
    /// a relative path, and the path "" is the home page itself.
    /// </summary>
    private const string Site = "http://127.0.0.1:18081/";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh folder and never
    /// sees the main or audit databases of another test.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-hints-").FullName;

    /// <summary>
    /// Pooled SQLite connections can keep the database files open and make the recursive delete
    /// fail, so the pools are cleared first. An IOException from the delete is swallowed so that
    /// cleanup never fails a test.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    /// <summary>
    /// The expected numbers follow from the four pages below. Home, at depth 0, links once to a 200
    /// page, a 404 page and a 301 page, all at depth 1. So the greatest depth is 1, and the unique
    /// success, redirect, not-found and broken link counts are each 1.
    /// </summary>
    [Fact]
    public async Task Generate_counts_the_crawls_redirect_and_not_found_links_and_stores_them_with_the_crawl()
    {
        // The program's static provider as the start fills it (as AuditCrawlBehindTheCheckTests does).
        await using var licensing = await LicenseServerStandIn.StartAsync();
        // The main database is created and migrated with the "Main" scripts before the settings
        // helper or any session opens it.
        var mainDatabase = MainDatabaseSession.DatabaseFilePath(_directory);
        DatabaseMigrator.Updates($"Data Source={mainDatabase};Pooling=False", ["Main"], typeof(DatabaseMigrator).Assembly);
        var logger = new BaseLokiLogger(new LokiLoggerBuilderOptions { Application = "tests" });
        // The data and temp folders point into the test's folder, so any files the program writes
        // through these directories stay inside it.
        var directories = new DesktopDirectories(logger) { DataDirectory = _directory, TempDirectory = Path.Combine(_directory, "Temp") };
        var connectionStrings = new DesktopConnectionStringBuilder(logger);
        // Settings are read from and saved to the main database just migrated, through a
        // read-write connection string.
        var settings = new SettingsHelper(connectionStrings.ReadWrite(mainDatabase), logger);
        var licenseClient = new DesktopLicenseClient(new LicenseCheckerOptions { BaseUri = licensing.BaseAddress, Logger = logger });
        // Init must come before WebsiteAuditManager, the sessions and Generate, because they take
        // their logger, config and settings from StaticServiceProvider.Common.
        StaticServiceProvider.Init(new ServiceCollection()
            .AddSingleton<ILokiLogger>(logger)
            .AddSingleton<IAuditLokiLogger>(DesktopAuditLogger.CreateLogger(logger))
            .AddSingleton<ICrawlerLimitsClient>(new DesktopCrawlerLimitsClient(logger))
            .AddSingleton<ILicenseClient>(licenseClient)
            .AddSingleton<ILicenseClientContext>(new DesktopLicenseClientContext(logger, licenseClient)
            {
                GetLicenseSettings = () => settings.Settings, SaveLicenseSettings = saved => settings.Save((Settings)saved),
            })
            .AddSingleton<IDataDirectories>(directories)
            .AddSingleton<IConnectionStringBuilder>(connectionStrings)
            .AddSingleton(new DalrotixConfig { ApplicationType = ApplicationType.Desktop, DataDirectories = directories })
            .AddSingleton(settings)
            .BuildServiceProvider());
        // Points the stored audit data directory at the test's folder before any project is
        // created.
        var stored = settings.Settings;
        stored.AuditDataDirectory = _directory;
        settings.Save(stored);
        // The main-database session lives until the end of the test and is used both to read the
        // crawl row and to check the stored statistics.
        using var session = new MainDatabaseSession(logger, _directory, connectionStrings);

        // Creating the project and then starting an audit for it yields a crawl. Its row is read
        // back from the main database, so crawl carries the stored Id and settings that the
        // inserts below refer to.
        var manager = new WebsiteAuditManager(StaticServiceProvider.Common.Logger, StaticServiceProvider.Common.DalrotixConfig);
        var created = manager.CreateAuditForNewProject(new WebsiteAudit { Name = "hints", Url = Site, Settings = new(), PreAuditResults = new() });
        Assert.True(created.IsSuccess, created.ErrorMessage);
        var started = manager.CreateAuditForExistingProject(created.WebsiteAudit);
        Assert.True(started.IsSuccess, started.ErrorMessage);
        var crawl = session.Query(new GetWebsiteAuditCrawlByIdQuery(started.WebsiteAuditCrawl!.Id))!;

        // Home links to a 200 page without a title (TitleMissing is counted only through the hint definitions), a 404 and a 301.
        (string Path, int Status, CrawlStatus CrawlStatus, string? Title)[] pages =
            [("", 200, CrawlStatus.Success, "Home"), ("a", 200, CrawlStatus.Success, null), ("missing", 404, CrawlStatus.NotFound, null), ("old", 301, CrawlStatus.Redirect, null)];
        // Each tuple becomes one internal HTML UrlResource. The path "" is the root, at depth 0;
        // the other three pages sit at depth 1. Only the root carries links, one to each other
        // page and each referring from Site, so three internal links are written.
        var urls = pages.Select(p => new UrlResource
        {
            WebsiteAuditCrawlId = crawl.Id, Url = Site + p.Path, UrlHash = (Site + p.Path).GetHashCode(), UrlType = UrlType.Internal,
            HttpStatus = p.Status, CrawlStatus = p.CrawlStatus, Title = p.Title, Protocol = "http", Depth = p.Path == "" ? 0 : 1, IsRoot = p.Path == "",
            ContentType = ContentType.HTML, CrawlSource = CrawlSource.Crawler,
            Links = p.Path != "" ? new List<Link>() : pages.Where(o => o.Path != "").Select(o => new Link
            {
                Href = Site + o.Path, HrefHash = (Site + o.Path).GetHashCode(), ReferringUrl = Site, ParentUrlHash = Site.GetHashCode(),
                AnchorText = o.Path, IsInternal = true, Insert = true,
            }).ToList<Link>(),
        }).ToList();
        // CreateOrGet opens the crawl's own audit database. Execute hands a connection and
        // transaction to the crawler's insert command, so the pages are written through the
        // crawler's own insert command.
        var process = ProcessDatabaseSession.CreateOrGet(crawl, StaticServiceProvider.Common.Logger);
        process.Execute((connection, transaction) => new InsertUrlResourcesCommand(crawl, urls, null, Serilog.Core.Logger.None).Execute(connection, transaction));

        // Generate runs with the default auditor configuration and two progress callbacks that do
        // nothing. It returns the statistics, and the checks below show it also stores them in
        // both databases.
        var statistics = HintStatisticsClient.Generate(StaticServiceProvider.Common.Logger, session, process, new WebsiteAuditorConfiguration(), crawl,
            (_, _, _, _) => { }, _ => { }, CancellationToken.None);

        Assert.Equal(1, statistics.Depth);
        Assert.Equal((1L, 1L, 1L, 1L), (statistics.InternalUniqueSuccessLinks, statistics.InternalUniqueRedirectLinks, statistics.InternalUniqueNotFoundLinks, statistics.InternalUniqueBrokenLinks));
        // The audit database keeps the serialized statistics in row Id 1 of HintStatisticsData.
        // The main database keeps them in the crawl's SerializedHintStatistics column. Both are
        // deserialized back into HintStatistics here.
        var inAudit = process.Query((connection, transaction) => connection.ExecuteScalar<string>("SELECT SerializedHintStatistics FROM HintStatisticsData WHERE Id = 1", transaction: transaction))!.Deserialize<HintStatistics>();
        var inMain = session.Query(new GetWebsiteAuditCrawlByIdQuery(crawl.Id))!.SerializedHintStatistics.Deserialize<HintStatistics>();
        foreach (var copy in new[] { inAudit, inMain })
        {
            Assert.Equal((1L, 1L, 1), (copy.InternalUniqueRedirectLinks, copy.InternalUniqueNotFoundLinks, copy.Depth));
        }
    }

    /// <summary>
    /// Coverage is a percentage. The 4 not-indexable session-id URLs out of 10 give 40, and the 5
    /// URLs without tablet organic visits out of 10 give 50. InternalUrls and InternalHtmlUrls are
    /// both 10, and the indexable session-id count of 1 plays no part in either expected value.
    /// </summary>
    [Fact]
    public void BuildCoverages_takes_the_not_indexable_session_id_urls_and_the_urls_without_tablet_visits()
    {
        var statistics = new HintStatistics
        {
            InternalUrls = 10, InternalHtmlUrls = 10, UrlsWithNoTabletOrganicVisits = 5,
            InternalQueryStringContainsSessionIdParametersIndexable = 1, InternalQueryStringContainsSessionIdParametersNotIndexable = 4,
        };

        HintStatisticsClient.BuildCoverages(statistics);

        Assert.Equal((40m, 50m), (statistics.InternalQueryStringContainsSessionIdParametersNotIndexableCoverage, statistics.UrlsWithNoTabletOrganicVisitsCoverage));
    }

    /// <summary>
    /// With InternalUrls at 10 and IndexableHtmlUrls at 2, dividing 6 by 10 gives 60, while
    /// dividing 6 by 2 would give 300. The expected 60 therefore pins the divisor to all internal
    /// URLs.
    /// </summary>
    [Fact]
    public void BuildCoverages_shares_not_indexable_paginated_urls_over_all_internal_urls()
    {
        var statistics = new HintStatistics { InternalUrls = 10, IndexableHtmlUrls = 2, InternalQueryStringContainsPaginatedParametersNotIndexable = 6 };

        HintStatisticsClient.BuildCoverages(statistics);

        Assert.Equal(60m, statistics.InternalQueryStringContainsPaginatedParametersNotIndexableCoverage);
    }

    /// <summary>
    /// Runs one step of HintStatisticsQuery on its own, against a freshly migrated audit database
    /// file whose Link rows are inserted by hand, with no crawl run at all.
    /// </summary>
    [Fact]
    public void Links_leaves_the_unique_nofollow_links_out_of_the_unique_followed_links()
    {
        var path = Path.Combine(_directory, "audit.db");
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Migrating with the "WebsiteAuditor" scripts creates the Link table that the insert below
        // fills.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        // The crawl exists only in memory, and its empty HintStatistics is the object that Links
        // fills in.
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = Site, Settings = new WebsiteAuditCrawlSettings(), HintStatistics = new HintStatistics() };
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        // Two internal links crawled fine, one of them nofollow.
        connection.Execute("INSERT INTO Link (Href, HrefHash, HtmlNodeUrlTextHash, IsInternal, CrawlStatus, IsNofollow) VALUES ('a', 1, 1, 1, 1, 0), ('b', 2, 2, 1, 1, 1)");

        // Links reads the Link table through the open connection it is given and writes its counts
        // into crawl.HintStatistics.
        new HintStatisticsQuery(crawl, new WebsiteAuditorConfiguration(), Serilog.Core.Logger.None, false, CancellationToken.None, _ => { }).Links(connection);

        // Both rows are unique internal links, so the unique count is 2. Row 'b' has IsNofollow =
        // 1, so only 'a' counts as followed.
        Assert.Equal((2L, 1L), (crawl.HintStatistics.UniqueInternalLinks, crawl.HintStatistics.UniqueInternalFollowedLinks));
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections, because
/// the first test fills the shared StaticServiceProvider.
/// </summary>
[CollectionDefinition(nameof(HintStatisticsFromCrawlTests), DisableParallelization = true)]
public sealed class HintStatisticsFromCrawlTestsCollection;
