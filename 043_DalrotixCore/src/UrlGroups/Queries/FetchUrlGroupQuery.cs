/*
 * Reads every UrlGroup row, ordered by Name, within the caller's transaction; Dapper maps columns
 * onto UrlGroup properties by name.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.UrlGroups.Queries
{
    public sealed class FetchUrlGroupQuery : IDatabaseQuery<IEnumerable<UrlGroup>>
    {
        public IEnumerable<UrlGroup> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.Query<UrlGroup>(
                @"SELECT * FROM UrlGroup ORDER BY Name", new { }, transaction);
        }
    }
}
