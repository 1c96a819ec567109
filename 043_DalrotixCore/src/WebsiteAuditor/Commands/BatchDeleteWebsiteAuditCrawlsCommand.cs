/*
 * Flags a set of crawls for deletion by setting each one's Status to DeleteRequested instead of
 * removing rows, so the crawl rows stay in place with that status.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class BatchDeleteWebsiteAuditCrawlsCommand : DatabaseCommandBase
    {
        private readonly IEnumerable<long> _websiteAuditCrawlIds;

        public BatchDeleteWebsiteAuditCrawlsCommand(IEnumerable<long> websiteAuditCrawlIds)
        {
            _websiteAuditCrawlIds = websiteAuditCrawlIds;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Dapper expands the id collection into the IN list, and the update runs inside the
            // caller's transaction.
            connection.Execute(
                @"UPDATE WebsiteAuditCrawl
                            SET Status = @Status
                            WHERE Id IN @WebsiteAuditCrawlIds;",
                new { Status = WebsiteAuditorStatus.DeleteRequested, WebsiteAuditCrawlIds = _websiteAuditCrawlIds},
                transaction);
        }
    }
}
