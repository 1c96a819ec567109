/*
 * Returns every non-imported WebsiteAudit as full rows sorted by Name, with no paging and no
 * status filter, so audits in deletion statuses are included too.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsNamesQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var projects = connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Imported = 0 ORDER BY Name",
            commandType: CommandType.Text, transaction: transaction);

        return projects.ToImmutableList();
    }
}
