/*
 * Deletes one crawl row by id, then brings the summary columns of its parent WebsiteAudit into
 * line with the crawls that remain. Every query is passed the same transaction object, so the
 * delete, the telemetry cleanup and the summary update share it. After the delete it counts the
 * audit's remaining crawls and looks up the most recently finished one. If either is missing, the
 * summary is reset to None and zeros; otherwise the audit is read again and filled from that
 * crawl. Both updates leave alone any audit whose LatestStatus is already a deletion status.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;
using Dalrotix.Core.Monitoring;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class DeleteWebsiteAuditCrawlCommand : DatabaseCommandBase
{
    /// <summary>
    /// Id of the crawl row to remove, fixed at construction.
    /// </summary>
    private readonly long _websiteAuditCrawlId;

    public DeleteWebsiteAuditCrawlCommand(long websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>(
                "SELECT * FROM WebsiteAuditCrawl WHERE Id = @Id LIMIT 1", new { Id = _websiteAuditCrawlId }, transaction: transaction)
            .FirstOrDefault();

        // A missing crawl makes the command do nothing, so running it a second time for the same
        // id changes nothing.
        if (websiteAuditCrawl == null)
        {
            return;
        }

        // Delete the crawl
        connection.Execute(
            "DELETE FROM WebsiteAuditCrawl WHERE Id = @Id", new { Id = _websiteAuditCrawlId }, transaction: transaction);

        // Runs after the delete, on the same transaction, using the base class Logger.
        OperationTelemetryContextStore.CleanupDeletedRuns(connection, transaction, Logger);

        // any more crawls in the audit? if so, check latest crawl
        var crawlCount = connection.ExecuteScalar<int>(
            "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId",
            new { websiteAuditCrawl.WebsiteAuditId }, transaction: transaction);

        // Only Finished crawls can be chosen, newest Finished time first, so a newer cancelled or
        // running crawl never becomes the latest. NumberOfCrawls, however, takes crawlCount, which
        // counts remaining crawls of every status.
        var latestWebsiteAuditCrawl = connection.Query<WebsiteAuditCrawl>(
                "SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status = @Status ORDER BY Finished DESC LIMIT 1",
                new { websiteAuditCrawl.WebsiteAuditId, Status = WebsiteAuditorStatus.Finished }, transaction: transaction)
            .FirstOrDefault();

        // Resets the summary when no crawls are left or none has finished. For example, deleting
        // the only finished crawl while one cancelled crawl remains sets NumberOfCrawls to 0, even
        // though crawlCount is 1.
        if (crawlCount == 0 || latestWebsiteAuditCrawl == null || latestWebsiteAuditCrawl.Id == 0 ||
            latestWebsiteAuditCrawl.Status == WebsiteAuditorStatus.DeleteRequested || 
            latestWebsiteAuditCrawl.Status == WebsiteAuditorStatus.Deleting)
        {
            // set to not finished, no other crawls to look at
            connection.Execute(
                "UPDATE WebsiteAudit SET\r\n                                     LatestStatus = @Status,\r\n                                     LatestCompletionPercentage = 0,\r\n                                     LatestNumberOfAuditedUrls = 0,\r\n                                     LatestNumberOfQueuedUrls = 0,\r\n                                     NumberOfCrawls = 0,\r\n                                     LastCrawled = NULL\r\n                                     WHERE Id = @Id AND\r\n                                     LatestStatus NOT IN @DeleteStatuses",
                new { Status = WebsiteAuditorStatus.None, Id = websiteAuditCrawl.WebsiteAuditId, DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses }, transaction: transaction);

            return;
        }
        
        // refetch the website audit in case it changed
        var websiteAudit = connection.Query<WebsiteAudit>(
                "SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1", new { Id = websiteAuditCrawl.WebsiteAuditId }, transaction: transaction)
            .FirstOrDefault();

        // Checked against a fresh read, so an audit that moved into deletion in the meantime is
        // left unchanged. LastCrawled below falls back to Created when the latest crawl has no
        // Finished time.
        if (websiteAudit == null || websiteAudit.LatestStatus == WebsiteAuditorStatus.DeleteRequested || websiteAudit.LatestStatus == WebsiteAuditorStatus.Deleting)
        {
            return;
        }
        
        // Now amend the WebsiteAudit table
        connection.Execute(
            @"UPDATE WebsiteAudit
                           SET LatestStatus = @LatestStatus,
                           NumberOfCrawls = @NumberOfCrawls,
                           LatestCompletionPercentage = @LatestCompletionPercentage,
                           LatestNumberOfAuditedUrls = @LatestNumberOfAuditedUrls,
                           LatestNumberOfQueuedUrls = @LatestNumberOfQueuedUrls,
                           LatestWebsiteAuditCrawlId = @LatestWebsiteAuditCrawlId,
                           LastCrawled = @LastCrawled
                           WHERE Id = @Id AND
                           LatestStatus NOT IN @DeleteStatuses",
            new
            {
                Id = websiteAuditCrawl.WebsiteAuditId,
                NumberOfCrawls = crawlCount,
                LatestStatus = latestWebsiteAuditCrawl.Status,
                LatestCompletionPercentage = latestWebsiteAuditCrawl.CompletionPercentage,
                LatestNumberOfAuditedUrls = latestWebsiteAuditCrawl.NumberOfAuditedUrls,
                LatestNumberOfQueuedUrls = latestWebsiteAuditCrawl.NumberOfQueuedUrls,
                LatestWebsiteAuditCrawlId = latestWebsiteAuditCrawl.Id,
                LastCrawled = latestWebsiteAuditCrawl.Finished ?? latestWebsiteAuditCrawl.Created,
                DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses
            }, transaction: transaction);
    }
}
