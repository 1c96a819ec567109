/*
 * Flags whole audits for deletion: one batch sets each listed audit's LatestStatus, and the Status
 * of every crawl belonging to those audits, to DeleteRequested, both inside the caller's
 * transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class BatchDeleteWebsiteAuditsCommand : DatabaseCommandBase
    {
        private readonly IEnumerable<long> _websiteAuditIds;

        public BatchDeleteWebsiteAuditsCommand(IEnumerable<long> websiteAuditIds)
        {
            _websiteAuditIds = websiteAuditIds;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Crawls are matched by WebsiteAuditId, not by their own Id, so every crawl of a
            // listed audit is flagged even though no crawl ids are supplied.
            connection.Execute(
                @"UPDATE WebsiteAudit
                    SET LatestStatus = @Status
                    WHERE Id IN @WebsiteAuditIds;
                    UPDATE WebsiteAuditCrawl
                    SET Status = @Status
                    WHERE WebsiteAuditId IN @WebsiteAuditIds;",
                new { Status = WebsiteAuditorStatus.DeleteRequested, WebsiteAuditIds = _websiteAuditIds },
                transaction);
        }
    }
}
