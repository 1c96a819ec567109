/*
 * Inserts a list of RobotsTxt objects using SQL built by SqliteSqlBuilder, inside the caller's
 * transaction. Dapper runs the statement once per list item, binding that item's properties as
 * parameters.
 */
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Robots;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Commands;

public sealed class InsertRobotsTxtCommand : DatabaseCommandBase
{
    private readonly List<RobotsTxt> _robots;

    public InsertRobotsTxtCommand(List<RobotsTxt> robots)
    {
        _robots = robots;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A null or empty list returns before any SQL is built, so the database is not touched.
        if (_robots == null || _robots.Count == 0)
        {
            return;
        }

        var sql = SqliteSqlBuilder.InsertWithRowId<RobotsTxt>();
        connection.Execute(sql, _robots, transaction);
    }
}
