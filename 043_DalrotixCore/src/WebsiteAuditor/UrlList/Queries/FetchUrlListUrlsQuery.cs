/*
 * Reads every Url value from UrlListUrl with no filter or ordering, within the caller's
 * transaction, and returns them as a read-only list using Dapper's AsList.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Queries;

public sealed class FetchUrlListUrlsQuery(long websiteAuditId) : IDapperQuery<IReadOnlyList<string>>
{
    public string QueryName { get; } = "GetBulkUrlsFromCache";

    public IReadOnlyList<string> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = """
            SELECT Url FROM UrlListUrl
            """;

        var urlResults = connection.Query<string>(sql, transaction: transaction);

        return urlResults.AsList();
    }
}
