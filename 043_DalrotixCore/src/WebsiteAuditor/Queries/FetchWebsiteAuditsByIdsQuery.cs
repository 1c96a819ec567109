/*
 * Loads complete WebsiteAudit rows for a given set of ids in one query, with Dapper expanding the
 * id list into the IN clause; rows come back in no stated order, and ids with no row are simply
 * absent from the result.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Collections.Immutable;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsByIdsQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    private readonly IList<long> _websiteAuditIds;

    public FetchWebsiteAuditsByIdsQuery(IList<long> websiteAuditIds)
    {
        _websiteAuditIds = websiteAuditIds;
    }

    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
        => connection.Query<WebsiteAudit>("SELECT * FROM WebsiteAudit WHERE Id IN @Ids", new
        {
            Ids = _websiteAuditIds
        }, commandType: CommandType.Text, transaction: transaction).ToImmutableList();
}
