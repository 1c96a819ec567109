using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Caching.Queries;

/// <summary>
/// Fetches all RedisDeletion entries that are pending deletion (DeleteAt &lt;= now and DeletedAt is NULL).
/// </summary>
public sealed class FetchPendingRedisDeletionsQuery : IDatabaseQuery<List<RedisDeletion>>
{
    public List<RedisDeletion> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Local time, so DeleteAt values must be stored in the same local clock for the comparison
        // to hold.
        var now = DateTime.Now;

        // DeletingAt is not filtered, so rows already claimed by another run are returned as well.
        // Oldest due rows come first.
        const string sql =
            """
            SELECT Id, WebsiteAuditCrawlId, CreatedAt, DeleteAt
            FROM RedisDeletion
            WHERE DeleteAt <= @Now AND DeletedAt IS NULL
            ORDER BY DeleteAt ASC
            """;

        return connection.Query<RedisDeletion>(new CommandDefinition(sql, new { Now = now }, transaction))
            .AsList();
    }
}
