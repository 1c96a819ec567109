/*
 * Looks up a tag definition by Name equality and returns the first row, or null when none matches.
 * If several rows share the name, LIMIT 1 returns one of them, and without ORDER BY which one is
 * not fixed.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries
{
    public sealed class GetProjectTagByNameQuery : IDatabaseQuery<ProjectTag>
    {
        private readonly string _name;

        public GetProjectTagByNameQuery(string name)
        {
            _name = name;
        }

        public ProjectTag Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.QueryFirstOrDefault<ProjectTag>(
                @"SELECT *
FROM ProjectTag
WHERE Name = @Name
LIMIT 1;",
                new { Name = _name },
                transaction);
        }
    }
}
