/*
 * Builds a SQLite crawl database in a temporary directory, fills it with
 * InsertUrlResourcesCommand, and runs XmlSitemapGenerator over it to check the XML files it
 * writes. Generator first brings the schema up to date, then inserts the given pages as successful
 * internal results, then opens a ProcessDatabaseSession. That session is kept in _session so that
 * Dispose can close it before the directory goes. Each test sets Settings and an Errored callback,
 * calls Generate, and reads the files back with Entries and Value.
 */
using System.Xml.Linq;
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
/// runs it) on a crawl database written by the crawler's InsertUrlResourcesCommand.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class XmlSitemapGeneratorTests : IDisposable
{
    private const string Site = "https://a.test/";
    /// <summary>
    /// Each instance gets its own temporary subdirectory. xUnit makes a new instance for each test,
    /// so every test writes its own audit.db.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-sitemap-").FullName;
    /// <summary>
    /// Stays null until Generator runs, so Dispose must allow for a test that never built one.
    /// </summary>
    private ProcessDatabaseSession? _session;

    public XmlSitemapGeneratorTests()
    {
        TestServices.InitStaticProvider();
    }

    public void Dispose()
    {
        // The session is closed before the directory is deleted, so the database file is no longer
        // held open when Directory.Delete removes it.
        _session?.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private XmlSitemapGenerator Generator(params (string Path, int Depth, IndexableStatus Status, ContentType Type, string? LastModified)[] pages)
    {
        var path = Path.Combine(_directory, "audit.db");
        // With pooling off, disposing the writing connection really closes the file before the
        // session below opens it.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Brings the empty file up to the WebsiteAuditor schema before anything is written to it.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = Site, DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings() };

        // A path of "" gives the site root. string.GetHashCode is randomized per process in .NET,
        // so these hashes only hold within one run.
        var urls = pages.Select(p => new UrlResource(Site + p.Path)
        {
            WebsiteAuditCrawlId = 1, UrlHash = (Site + p.Path).GetHashCode(), UrlType = UrlType.Internal, HttpStatus = 200, CrawlStatus = CrawlStatus.Success,
            Depth = p.Depth, ContentType = p.Type, CrawlSource = CrawlSource.Crawler, IndexableStatus = p.Status, LastModified = p.LastModified,
        }).ToList();
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // All rows go in under one transaction and are committed together, so the generator
            // sees either every page or none.
            new InsertUrlResourcesCommand(crawl, urls, null, Logger.None) { ThrowOnUrlResourceInsertFailure = true }.Execute(connection, transaction);
            transaction.Commit();
        }

        _session = new ProcessDatabaseSession(path, Logger.None);
        return new XmlSitemapGenerator(Logger.None, crawl, _session);
    }

    /// <summary>
    /// Returns the root's child elements, such as each url entry of a urlset or each sitemap entry
    /// of an index. Root! assumes the file has a root.
    /// </summary>
    private static XElement[] Entries(string file) =>
        XDocument.Load(file).Root!.Elements().ToArray();

    /// <summary>
    /// Matches on LocalName so that the sitemap namespace on the elements does not have to be
    /// spelled out.
    /// </summary>
    private static string Value(XElement entry, string name) => entry.Elements().Single(e => e.Name.LocalName == name).Value;

    [Fact]
    public void Indexable_pages_are_split_by_the_url_limit_with_depth_priorities_downloads_apart_and_an_index()
    {
        // Five pages: three indexable HTML pages, one noindexed page and one indexable PDF, which
        // is expected in the downloads sitemap.
        var generator = Generator(
            ("", 0, IndexableStatus.Indexable, ContentType.HTML, null),
            ("a", 1, IndexableStatus.Indexable, ContentType.HTML, "2026-03-04 10:00:00"),
            ("hidden", 1, IndexableStatus.Noindex, ContentType.HTML, null),
            ("b c", 2, IndexableStatus.Indexable, ContentType.HTML, null),
            ("guide.pdf", 1, IndexableStatus.Indexable, ContentType.PDF, null));
        generator.Settings.SaveDirectoryPath = _directory;
        // With three indexable HTML pages and a limit of 2, the pages split into sitemap_pages.xml
        // (home, a) and sitemap_pages_1.xml (b c).
        generator.Settings.MaxUrlsPerSitemap = 2;
        generator.Settings.IncludeDownloadsSitemap = true;
        generator.Settings.IncludePriorityTag = true;
        generator.Settings.IncludeLastModifiedTag = true;
        // Used for the two pages whose LastModified is null, and written as 2026-01-02.
        generator.Settings.DefaultLastModifiedDate = new DateTime(2026, 1, 2);
        string? error = null;
        // Captures the reported message, so that null afterwards means Generate reported nothing.
        generator.Errored = e => error = e;

        var folder = generator.Generate();

        Assert.Null(error);
        Assert.Equal(Path.Combine(_directory, "sitemap"), folder);
        Assert.Equal(["sitemap_pages.xml", "sitemap_pages_1.xml", "sitemap_downloads.xml"], generator.Sitemaps);

        // Pages in id order, two a file; the noindexed page is left out. Priority follows depth;
        // lastmod is the page's Last-Modified header where it had one, else the default date.
        var pages = Entries(Path.Combine(folder, "sitemap_pages.xml")).Concat(Entries(Path.Combine(folder, "sitemap_pages_1.xml")))
            .Select(e => (Value(e, "loc"), Value(e, "priority"), Value(e, "lastmod")));
        // Depths 0, 1 and 2 map to priorities 1.0, 0.9 and 0.8. The space in "b c" is escaped as
        // %20. Only the date part of "2026-03-04 10:00:00" appears.
        Assert.Equal([(Site, "1.0", "2026-01-02"), (Site + "a", "0.9", "2026-03-04"), (Site + "b%20c", "0.8", "2026-01-02")], pages);
        Assert.Equal([Site + "guide.pdf"], Entries(Path.Combine(folder, "sitemap_downloads.xml")).Select(e => Value(e, "loc")));

        var index = Entries(Path.Combine(folder, "sitemap_index.xml")).Select(e => Value(e, "loc"));
        // The index lists each generated sitemap as Site plus its file name, in the order of
        // Sitemaps. The index itself is not part of that list.
        Assert.Equal(generator.Sitemaps.Select(s => Site + s), index);
    }

    [Fact]
    public void No_indexable_page_reports_the_error_and_writes_no_file()
    {
        // The only page is noindexed, so there is nothing to put in a sitemap.
        var generator = Generator(("", 0, IndexableStatus.Noindex, ContentType.HTML, null));
        generator.Settings.SaveDirectoryPath = _directory;
        string? error = null;
        generator.Errored = e => error = e;

        var folder = generator.Generate();

        Assert.Equal("No urls were found to generate a sitemap", error);
        // Directory.GetFiles throws if the folder is missing, so this also requires Generate to
        // have created the folder while leaving it empty.
        Assert.Empty(Directory.GetFiles(folder));
    }
}
