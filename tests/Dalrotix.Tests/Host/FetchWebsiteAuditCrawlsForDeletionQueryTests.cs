/*
 * Builds a throwaway in-memory SQLite database with one audit and five crawls, then runs the
 * crawl-deletion query in desktop and in cloud mode and checks which crawl ids each returns. The
 * crawls differ in one trait each (status, saved age, imported flag, archive state) so that each
 * assertion shows which of those traits keeps a crawl off the list.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Auditing.Queries;
using Xunit;

namespace Dalrotix.Tests.Host;

public class FetchWebsiteAuditCrawlsForDeletionQueryTests
{
    /// <summary>
    /// The connection must stay open for the whole test, because an in-memory SQLite database
    /// disappears when its last connection closes. The audit row points at crawl 6 as its latest
    /// crawl.
    /// </summary>
    private static SqliteConnection Database()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute("""
            CREATE TABLE WebsiteAudit (Id INTEGER PRIMARY KEY, Name TEXT, LatestWebsiteAuditCrawlId INTEGER);
            CREATE TABLE WebsiteAuditCrawl (Id INTEGER PRIMARY KEY, WebsiteAuditId INTEGER, Status INTEGER, Created TEXT,
                Imported INTEGER, SavedStatusAt TEXT, CloudArchiveState INTEGER, ArchiveSourceDeletionStatus INTEGER);
            INSERT INTO WebsiteAudit VALUES (1, 'example.com', 6);
            """);
        return connection;
    }

    /// <summary>
    /// Inserts a crawl of audit 1 that was created 60 days ago. A null savedDaysAgo leaves
    /// SavedStatusAt NULL, and ArchiveSourceDeletionStatus is always 0.
    /// </summary>
    private static void Crawl(SqliteConnection connection, long id, WebsiteAuditorStatus status, int? savedDaysAgo,
        bool imported = false, int archiveState = 0)
        => connection.Execute(
            "INSERT INTO WebsiteAuditCrawl VALUES (@id, 1, @status, @created, @imported, @saved, @archiveState, 0)",
            new
            {
                id,
                status,
                created = DateTime.Now.AddDays(-60),
                imported,
                saved = savedDaysAgo is { } days ? DateTime.Now.AddDays(-days) : (DateTime?)null,
                archiveState
            });

    [Fact]
    public void SavedCrawlsPastRetentionAndSupersededEndedCrawlsAreMarked()
    {
        using var connection = Database();
        // Latest crawl 6, saved 20 days ago: past the cloud's 14 days, inside the desktop's 30.
        Crawl(connection, 6, WebsiteAuditorStatus.Finished, savedDaysAgo: 20);
        // Stopped and never saved: both modes expect it.
        Crawl(connection, 1, WebsiteAuditorStatus.Stopped, savedDaysAgo: null);
        // Imported and saved 40 days ago: neither mode expects it.
        Crawl(connection, 2, WebsiteAuditorStatus.Finished, savedDaysAgo: 40, imported: true);
        // Archive state 10: neither mode expects it.
        Crawl(connection, 3, WebsiteAuditorStatus.Finished, savedDaysAgo: null, archiveState: 10);
        // Paused and saved 40 days ago: neither mode expects it.
        Crawl(connection, 4, WebsiteAuditorStatus.Paused, savedDaysAgo: 40);

        // The second argument is passed as null! because these calls get by without it.
        var desktop = new FetchWebsiteAuditCrawlsForDeletionQuery(isCloud: false).Execute(connection, null!);
        var cloud = new FetchWebsiteAuditCrawlsForDeletionQuery(isCloud: true).Execute(connection, null!);

        Assert.Equal([1L], desktop.Select(c => c.Id));
        // Order() is applied because the assertion does not rely on the cloud query's row order.
        Assert.Equal([1L, 6L], cloud.Select(c => c.Id).Order());
        // Each row carries the name of its audit, which shows the crawl is joined to WebsiteAudit.
        Assert.All(cloud, c => Assert.Equal("example.com", c.ProjectName));
    }
}
