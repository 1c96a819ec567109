/*
 * Runs UpdateWebsiteAuditCrawlsToAutoArchiveCommand against an in-memory SQLite database that
 * holds only the two tables and columns the command touches, then reads back each crawl's archive
 * state and date. The constructor sets up the static service provider once, before any command
 * runs. Each crawl row's finished time is a given number of days before today at midnight, so
 * every expected archive date is relative to DateTime.Today.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Dalrotix.Configuration;
using Dalrotix.Core;
using Dalrotix.Core.Archive.Queries;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;
using Dalrotix.WebsiteAuditor.Auditing;
using Xunit;

namespace Dalrotix.Tests.Google;

[Collection(Dalrotix.Tests.Start.SingleInstanceCollection.Name)]
public class AutoArchiveScheduleTests
{
    /// <summary>Database commands take their logger from the program's static provider; this one drops everything.</summary>

    public AutoArchiveScheduleTests()
    {
        // Only registers when no provider exists yet; an instance that finds a provider already
        // set keeps it.
        if (StaticServiceProvider.ServiceCollection.Provider is null)
        {
            StaticServiceProvider.Init(new ServiceCollection().AddSingleton<ILokiLogger, QuietLokiLogger>().BuildServiceProvider());
        }
    }

    private static SqliteConnection Database()
    {
        // A :memory: database lives only as long as this open connection, so the caller must keep
        // it open until the reads are done, and disposing it discards the tables.
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        // Audit 1 names crawl 4 as its latest crawl, which both tests rely on.
        connection.Execute("""
            CREATE TABLE WebsiteAudit (Id INTEGER PRIMARY KEY, LatestWebsiteAuditCrawlId INTEGER);
            CREATE TABLE WebsiteAuditCrawl (Id INTEGER PRIMARY KEY, WebsiteAuditId INTEGER, Status INTEGER, ArchiveState INTEGER,
                AwsArchiveDateTime TEXT, ScheduledInterval INTEGER, Started TEXT, Finished TEXT);
            INSERT INTO WebsiteAudit VALUES (1, 4);
            """);
        return connection;
    }

    /// <summary>
    /// Every crawl belongs to audit 1 with status 10 and a NULL archive date; Started and Finished
    /// get the same text timestamp, and a null interval is stored as NULL.
    /// </summary>
    private static void Crawl(SqliteConnection connection, long id, AwsArchiveState state, RecurrentAuditInterval? interval, int finishedDaysAgo)
        => connection.Execute(
            "INSERT INTO WebsiteAuditCrawl VALUES (@id, 1, 10, @state, NULL, @interval, @finished, @finished)",
            new { id, state = (int)state, interval = (int?)interval, finished = DateTime.Today.AddDays(-finishedDaysAgo).ToString("yyyy-MM-dd HH:mm:ss") });

    private static (AwsArchiveState State, DateTime? Date) Read(SqliteConnection connection, long id)
    {
        var row = connection.QuerySingle<(long ArchiveState, string? AwsArchiveDateTime)>(
            "SELECT ArchiveState, AwsArchiveDateTime FROM WebsiteAuditCrawl WHERE Id = @id", new { id });
        // SQLite hands integers back as long, so the state is cast to the enum; a NULL date column
        // becomes a null DateTime.
        return ((AwsArchiveState)row.ArchiveState, row.AwsArchiveDateTime is null ? null : DateTime.Parse(row.AwsArchiveDateTime));
    }

    [Fact]
    public void CrawlsGetTheirIntervalsArchiveDateAndMoveToOnlineOnlyOnceItIsDue()
    {
        using var connection = Database();
        var settings = new Settings { ArchiveDaysIntervalWeekly = 60, ArchiveDaysIntervalMonthly = 110 };
        // Interrupted backup, finished 10 days ago, weekly: rescheduled for backup, archive date 50 days ahead.
        Crawl(connection, 1, AwsArchiveState.Error, RecurrentAuditInterval.Weekly, finishedDaysAgo: 10);
        // Interrupted online-only upload, monthly, finished 200 days ago: due, so back to ArchiveOnlineOnly.
        Crawl(connection, 2, AwsArchiveState.ArchivingOnlineOnly, RecurrentAuditInterval.Monthly, finishedDaysAgo: 200);
        // Backed up but finished 200 days ago with no interval (default 60 days): due as well.
        Crawl(connection, 3, AwsArchiveState.BackedUp, null, finishedDaysAgo: 200);
        // A crawl being downloaded is none of the command's business.
        Crawl(connection, 4, AwsArchiveState.Downloading, RecurrentAuditInterval.Weekly, finishedDaysAgo: 200);

        // No transaction is passed; the command runs straight on the connection.
        new UpdateWebsiteAuditCrawlsToAutoArchiveCommand(settings).Execute(connection, null!);

        // Worked dates: crawl 1 is weekly (60 days) and finished 10 days ago, so today - 10 + 60 =
        // today + 50; crawl 2 is monthly (110) from 200 days ago, so today - 90; crawl 3 has no
        // interval (60), so today - 140.
        Assert.Equal((AwsArchiveState.Backup, DateTime.Today.AddDays(50)), Read(connection, 1));
        Assert.Equal((AwsArchiveState.ArchiveOnlineOnly, DateTime.Today.AddDays(-90)), Read(connection, 2));
        Assert.Equal((AwsArchiveState.ArchiveOnlineOnly, DateTime.Today.AddDays(-140)), Read(connection, 3));
        // In this test crawl 4 is both Downloading and the audit's latest crawl, so this assertion
        // alone does not show which of the two leaves it unchanged.
        Assert.Equal((AwsArchiveState.Downloading, (DateTime?)null), Read(connection, 4));
    }

    [Fact]
    public void TheAuditsLatestCrawlIsNotScheduledForArchiving()
    {
        using var connection = Database();
        // Crawl 4 is the audit's latest crawl.
        Crawl(connection, 4, AwsArchiveState.BackedUp, null, finishedDaysAgo: 200);

        // Crawl 3 of the first test had the same state, no interval and the same age and was
        // moved; apart from default Settings, the only difference here is that this crawl is the
        // audit's latest.
        new UpdateWebsiteAuditCrawlsToAutoArchiveCommand(new Settings()).Execute(connection, null!);

        Assert.Equal((AwsArchiveState.BackedUp, (DateTime?)null), Read(connection, 4));
    }
}
