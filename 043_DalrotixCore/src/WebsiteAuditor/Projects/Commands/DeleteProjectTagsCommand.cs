/*
 * Unlinks one tag from one project by matching both ProjectId and Uuid. The tag's links to other
 * projects and the project's other tags stay in place. The tag definition and its Projects count
 * do not change until the counts are resynced.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class DeleteProjectTagsCommand : IDatabaseCommand
    {
        private readonly long _projectId;
        private readonly string _projectTagUuid;

        public DeleteProjectTagsCommand(long projectId, string projectTagUuid)
        {
            _projectId = projectId;
            _projectTagUuid = projectTagUuid;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @"DELETE FROM ProjectTags WHERE ProjectId = @ProjectId AND Uuid = @Uuid;";

            connection.Execute(query, new { ProjectId = _projectId, Uuid = _projectTagUuid }, transaction);
        }
    }
}
