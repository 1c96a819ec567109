/*
 * Searches audits by URL or name for a partial match and returns at most ten, sorted by Name.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class WebsiteAuditSearchQuery(string query) : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    private readonly string _query = query;

    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A null or empty search returns an empty list without touching the database.
        if (_query.IsNullOrEmpty())
        {
            return ImmutableList.ToImmutableList(Array.Empty<WebsiteAudit>());
        }

        var auditStatusesToBeExlcluded = new List<WebsiteAuditorStatus>()
        {
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        // The trimmed text is wrapped for a contains match, so " shop " becomes "%shop%".
        var parsedQuery = "%" + _query.Trim() + "%";

        // Audits that are being deleted or have a delete requested are excluded, and only the
        // listed columns are mapped onto WebsiteAudit.
        var sql = "SELECT Id, Name, Url, Imported, LatestWebsiteAuditCrawlId FROM WebsiteAudit WHERE (Url LIKE @Query OR NAME LIKE @Query) AND LatestStatus NOT IN @States ORDER BY Name LIMIT 10";

        var websiteAudits = connection.Query<WebsiteAudit>(
            sql,
            new
            {
                Query = parsedQuery,
                States = auditStatusesToBeExlcluded
            },
            transaction);

        return ImmutableList.ToImmutableList(websiteAudits);
    }
}
