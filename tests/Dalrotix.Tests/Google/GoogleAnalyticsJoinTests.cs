/*
 * Builds a real WebsiteAuditor database file in a temporary directory for each test and inserts
 * crawled URL rows in a committed transaction. It then runs the Google Analytics commands through
 * a ProcessDatabaseSession and reads UrlResource back on a fresh connection. Both sides compute
 * their hashes the same way, StringHasher.Hash of the full URL and UriHelper.WithoutProtocolHash
 * of the Uri, so the rows line up. Pooling is off and pools are cleared on dispose, so no
 * connection still holds a file when the directory is deleted.
 */
using Dalrotix.Common.Hashing;
using Dalrotix.Common.Uris;
using Dalrotix.Core;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Google.GoogleAnalytics.Commands;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Dalrotix.Tests.Google;

/// <summary>
/// The GA4 rows joined to a crawl's URLs as the audit does it behind its licence step: the Google Analytics
/// process saves each page of rows (InsertGaUrlDataCommand) and flags the crawled URLs found in them
/// (UpdateFoundInGoogleAnalyticsCommand); the statistics step copies the metrics onto those URLs
/// (UpdateGA4UrlMetricsCommand), matched without the protocol.
/// </summary>
[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public sealed class GoogleAnalyticsJoinTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's database file sits in its own
    /// directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("dalrotix-ga-").FullName;

    public GoogleAnalyticsJoinTests()
    {
        // Sets up the static service provider before any command in this class runs.
        TestServices.InitStaticProvider();
    }

    public void Dispose()
    {
        // Releases any file handle SQLite may still hold; without this, deleting the database file
        // can fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void Crawled_urls_found_in_GA4_take_its_metrics_and_the_others_stay_empty()
    {
        var path = Path.Combine(_directory, "audit.db");
        // With pooling off, each connection releases the file when it is disposed.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        // Creates the WebsiteAuditor schema in the new file before any row is written.
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        // Only the fields the insert needs are set; crawl id 1 matches WebsiteAuditCrawlId on
        // every row below.
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = "https://a.test/", DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings() };
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            // Three crawled pages, each with both hashes; /contact has no GA4 row, so it is the
            // page that must stay empty.
            new InsertUrlResourcesCommand(crawl, new[] { "https://a.test/", "https://a.test/blog", "https://a.test/contact" }.Select(url => new UrlResource
            {
                WebsiteAuditCrawlId = 1, Url = url, UrlHash = StringHasher.Hash(url), UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(new Uri(url)),
                UrlType = UrlType.Internal, HttpStatus = 200, CrawlStatus = CrawlStatus.Success, Protocol = "https", ContentType = ContentType.HTML,
            }).ToList(), null, Logger.None).Execute(connection, transaction);
            // Committing before the session opens makes the URLs visible to the session's own
            // connection.
            transaction.Commit();
        }

        // One page of GA4 rows as GoogleAnalyticsPageCrawler hands it to the process: /gone was never crawled.
        var rows = new[] { ("https://a.test/", 90L, 40L, 25L), ("https://a.test/blog", 12L, 5L, 4L), ("https://a.test/gone", 7L, 3L, 3L) }
            .Select(r => new GaUrlData
            {
                WebsiteAuditCrawlId = 1, UrlHash = StringHasher.Hash(r.Item1), UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(new Uri(r.Item1)),
                Path = new Uri(r.Item1).AbsolutePath, ScreenPageViews = r.Item2, Sessions = r.Item3, ActiveUsers = r.Item4, Users = r.Item4,
            }).ToList();
        // The session opens its own connection to the file, and the finally block disposes it even
        // when a command throws.
        var session = new ProcessDatabaseSession(path, Logger.None);
        try
        {
            // Each GA4 row's tuple maps to views, sessions and active users in that order, and
            // Users takes the same value as ActiveUsers.
            session.ExecuteCommand(new InsertGaUrlDataCommand(rows));
            // Flags URLs by the full-URL hash of every saved row, including /gone, which matches
            // no crawled URL.
            session.ExecuteCommand(new UpdateFoundInGoogleAnalyticsCommand(rows.Select(r => r.UrlHash).ToList()));
            session.ExecuteCommand(new UpdateGA4UrlMetricsCommand(null, CancellationToken.None));
        }
        finally
        {
            session.Dispose();
        }

        using var read = new SqliteConnection(connectionString);
        var urls = read.Query<(string Url, bool Found, long? Views, long? Sessions, long? Users)>(
            "SELECT Url, FoundInGoogleAnalytics, ScreenPageViews, Sessions, Users FROM UrlResource ORDER BY Url").ToList();
        // Zero is folded to null before comparing, so /contact passes whether its columns hold
        // NULL or 0; / and /blog must take 90/40/25 and 12/5/4.
        Assert.Equal(
            [("https://a.test/", true, 90L, 40L, 25L), ("https://a.test/blog", true, 12L, 5L, 4L), ("https://a.test/contact", false, (long?)null, (long?)null, (long?)null)],
            urls.Select(u => (u.Url, u.Found, u.Views is 0 ? null : u.Views, u.Sessions is 0 ? null : u.Sessions, u.Users is 0 ? null : u.Users)));
    }

    [Fact]
    public void Crawled_url_found_in_universal_analytics_takes_its_site_speed()
    {
        var path = Path.Combine(_directory, "ua.db");
        var connectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        DatabaseMigrator.Updates(connectionString, ["WebsiteAuditor"], typeof(DatabaseMigrator).Assembly);
        var crawl = new WebsiteAuditCrawl { Id = 1, Url = "https://a.test/", DatabasePath = path, DataDirectoryPath = _directory, Settings = new WebsiteAuditCrawlSettings() };
        // The same Uri feeds both the crawled row and the speed row, so their full and
        // protocol-less hashes match exactly.
        var uri = new Uri("https://a.test/blog");
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            new InsertUrlResourcesCommand(crawl, [new UrlResource
            {
                WebsiteAuditCrawlId = 1, Url = uri.AbsoluteUri, UrlHash = StringHasher.Hash(uri.AbsoluteUri), UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(uri),
                UrlType = UrlType.Internal, HttpStatus = 200, CrawlStatus = CrawlStatus.Success, Protocol = "https", ContentType = ContentType.HTML,
            }], null, Logger.None).Execute(connection, transaction);
            transaction.Commit();
        }

        // The site speed rows GoogleAnalyticsCrawlProcess saves for a Universal Analytics view.
        var session = new ProcessDatabaseSession(path, Logger.None);
        try
        {
            // One speed row: load time 2.5, server response 0.4, sample of 12.
            session.ExecuteCommand(new InsertGaSiteSpeedDataCommand([new GaSpeedData
            {
                WebsiteAuditCrawlId = 1, Path = uri.AbsolutePath, UrlHash = StringHasher.Hash(uri.AbsoluteUri), UrlHashWithoutProcotol = UriHelper.WithoutProtocolHash(uri),
                AvgPageLoadTime = 2.5m, AvgServerResponseTime = 0.4m, SpeedMetricsSample = 12,
            }]));
            session.ExecuteCommand(new UpdateFoundInGoogleAnalyticsCommand([StringHasher.Hash(uri.AbsoluteUri)]));
            // This is a different metrics command from the GA4 test's; its progress callback does
            // nothing.
            session.ExecuteCommand(new UpdateGoogleAnalyticsUrlMetricsCommand((_, _, _, _) => { }, CancellationToken.None));
        }
        finally
        {
            session.Dispose();
        }

        using var read = new SqliteConnection(connectionString);
        // QuerySingle also requires the table to hold exactly one URL row.
        var speed = read.QuerySingle<(decimal? Load, decimal? Response, int? Sample)>("SELECT AvgPageLoadTime, AvgServerResponseTime, SpeedMetricsSample FROM UrlResource");
        Assert.Equal((2.5m, 0.4m, 12), (speed.Load, speed.Response, speed.Sample));
    }
}
