/*
 * Looks up the earliest imported audit for a URL. It filters by exact URL and Imported = 1, orders
 * by Id, and returns the first row, or null when nothing matches.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchImportedWebsiteAuditQuery : IDatabaseQuery<WebsiteAudit>
{
    private readonly string _url;

    public FetchImportedWebsiteAuditQuery(string url)
        => _url = url;

    public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
        => connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Url = @Url AND Imported = 1 ORDER BY Id LIMIT 1",
            new { Url = _url },
            transaction).FirstOrDefault();
}
