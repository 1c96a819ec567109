/*
 * Inserts a batch of Breadcrumb rows into the caller's connection and transaction, and does
 * nothing when the sequence is null.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Breadcrumbs.Commands;

public sealed class InsertBreadcrumbsCommands(IEnumerable<Breadcrumb> breadcrumbs) : DatabaseCommandBase
{
    private readonly IEnumerable<Breadcrumb> _breadcrumbs = breadcrumbs;

    public override void Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        if (_breadcrumbs is null)
        {
            return;
        }

        // Dapper runs the insert once per element, so an empty sequence inserts nothing.
        connection.Execute(SqliteSqlBuilder.InsertWithRowId<Breadcrumb>(), _breadcrumbs, transaction);
    }
}
