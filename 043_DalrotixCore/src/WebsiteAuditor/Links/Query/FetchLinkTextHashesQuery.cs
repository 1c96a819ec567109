/*
 * Reads every TextHash in the LinkText table as longs, within the caller's transaction and in no
 * defined order.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchLinkTextHashesQuery : IDatabaseQuery<IEnumerable<long>>
{
    public IEnumerable<long> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = """
                           SELECT TextHash FROM LinkText
                           """;

        return connection.Query<long>(sql, new {}, transaction);
    }
}
