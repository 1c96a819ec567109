/*
 * Picks one crawl with status DeleteRequested that ActiveArchivingDeletionGuard does not report as
 * being archived, loading only the listed columns. The guard supplies both an SQL fragment over
 * the alias c and the two threshold values passed as parameters.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditCrawlToDeleteQuery(DateTime? now = null) : IDatabaseQuery<WebsiteAuditCrawl?>
{
    /// <summary>
    /// Lets the caller fix the moment the thresholds are computed from; when it is null, the
    /// current local time is used.
    /// </summary>
    private readonly DateTime? _now = now;

    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var queryString = "SELECT Id, WebsiteAuditId, Url, DataDirectoryPath, Status, ArchiveState\r\n" +
                          "FROM WebsiteAuditCrawl AS c\r\n" +
                          "WHERE Status = @Status\r\n" +
                          "  AND " + ActiveArchivingDeletionGuard.NotBeingArchivedSql("c") + "\r\n" +
                          "LIMIT 1";

        // The two thresholds are passed under the ArchiveStaleThresholdUtc and
        // ArchivePreprocessStaleThresholdUtc names for the guard's SQL fragment to use.
        var (staleThreshold, preprocessThreshold) = ActiveArchivingDeletionGuard.Parameters(_now ?? DateTime.Now);
        return connection.Query<WebsiteAuditCrawl>(queryString, new
        {
            Status = WebsiteAuditorStatus.DeleteRequested,
            ArchiveStaleThresholdUtc = staleThreshold,
            ArchivePreprocessStaleThresholdUtc = preprocessThreshold
        }, transaction).FirstOrDefault();
    }
}
