/*
 * Writes only the progress columns of one WebsiteAudit row (completion percentage, audited and
 * queued URL counts, latest status, last crawl time), with Dapper binding each @ parameter to the
 * audit's same-named property.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditStatusCommand(WebsiteAudit websiteAudit) : DatabaseCommandBase
{
    private readonly WebsiteAudit _websiteAudit = websiteAudit;

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "UPDATE WebsiteAudit SET LatestCompletionPercentage = @LatestCompletionPercentage, LatestNumberOfAuditedUrls = @LatestNumberOfAuditedUrls, LatestNumberOfQueuedUrls = @LatestNumberOfQueuedUrls, LatestStatus = @LatestStatus, LastCrawled = @LastCrawled WHERE Id = @Id";
        connection.Execute(sql, _websiteAudit, transaction);
    }
}
