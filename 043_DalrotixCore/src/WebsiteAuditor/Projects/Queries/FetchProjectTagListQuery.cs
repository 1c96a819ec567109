/*
 * Lists tag definitions with their synced Projects count, ordered by Name and fully buffered into
 * a list.
 */
using System.Data;
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries
{
    public sealed class FetchProjectTagListQuery : IDatabaseQuery<List<ProjectTag>>
    {
        private readonly bool _activeOnly;

        public FetchProjectTagListQuery(bool activeOnly = true)
        {
            _activeOnly = activeOnly;
        }

        public List<ProjectTag> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var command = new CommandDefinition
            (
                commandText:
                      @" SELECT Uuid,
        Name,
        Projects
 FROM ProjectTag
 WHERE Projects > @Projects
 ORDER BY Name",
                parameters: new { Projects = _activeOnly ? 0 : -1 },
                transaction: transaction,
                flags: CommandFlags.Buffered
            );

            return connection.Query<ProjectTag>(command).AsList();
        }
    }
}
