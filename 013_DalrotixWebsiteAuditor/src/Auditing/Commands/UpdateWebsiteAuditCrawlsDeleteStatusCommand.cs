/*
 * Keeps a crawl id from construction until Execute, where Dapper runs one parameterized UPDATE on
 * the caller's connection and transaction. Committing or rolling back is left to the caller.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using System.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Commands;

/// <summary>
/// Sets one crawl's status to Dalrotix_Deleting inside the caller's transaction.
/// </summary>
public sealed class UpdateWebsiteAuditCrawlsDeleteStatusCommand : DatabaseCommandBase
{
    private readonly long _websiteAuditCrawlId;

    public UpdateWebsiteAuditCrawlsDeleteStatusCommand(long websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        connection.Execute(
            "UPDATE WebsiteAuditCrawl SET Status = @Status WHERE Id = @Id",
            new { Id = _websiteAuditCrawlId, Status = WebsiteAuditorStatus.Dalrotix_Deleting },
            transaction);
    }
}
