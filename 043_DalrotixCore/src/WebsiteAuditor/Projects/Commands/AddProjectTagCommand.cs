/*
 * Inserts one project-to-tag link into ProjectTags within the caller's transaction. Dapper binds
 * ProjectId, Uuid and Name from the object's matching properties. The tag's Projects count is left
 * for SyncProjectTagCountsCommand to recompute.
 */
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Projects.Commands
{
    public sealed class AddProjectTagCommand : IDatabaseCommand
    {
        private readonly ProjectTags _projectTags;

        public AddProjectTagCommand(ProjectTags projectTags)
        {
            _projectTags = projectTags;
        }

        public void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string query =
                @"INSERT INTO ProjectTags (ProjectId, Uuid, Name) VALUES (@ProjectId, @Uuid, @Name);";

            connection.Execute(query, _projectTags, transaction);
        }
    }
}
