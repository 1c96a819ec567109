/*
 * Finds the first audit whose URL matches exactly, skipping imported audits and those with
 * LatestStatus 17 or 18. A NULL Imported counts as not imported. Returns null when nothing
 * matches.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditByUrlQuery(string url) : IDatabaseQuery<WebsiteAudit?>
{
    private readonly string _url = url;
    
    public WebsiteAudit? Execute(IDbConnection connection, IDbTransaction transaction) => 
        connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Url = @Url AND (Imported IS NULL OR Imported = 0) AND LatestStatus NOT IN (17, 18) LIMIT 1", new { Url = _url }, transaction).FirstOrDefault();
}
