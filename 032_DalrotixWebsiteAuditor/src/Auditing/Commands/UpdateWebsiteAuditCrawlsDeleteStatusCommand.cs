/*
 * Sets one crawl row's Status to Deleting, choosing the row by the id given at construction, and
 * runs inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.WebsiteAuditor.Auditing.Commands;

public sealed class UpdateWebsiteAuditCrawlsDeleteStatusCommand : DatabaseCommandBase
{
    private readonly long _websiteAuditCrawlId;

    public UpdateWebsiteAuditCrawlsDeleteStatusCommand(long websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = @"UPDATE WebsiteAuditCrawl SET Status = @Status WHERE Id = @Id";

        // The affected-row count is discarded, so an id that matches no row passes without any
        // error.
        _ = connection.Execute(sql, new { Id = _websiteAuditCrawlId, Status = WebsiteAuditorStatus.Deleting }, transaction);
    }
}
