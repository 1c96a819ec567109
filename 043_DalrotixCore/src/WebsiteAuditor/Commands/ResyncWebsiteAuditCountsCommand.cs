/*
 * Recomputes the summary columns on one WebsiteAudit row from its crawls. It first loads the audit
 * and stops if the row is missing or in a deletion status, then counts crawls outside the deletion
 * statuses and fetches the finished crawl with the latest Finished time. If no crawls are counted
 * or no finished crawl is found, it resets the audit's counters to zero and its status to None;
 * otherwise it copies the latest finished crawl's figures onto the audit. Each UPDATE repeats the
 * deletion-status guard in its WHERE clause, so a deletion recorded after the first check is not
 * overwritten.
 */
using Dapper;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Core.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class ResyncWebsiteAuditCountsCommand : DatabaseCommandBase
    {
        #region Fields

        private readonly long _websiteAuditId;
        private readonly ILogger _logger;

        #endregion

        #region Constructors

        public ResyncWebsiteAuditCountsCommand(long websiteAuditId, ILogger logger)
        {
            _websiteAuditId = websiteAuditId;
            // ForContext tags every log event from this command with its type as the source
            // context.
            _logger = logger.ForContext(GetType());
        }

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            _logger.Information("Starting resync for websiteAuditId: {WebsiteAuditId}", _websiteAuditId);

            // Check if website audit still exists
            var websiteAudit = connection.Query<WebsiteAudit>(
                "SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1",
                new { Id = _websiteAuditId }, transaction)
                .FirstOrDefault();

            // A null result means no row has this id; in either case the method returns without
            // writing anything.
            if (websiteAudit == null || websiteAudit.LatestStatus == WebsiteAuditorStatus.DeleteRequested ||
                websiteAudit.LatestStatus == WebsiteAuditorStatus.Deleting)
            {
                _logger.Information("Website audit not found or marked for deletion. WebsiteAuditId: {WebsiteAuditId}, Status: {Status}", 
                    _websiteAuditId, websiteAudit?.LatestStatus);
                return;
            }

            // Count non-deleted crawls
            var crawlCount = connection.ExecuteScalar<int>(
                "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status NOT IN @DeleteStatuses",
                new { WebsiteAuditId = _websiteAuditId, DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses }, transaction);

            // Get latest finished crawl
            var wac = connection.Query<WebsiteAuditCrawl>(
                "SELECT * FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId AND Status = @Status ORDER BY Finished DESC LIMIT 1",
                new { WebsiteAuditId = _websiteAuditId, Status = WebsiteAuditorStatus.Finished }, transaction)
                .FirstOrDefault();

            // The count covers crawls in any non-deletion status, not only finished ones, so an
            // audit with two running crawls and no finished crawl still takes this reset branch.
            if (crawlCount == 0 || wac == null || wac.Id == 0 || 
                wac.Status == WebsiteAuditorStatus.DeleteRequested || wac.Status == WebsiteAuditorStatus.Deleting)
            {
                _logger.Information("No valid finished crawls found. Resetting website audit to None status. WebsiteAuditId: {WebsiteAuditId}", _websiteAuditId);
                
                // The reset leaves LatestWebsiteAuditCrawlId untouched, so it can still point at a
                // crawl that no longer qualifies.
                connection.Execute(@"UPDATE WebsiteAudit
SET
    LatestStatus = @Status,
    LatestCompletionPercentage = 0,
    LatestNumberOfAuditedUrls = 0,
    LatestNumberOfQueuedUrls = 0,
    NumberOfCrawls = 0,
    LastCrawled = NULL
WHERE
    Id = @Id AND
    LatestStatus NOT IN @DeleteStatuses",
                    new { Id = _websiteAuditId, Status = WebsiteAuditorStatus.None, DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses }, transaction);
                
                _logger.Information("Successfully reset website audit to None status. WebsiteAuditId: {WebsiteAuditId}", _websiteAuditId);
                return;
            }

            // For example, 3 counted crawls and a latest finished crawl with Id 42 set
            // NumberOfCrawls to 3 and LatestWebsiteAuditCrawlId to 42; LastCrawled falls back to
            // the crawl's Created time when Finished is null.
            connection.Execute(@"UPDATE WebsiteAudit
SET
    LatestStatus = @LatestStatus,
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
                Id = _websiteAuditId,
                NumberOfCrawls = crawlCount,
                LatestStatus = wac.Status,
                LatestCompletionPercentage = wac.CompletionPercentage,
                LatestNumberOfAuditedUrls = wac.NumberOfAuditedUrls,
                LatestNumberOfQueuedUrls = wac.NumberOfQueuedUrls,
                LatestWebsiteAuditCrawlId = wac.Id,
                LastCrawled = wac.Finished ?? wac.Created,
                DeleteStatuses = WebsiteAuditorStatuses.DeletionStatuses
            }, transaction);

            _logger.Information("Successfully updated website audit counts. WebsiteAuditId: {WebsiteAuditId}, CrawlCount: {CrawlCount}, Status: {Status}",
                _websiteAuditId, crawlCount, wac.Status);
        }

        #endregion
    }
}
