/*
 * Lists the tag links of one project from ProjectTags, sorted by the Name copied into each link
 * and fully buffered into a list. A project id with no links yields an empty list rather than
 * null.
 */
using System.Data;
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Queries
{
    public sealed class FetchProjectTagsQuery : IDatabaseQuery<List<ProjectTags>>
    {
        private readonly long _projectId;

        public FetchProjectTagsQuery(long projectId)
        {
            _projectId = projectId;
        }

        public List<ProjectTags> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var command = new CommandDefinition
            (
                commandText:
                      @" SELECT ProjectId, Uuid, Name
 FROM ProjectTags
 WHERE ProjectId = @ProjectId
 ORDER BY Name",
                parameters: new { ProjectId = _projectId },
                transaction: transaction,
                flags: CommandFlags.Buffered
            );

            return connection.Query<ProjectTags>(command).AsList();
        }
    }
}
