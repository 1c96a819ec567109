/*
 * Deletes every row in the RobotsTxt table inside the caller's transaction, with no filter by
 * crawl, host or any other column.
 */
using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

public sealed class DeleteRobotsTxtCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string sql = "DELETE FROM RobotsTxt";

        connection.Execute(sql, transaction: transaction);
    }
}
