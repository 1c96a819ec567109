/*
 * Each test builds a one-crawl audit database on disk and inserts its pages through
 * InsertUrlResourcesCommand in a committed transaction. It then opens a ProcessDatabaseSession
 * over that file and hands the session to XmlSitemapGenerator. Generator must be called before a
 * test touches the generator's Settings. Dispose releases the session before deleting the
 * temporary folder, because the database file lies inside that folder. One test expects an error
 * callback and an empty output folder when the only page is noindex. The other expects a weekly
 * change frequency worked out from the page's LastModified.
 */
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Core.XmlSitemaps.Generate;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Content;

/// <summary>
/// The XML sitemap export's generator (XmlSitemaps/Generate, as WebsiteAuditorExportsController
/// runs it) on a crawl database written by the crawler's InsertUrlResourcesCommand, when no page
/// can go in a sitemap (the export itself: ReportsHost/ReportsFromHostTests).
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class XmlSitemapGeneratorTests : IDisposable
{
    private const string Site = "https://a.test/";
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-sitemap-").FullName;
    /// <summary>
    /// Null until Generator runs. Dispose closes it before deleting the folder, because audit.db
    /// lies inside it.
    /// </summary>
    private ProcessDatabaseSession? _session;

    public XmlSitemapGeneratorTests()
    {
        TestServices.InitStaticProvider();
    }

    public void Dispose()
    {
        _session?.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private XmlSitemapGenerator Generator(params (string Path, int Depth, IndexableStatus Status, ContentType Type, string? LastModified)[] pages)
    {
        var path = Path.Combine(_directory, "audit.db");
        // Pooling is off, so closing the insert connection releases the file before the session
        // opens it and before Dispose deletes it.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Creates the WebsiteAuditor schema in the fresh file before any rows are inserted.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = Site, DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings(), Started = new DateTime(2024, 1, 11) };

        // Every page is an internal, successfully crawled 200 response found by the crawler. Only
        // depth, indexability, content type and LastModified vary per test. The hash is the full
        // URL string's GetHashCode.
        var urls = pages.Select(p => new UrlResource(Site + p.Path)
        {
            WebsiteAuditCrawlId = 1, UrlHash = (Site + p.Path).GetHashCode(), UrlType = UrlType.Internal, HttpStatus = 200, CrawlStatus = CrawlStatus.Success,
            Depth = p.Depth, ContentType = p.Type, CrawlSource = CrawlSource.Crawler, IndexableStatus = p.Status, LastModified = p.LastModified,
        }).ToList();
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None) { ThrowOnUrlResourceInsertFailure = true }.Execute(connection, transaction);
            transaction.Commit();
        }

        _session = new ProcessDatabaseSession(path, Logger.None);
        return new XmlSitemapGenerator(Logger.None, crawl, _session);
    }

    [Fact]
    public void No_indexable_page_reports_the_error_and_writes_no_file()
    {
        var generator = Generator(("", 0, IndexableStatus.Noindex, ContentType.HTML, null));
        generator.Settings.SaveDirectoryPath = _directory;
        string? error = null;
        generator.Errored = e => error = e;

        // Generate returns the output folder, which the test reads back even when generation
        // failed.
        var folder = generator.Generate();

        Assert.Equal("No urls were found to generate a sitemap", error);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Change_frequency_from_last_modified_grows_with_the_age_before_the_crawl()
    {
        // Modified ten days before the crawl started (11 January 2024): weekly, not hourly.
        var generator = Generator(("", 0, IndexableStatus.Indexable, ContentType.HTML, "2024-01-01 00:00:00"));
        generator.Settings.SaveDirectoryPath = _directory;
        // Only crawler-found pages are taken, which matches the CrawlSource given to every
        // inserted row.
        generator.Settings.CrawlSources = [CrawlSource.Crawler];
        generator.Settings.IncludeChangeFrequencyTag = true;
        // With this setting, each page's frequency comes from its LastModified compared with
        // crawl.Started.
        generator.Settings.UrlChangeFrequencySetting = UrlChangeFrequencySetting.UseLastModifiedHeader;

        var folder = generator.Generate();

        Assert.Contains("<changefreq>weekly</changefreq>", File.ReadAllText(Path.Combine(folder, "sitemap_pages.xml")));
    }
}
