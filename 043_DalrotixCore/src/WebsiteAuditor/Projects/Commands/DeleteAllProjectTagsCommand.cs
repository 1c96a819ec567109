/*
 * Removes every tag link of one project from ProjectTags and leaves the tag definitions in
 * ProjectTag untouched. A project with no links deletes zero rows without error.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class DeleteAllProjectTagsCommand : IDatabaseCommand
    {
        private readonly long _projectId;

        public DeleteAllProjectTagsCommand(long projectId)
        {
            _projectId = projectId;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @"DELETE FROM ProjectTags WHERE ProjectId = @ProjectId;";

            connection.Execute(query, new { ProjectId = _projectId }, transaction);
        }
    }
}
