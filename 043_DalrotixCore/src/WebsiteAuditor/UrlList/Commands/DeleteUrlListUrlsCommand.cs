/*
 * Deletes every row from UrlListUrl within the caller's transaction and returns Dapper's count of
 * affected rows; with no WHERE clause, this clears the whole table.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.WebsiteAuditor.UrlList.Commands;

public sealed class DeleteUrlListUrlsCommand : IDapperCommand<int>
{
    public string CommandName { get; } = "DeleteUrls";

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = """
            DELETE FROM UrlListUrl
            """;

        var rowsAffected = connection.Execute(sql, transaction: transaction);

        return rowsAffected;
    }
}
