/*
 * Loads one tag definition by its Uuid. When no row matches, QueryFirstOrDefault returns null.
 * SELECT * columns are mapped onto ProjectTag properties by name.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries
{
    public sealed class GetProjectTagQuery : IDatabaseQuery<ProjectTag>
    {
        private readonly string _uuid;

        public GetProjectTagQuery(string uuid)
        {
            _uuid = uuid;
        }

        public ProjectTag Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.QueryFirstOrDefault<ProjectTag>(
                @"SELECT *
FROM ProjectTag
WHERE Uuid = @Uuid
LIMIT 1;",
                new { Uuid = _uuid },
                transaction);
        }
    }
}
