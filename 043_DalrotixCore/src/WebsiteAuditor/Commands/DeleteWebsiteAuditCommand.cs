/*
 * Deletes one audit and every WebsiteAuditCrawl row that points at it, crawls first, all inside
 * the caller's transaction. It then calls OperationTelemetryContextStore.CleanupDeletedRuns with
 * the same connection and transaction and the base class Logger.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Monitoring;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class DeleteWebsiteAuditCommand : DatabaseCommandBase
{
    private readonly long _websiteAuditId;

    public DeleteWebsiteAuditCommand(long websiteAuditId)
    {
        _websiteAuditId = websiteAuditId;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var websiteAudit = connection.Query<WebsiteAudit>(
                "SELECT * FROM WebsiteAudit WHERE Id = @Id LIMIT 1", new { Id = _websiteAuditId }, transaction: transaction)
            .FirstOrDefault();

        // A missing id is a quiet no-op: nothing is deleted and the cleanup call is skipped.
        if (websiteAudit == null)
        {
            return;
        }

        connection.Execute(
            "DELETE FROM WebsiteAuditCrawl WHERE WebsiteAuditId = @WebsiteAuditId", new { WebsiteAuditId = websiteAudit.Id }, transaction: transaction);
        
        connection.Execute(
            "DELETE FROM WebsiteAudit WHERE Id = @Id", new { websiteAudit.Id }, transaction: transaction);

        OperationTelemetryContextStore.CleanupDeletedRuns(connection, transaction, Logger);
    }
}
