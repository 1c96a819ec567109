/*
 * Runs the maintenance query on an in-memory WebsiteAudit table with three audits. An audit with
 * an empty data directory and one with a null data directory are fetched. A finished audit with
 * both paths set is not.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Queries;
using Xunit;

namespace Dalrotix.Tests.Host;

public class FetchWebsiteAuditsForMaintenanceQueryTests
{
    [Fact]
    public void FinishedAuditWithAMissingPathIsFetched()
    {
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        connection.Execute("""
            CREATE TABLE WebsiteAudit (Id INTEGER PRIMARY KEY, Name TEXT, DataDirectoryPath TEXT, FileDirectoryPath TEXT,
                Imported INTEGER, Archived INTEGER, AwsArchiveState INTEGER, LatestStatus INTEGER);
            INSERT INTO WebsiteAudit VALUES (1, 'finished', '', '', 0, 0, 0, @finished);
            INSERT INTO WebsiteAudit VALUES (2, 'stopped', NULL, '/data/2/Files', 0, 0, 0, @stopped);
            INSERT INTO WebsiteAudit VALUES (3, 'complete', '/data/3', '/data/3/Files', 0, 0, 0, @finished);
            """, new { finished = WebsiteAuditorStatus.Finished, stopped = WebsiteAuditorStatus.Stopped });

        // The query runs without a transaction on the open connection.
        var audits = new FetchWebsiteAuditsForMaintenanceQuery().Execute(connection, null!);

        // The Ids are sorted here, so only which audits come back is checked, not their order.
        Assert.Equal([1L, 2L], audits.Select(a => a.Id).Order());
    }
}
