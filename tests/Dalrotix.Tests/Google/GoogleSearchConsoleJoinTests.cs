/*
 * Sets up one crawl's database file with two crawled URLs in a single committed transaction. Both
 * URLs are flagged as found in Search Console, but only the second has a keyword row. The test
 * then runs the metrics command through a ProcessDatabaseSession and reads TotalClicks back,
 * checking that the URL with no rows stays null while the one after it still gets its clicks.
 */
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Uris;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dapper;
using Microsoft.Data.Sqlite;
using Serilog.Core;
using Xunit;

namespace Dalrotix.Tests.Google;

/// <summary>
/// Search Console rows joined to a crawl's URLs as the audit does it: the Search Console process
/// saves the rows and flags the crawled URLs found in them; the statistics step sums them onto those
/// URLs (UpdateGoogleSearchConsoleUrlMetricsCommand).
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class GoogleSearchConsoleJoinTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-gsc-").FullName;

    public GoogleSearchConsoleJoinTests()
    {
        TestServices.InitStaticProvider();
    }

    public void Dispose()
    {
        // Releases any file handle SQLite may still hold before the directory and its database
        // file are deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void A_found_url_without_rows_does_not_stop_the_later_urls_taking_their_metrics()
    {
        var path = Path.Combine(_directory, "audit.db");
        // With pooling off, each connection releases the file when it is disposed.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = "https://a.test/", DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings() };
        string[] urls = ["https://a.test/", "https://a.test/blog"];
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // The URLs, the Search Console row and the found flags share one transaction, and all
            // are keyed by the full-URL hash.
            new InsertUrlResourcesCommand(crawl, urls.Select(url => new UrlResource
            {
                WebsiteAuditCrawlId = 1, Url = url, UrlHash = StringHasher.Hash(url), UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(new Uri(url)),
                UrlType = UrlType.Internal, HttpStatus = 200, CrawlStatus = CrawlStatus.Success, Protocol = "https", ContentType = ContentType.HTML,
            }).ToList(), null, Logger.None).Execute(connection, transaction);
            // Only the second page has rows; both were found in Search Console.
            new InsertGoogleSearchConsoleDataCommand([new GoogleSearchConsoleData { WebsiteAuditCrawlId = 1, UrlHash = StringHasher.Hash(urls[1]), Keyword = "blog", Clicks = 3, Impressions = 40, Position = 2 }])
                .Execute(connection, transaction);
            // Flags both URLs, including the first, which has no Search Console row to sum.
            new Dalrotix.Core.Google.GoogleSearchConsole.Commands.UpdateFoundInGoogleSearchConsoleCommand(urls.Select(StringHasher.Hash).ToList()).Execute(connection, transaction);
            transaction.Commit();
        }

        var session = new ProcessDatabaseSession(path, Logger.None);
        try
        {
            // Runs after the commit, on the session's own connection, with the crawl and a
            // progress callback that does nothing.
            session.ExecuteCommand(new UpdateGoogleSearchConsoleUrlMetricsCommand(crawl, (_, _, _, _) => { }, CancellationToken.None));
        }
        finally
        {
            session.Dispose();
        }

        using var read = new SqliteConnection(connectionString);
        // Ordered by Id, so the first row is the first URL inserted.
        var clicks = read.Query<(string Url, long? Clicks)>("SELECT Url, TotalClicks FROM UrlResource ORDER BY Id").ToList();
        // The first URL stays null rather than 0 or another URL's total; the second takes the 3
        // clicks of its single row.
        Assert.Equal([(urls[0], (long?)null), (urls[1], 3L)], clicks);
    }
}
